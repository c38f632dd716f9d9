// Stand-in for PayPal's Payflow SDK (billing): only the recurring-profile inquiry that the Quota service makes.
// It reaches no network and answers unpaid: every profile comes back EXPIRED, but for the ids that a test
// itself puts into RecurringInquiryTransaction.ActiveProfileIds.
using System;
using System.Collections.Generic;
using PayPal.Payments.DataObjects;

namespace PayPal.Payments.DataObjects
{
    public class UserInfo
    {
        public UserInfo(string User, string Vendor, string Partner, string Password)
        {
        }
    }

    public class PayflowConnectionData
    {
    }

    public class RecurringInfo
    {
        public string OrigProfileId;
        public string PaymentHistory;
    }

    public class TransactionResponse
    {
        public int Result;
    }

    public class RecurringResponse
    {
        public string Status;
    }

    public class Response
    {
        public TransactionResponse TransactionResponse;
        public RecurringResponse RecurringResponse;
    }
}

namespace PayPal.Payments.Transactions
{
    public class RecurringInquiryTransaction
    {
        public static readonly HashSet<string> ActiveProfileIds = new HashSet<string>();

        private readonly RecurringInfo recurringInfo;

        public RecurringInquiryTransaction(UserInfo UserInfo, PayflowConnectionData Connection, RecurringInfo RecurringInfo, string RequestId)
        {
            recurringInfo = RecurringInfo;
        }

        public Response SubmitTransaction()
        {
            string status = ActiveProfileIds.Contains(recurringInfo.OrigProfileId) ? "ACTIVE" : "EXPIRED";
            return new Response
            {
                TransactionResponse = new TransactionResponse(),
                RecurringResponse = new RecurringResponse { Status = status }
            };
        }
    }
}

namespace PayPal.Payments.Common.Utility
{
    public static class PayflowUtility
    {
        public static string RequestId
        {
            get { return Guid.NewGuid().ToString("N"); }
        }
    }
}

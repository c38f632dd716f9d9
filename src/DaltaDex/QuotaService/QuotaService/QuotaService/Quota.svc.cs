using System;
using System.ServiceModel;
using System.Data.Linq;
using System.Data.Common;
using userlib;
using user;
using QuotaLib;
using wcf.Services;
using b2cClient;

namespace QuotaService
{
    public enum ProfileStatus
    {
        Unknown,
        Active,
        Inactive
    }

    [ServiceContract(SessionMode = SessionMode.NotAllowed)]
    public interface IQuota
    {
        [OperationContract]
        QuotaFullScanStatus HelloWorld();

        [OperationContract]
        QuotaFullScanStatus Start();

        [OperationContract]
        QuotaFullScanStatus FullScanStartOnce();

        [OperationContract]
        QuotaFullScanStatus FullActiveScanStartOnce();

        [OperationContract]
        QuotaFullScanStatus FullScanStartUser(string UserGuid);

        [OperationContract]
        QuotaFullScanStatus FullScanStartDomain(string DomainId);

        [OperationContract]
        user.Result FolderScanStartOnce();

        [OperationContract]
        QuotaActivityResult GetUserSize(Guid UserGuid);

        [OperationContract]
        user.Result GetFullPathByEtagSize(string etag, long size);

        [OperationContract]
        user.Result DeleteByEtagSize(string etag, long size);
    }
}

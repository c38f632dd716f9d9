// Stand-in for the maker's user library (namespace user): the account database, here an SQLite file through
// Mono.Data.Sqlite (connection string "UserDB" in Web.config, tables created where missing), the settings
// and the mail. Only the members that the Quota service calls.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Net.Configuration;
using System.Net.Mail;
using Mono.Data.Sqlite;

namespace user
{
    public enum FAILED_REASON
    {
        etag_size_min
    }

    public class Result
    {
        public bool Success = true;
        public string Reason;
        public string Context;
    }

    public class NamedValue
    {
        public string Name;
        public string Value;
    }

    public class QuotaActivity
    {
        public string Path;
        public long OldSize;
        public long NewSize;
        public DateTime NewSizeDate;
    }

    public class QuotaActivityResult
    {
        public bool Success = true;
        public List<QuotaActivity> Activities = new List<QuotaActivity>();
        public long DeltaSize;
    }

    public class QuotaGuidsResult
    {
        public bool Success = true;
        public List<Guid> Guids = new List<Guid>();
    }

    public class DBUser
    {
        public Guid UserGuid;
        public string UserId;
        public string EmailLowerCase;
        public Guid DomainId;
        public bool IsRootAdmin;
        public long QuotaUsed;
    }

    public class AccessTicket
    {
        public string UserId;
        public Guid UserGuid;

        public static AccessTicket GetIdentityTicket(string UserId, Guid UserGuid)
        {
            return new AccessTicket { UserId = UserId, UserGuid = UserGuid };
        }
    }

    public static class Config
    {
        public static string ScanFileConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings["ScanFile"].ConnectionString; }
        }
    }

    public static class Common
    {
        // name of the named value (type "service_storage") that holds the URL of a user's home storage
        public const string HomeStorageServiceString = "home_storage";

        public static bool IsTallanorInstallation()
        {
            return ConfigurationManager.AppSettings["IsTallanorInstallation"] == "true";
        }
    }

    public static class EmailUtils
    {
        // Sends with Web.config's mail settings; a relative pickup folder lies below the data folder
        public static void SendCustomerEmail(string To, string Subject, string Body, bool IsHtml)
        {
            SmtpSection smtp = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
            using (MailMessage message = new MailMessage(smtp.From, To, Subject, Body))
            using (SmtpClient client = new SmtpClient())
            {
                message.IsBodyHtml = IsHtml;
                client.DeliveryMethod = smtp.DeliveryMethod;
                if (client.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                {
                    client.PickupDirectoryLocation = Path.Combine(DB.DataDirectory, smtp.SpecifiedPickupDirectory.PickupDirectoryLocation);
                    Directory.CreateDirectory(client.PickupDirectoryLocation);
                }
                client.Send(message);
            }
        }
    }

    public static class DB
    {
        private const string Schema = @"
CREATE TABLE IF NOT EXISTS domains (DomainId TEXT PRIMARY KEY, Active INTEGER NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS users (UserGuid TEXT PRIMARY KEY, UserId TEXT, EmailLowerCase TEXT, DomainId TEXT,
    IsRootAdmin INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS quota_usage (Id TEXT PRIMARY KEY, QuotaUsed INTEGER NOT NULL DEFAULT 0,
    Files INTEGER NOT NULL DEFAULT 0, Dirs INTEGER NOT NULL DEFAULT 0, ScanStart TEXT);
CREATE TABLE IF NOT EXISTS quota_activity (UserGuid TEXT NOT NULL, Path TEXT NOT NULL, OldSize INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS named_value (Uid TEXT, Name TEXT, Value TEXT, Type TEXT, PRIMARY KEY (Uid, Name, Type));";

        private const string UserSelect = "SELECT u.UserGuid, u.UserId, u.EmailLowerCase, u.DomainId, u.IsRootAdmin, "
            + "COALESCE(q.QuotaUsed, 0) AS QuotaUsed FROM users u LEFT JOIN quota_usage q ON q.Id = u.UserGuid ";

        // |DataDirectory| of the connection strings: App_Data under ASP.NET
        internal static string DataDirectory
        {
            get { return AppDomain.CurrentDomain.GetData("DataDirectory") as string ?? AppDomain.CurrentDomain.BaseDirectory; }
        }

        private static SqliteConnection Open()
        {
            Directory.CreateDirectory(DataDirectory);
            SqliteConnection conn = new SqliteConnection(ConfigurationManager.ConnectionStrings["UserDB"].ConnectionString);
            conn.Open();
            using (SqliteCommand cmd = new SqliteCommand(Schema, conn))
                cmd.ExecuteNonQuery();
            return conn;
        }

        // Guids are stored as lower-case text
        private static SqliteCommand Command(SqliteConnection conn, string sql, object[] args)
        {
            SqliteCommand cmd = new SqliteCommand(sql, conn);
            for (int i = 0; i < args.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, args[i] is Guid ? args[i].ToString() : args[i]);
            return cmd;
        }

        private static void Execute(string sql, params object[] args)
        {
            using (SqliteConnection conn = Open())
            using (SqliteCommand cmd = Command(conn, sql, args))
                cmd.ExecuteNonQuery();
        }

        private static DataTable Query(string sql, params object[] args)
        {
            using (SqliteConnection conn = Open())
            using (SqliteCommand cmd = Command(conn, sql, args))
            using (IDataReader reader = cmd.ExecuteReader())
            {
                DataTable dt = new DataTable();
                for (int i = 0; i < reader.FieldCount; i++)
                    dt.Columns.Add(reader.GetName(i), typeof(object));
                while (reader.Read())
                {
                    object[] values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    dt.Rows.Add(values);
                }
                return dt;
            }
        }

        private static QuotaGuidsResult Guids(string sql, params object[] args)
        {
            QuotaGuidsResult result = new QuotaGuidsResult();
            foreach (DataRow row in Query(sql, args).Rows)
                result.Guids.Add(new Guid(row[0].ToString()));
            return result;
        }

        public static DBUser GetUserFromDataRow(DataRow row)
        {
            return new DBUser
            {
                UserGuid = new Guid(row["UserGuid"].ToString()),
                UserId = row["UserId"].ToString(),
                EmailLowerCase = row["EmailLowerCase"].ToString(),
                DomainId = new Guid(row["DomainId"].ToString()),
                IsRootAdmin = Convert.ToInt64(row["IsRootAdmin"]) != 0,
                QuotaUsed = Convert.ToInt64(row["QuotaUsed"])
            };
        }

        public static DBUser xaf_get_user_by_guid(Guid UserGuid)
        {
            DataTable dt = Query(UserSelect + "WHERE u.UserGuid = @p0", UserGuid);
            return dt.Rows.Count == 0 ? null : GetUserFromDataRow(dt.Rows[0]);
        }

        public static DataTable xaf_get_users_by_domain(Guid DomainId)
        {
            return Query(UserSelect + "WHERE u.DomainId = @p0", DomainId);
        }

        public static QuotaGuidsResult xaf_get_all_domainid()
        {
            return Guids("SELECT DomainId FROM domains");
        }

        public static QuotaGuidsResult xaf_get_all_active_domainid()
        {
            return Guids("SELECT DomainId FROM domains WHERE Active = 1");
        }

        public static QuotaGuidsResult xaf_get_domainid_has_quota_activity()
        {
            return Guids("SELECT DISTINCT u.DomainId FROM quota_activity a JOIN users u ON u.UserGuid = a.UserGuid");
        }

        public static QuotaGuidsResult xaf_get_userid_has_quota_activity(Guid DomainId)
        {
            return Guids("SELECT DISTINCT a.UserGuid FROM quota_activity a JOIN users u ON u.UserGuid = a.UserGuid WHERE u.DomainId = @p0", DomainId);
        }

        // Hands over the user's pending activities: they stop pending
        public static QuotaActivityResult xaf_get_all_quota_activity_by_user(Guid UserGuid)
        {
            QuotaActivityResult result = new QuotaActivityResult();
            foreach (DataRow row in Query("DELETE FROM quota_activity WHERE UserGuid = @p0 RETURNING Path, OldSize", UserGuid).Rows)
                result.Activities.Add(new QuotaActivity { Path = row[0].ToString(), OldSize = Convert.ToInt64(row[1]) });
            return result;
        }

        public static void xaf_set_quota_delta_usage_by_user_folder(Guid UserGuid, long DeltaSize)
        {
            Execute("INSERT INTO quota_usage (Id, QuotaUsed) VALUES (@p0, @p1) "
                + "ON CONFLICT (Id) DO UPDATE SET QuotaUsed = QuotaUsed + @p1", UserGuid, DeltaSize);
        }

        public static Result xaf_set_quota_usage_by_user_fullscan(Guid UserGuid, long Size, long Files, long Dirs, DateTime ScanStart)
        {
            Execute("INSERT OR REPLACE INTO quota_usage (Id, QuotaUsed, Files, Dirs, ScanStart) VALUES (@p0, @p1, @p2, @p3, @p4)",
                UserGuid, Size, Files, Dirs, ScanStart.ToString("o"));
            return new Result();
        }

        public static void xaf_set_quota_usage_by_user(Guid Id, long Size, long Files, long Dirs)
        {
            Execute("INSERT OR REPLACE INTO quota_usage (Id, QuotaUsed, Files, Dirs) VALUES (@p0, @p1, @p2, @p3)", Id, Size, Files, Dirs);
        }

        public static List<NamedValue> xaf_get_named_value_byuid(Guid Uid, string Name, string Type)
        {
            List<NamedValue> list = new List<NamedValue>();
            foreach (DataRow row in Query("SELECT Name, Value FROM named_value WHERE Uid = @p0 AND Name = @p1 AND Type = @p2", Uid, Name, Type).Rows)
                list.Add(new NamedValue { Name = row[0].ToString(), Value = row[1].ToString() });
            return list;
        }

        public static void xaf_put_named_value2(Guid Uid, string Name, string Value, string Type)
        {
            Execute("INSERT OR REPLACE INTO named_value (Uid, Name, Value, Type) VALUES (@p0, @p1, @p2, @p3)", Uid, Name, Value, Type);
        }
    }
}

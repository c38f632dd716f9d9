/*
 * Runs a quota accounting service that measures how much storage each user occupies and writes the
 * totals back to the user database. There are two kinds of scan. A folder scan re-sizes only the
 * folders listed in each user's quota-activity records and applies the size change as a delta. A
 * full scan walks every folder of every user breadth-first, writes absolute totals, builds size
 * and suffix statistics and, when enabled, records large files by etag. Both kinds re-sum each
 * domain from its users afterwards, run either on the single static background thread or
 * synchronously inside a request, and report progress through one shared static status object that
 * the service operations return.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;
using System.Data;
using System.Data.Linq;
using System.Configuration;

using System.Diagnostics;
using System.Xml.Serialization;
using user;
using TallanorStorage;

namespace QuotaService
{
    // NOTE: If you change the class name "Service1" here, you must also update the reference to "Service1" in Web.config and in the associated .svc file.
    // 1 hour = 3600000, 10 hour = 36000000, one_minute = 60000
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class Service1 : IQuota
    {
        /// <summary>
        /// Millisecond durations for Thread.Sleep; the scan loop sleeps OneHour after each pass.
        /// </summary>
        public const int OneMinute = 60000;
        public const int OneHour = 3600000;
        public const int TenHour = 36000000;

        /// <summary>
        /// Byte sizes as multiples of 1024, e.g. S100K = 100 × 1024 = 102400 and S1M = 1024 × 1024;
        /// the S100K to S500M values are the thresholds of the full-scan size histogram, and S1K is
        /// also the path-length limit counted during etag recording.
        /// </summary>
        public const int S1K = 1024;

        public const int S100K = 102400;
        public const int S200K = 204800;
        public const int S500K = 512000;

        public const int S1M = 1048576;
        public const int S2M = 2097152;
        public const int S5M = 5242880;
        public const int S10M = 10485760;
        public const int S20M = 20971520;
        public const int S50M = 52428800;

        public const int S100M = 104857600;
        public const int S200M = 209715200;
        public const int S500M = 524288000;

        /// <summary>
        /// Shared by all requests because the service runs as a single instance. A non-null value
        /// makes the once-only start operations do nothing. The once-only wrappers set it back to
        /// null when their scan ends, while the hourly loop started by Start does not clear it.
        /// </summary>
        private static Thread QuotaThread = null;
        /// <summary>
        /// Owner guid passed to qua_RecordFile when GetFullPathByEtagSize finds no stored path;
        /// rows written by a full scan carry the real user guid instead.
        /// </summary>
        private static Guid DummyNewFileGuid = new Guid("{FD7FFBB6-D408-4bf5-93E0-8A5687810482}");
        /// <summary>
        /// One status object mutated by whichever scan is running and returned as-is by the service
        /// operations, so callers see live counters rather than a snapshot.
        /// </summary>
        private static QuotaFullScanStatus fullScanStatus = new QuotaFullScanStatus();
        /// <summary>
        /// Holds the scan-file data context only while a full domain scan is inside its using
        /// block; FullScan_ReportUsageByUser writes etag rows through it, and it is set back to
        /// null after the block.
        /// </summary>
        private static LinqScanFileDataContext dbScanFile = null;

        // This is a test service function
        // return plain xml instead of html
        public QuotaFullScanStatus HelloWorld()
        {
            // Refreshes the liveness flag from the thread's IsAlive on each call; with no thread
            // recorded it reports false.
            if (QuotaThread != null)
                fullScanStatus.FullScan_LiveThread = QuotaThread.IsAlive;
            else fullScanStatus.FullScan_LiveThread = false;

            return fullScanStatus;
        }

        public QuotaFullScanStatus Start()
        {
            // Starts the hourly loop only when no scan thread is recorded; a second call, or a
            // call while a once-only scan runs, just returns the current status.
            if (QuotaThread == null)
            {
                QuotaThread = new Thread(FullScanQuotaLoop);
                QuotaThread.Start();
            }
            return fullScanStatus;
        }

        public QuotaActivityResult GetUserSize(Guid UserGuid)
        {
            return FolderScan_GetSizeByUser(UserGuid);
        }


        /// <summary>
        /// Thread body for FullScanStartOnce: any exception is swallowed so control always reaches
        /// the reset of the thread field, which lets the start operations launch a new scan.
        /// </summary>
        private void FullScanStartOnceInThread()
        {
            try
            {
                FullScan_ReportUsageAllDomains();
            }
            catch (Exception) { }
            
            QuotaThread = null;
        }

        /// <summary>
        /// Same pattern as FullScanStartOnceInThread, but the scan covers only the active domains.
        /// </summary>
        private void FullActiveScanStartOnceInThread()
        {
            try
            {
                FullScan_ReportUsageAllActiveDomains();
            }
            catch (Exception) { }

            QuotaThread = null;
        }

        /// <summary>
        /// Returns as soon as the thread is started, so the status returned shows the scan only as
        /// it progresses. If a thread is already recorded, nothing is started and the same status
        /// is returned.
        /// </summary>
        public QuotaFullScanStatus FullScanStartOnce()
        {
            try
            {
                if (QuotaThread == null)
                {
                    QuotaThread = new Thread(FullScanStartOnceInThread);
                    QuotaThread.Start();
                    return fullScanStatus;
                }
            }
            catch (Exception e)
            {
                // Failures while creating or starting the thread are reported through the shared
                // status instead of being thrown to the caller.
                fullScanStatus.FullScan_ErrMsg = e.Message;
            }

            return fullScanStatus;
        }

        /// <summary>
        /// Same as FullScanStartOnce, but the thread scans only active domains.
        /// </summary>
        public QuotaFullScanStatus FullActiveScanStartOnce()
        {
            try
            {
                if (QuotaThread == null)
                {
                    QuotaThread = new Thread(FullActiveScanStartOnceInThread);
                    QuotaThread.Start();
                    return fullScanStatus;
                }
            }
            catch (Exception e)
            {
                fullScanStatus.FullScan_ErrMsg = e.Message;
            }

            return fullScanStatus;
        }

        /// <summary>
        /// Runs a full scan of one user synchronously on the request thread. The profile status is
        /// passed as Unknown, so this user's file sizes go into the unknown-status bucket. A
        /// malformed guid string makes the Guid constructor throw; that is swallowed and the status
        /// comes back unchanged.
        /// </summary>
        public QuotaFullScanStatus FullScanStartUser(string UserGuid)
        {
            try
            {
                Guid UserGuidGuid = new Guid(UserGuid);
                user.DBUser dbUser = user.DB.xaf_get_user_by_guid(UserGuidGuid);
                FullScan_ReportUsageByUser(dbUser, ProfileStatus.Unknown);
            }
            catch (Exception) { }

            return fullScanStatus;
        }

        /// <summary>
        /// Synchronously scans every user of one domain, then re-sums the domain total. The sum
        /// runs second so it reads the users' stored values as they stand after their scan.
        /// </summary>
        public QuotaFullScanStatus FullScanStartDomain(string DomainId)
        {
            try
            {
                Guid DomainIdGuid = new Guid(DomainId);
                FullScan_ReportUsageAllUserInDomain(DomainIdGuid);
                UpdateQuotaForDomain(DomainIdGuid);
            }
            catch (Exception) { }

            return fullScanStatus;
        }


        /// <summary>
        /// Looks up a stored path for a file with the given etag and size in the scan-file
        /// database. Sizes below the ScanSize setting are refused with etag_size_min. If the
        /// setting is missing or not a number, TryParse leaves the limit at 0, so no non-negative
        /// size is refused. Example: with ScanSize 1000, size 999 is refused and size 1000 is
        /// looked up.
        /// </summary>
        public Result GetFullPathByEtagSize(string etag, long size)
        {
            Result res = new Result();

            try
            {
                long DefaultSizeLimit = 0; //20971520
                string s = TallanorStorage.Utils.GetTallanorSetting("ScanSize");
                long.TryParse(s, out DefaultSizeLimit);

                if (size < DefaultSizeLimit)
                {
                    res.Reason = user.FAILED_REASON.etag_size_min.ToString("f");
                    return res;
                }

                // Optional destination path sent by the caller in a request header, URL-decoded
                // when present; it is used only when the lookup finds nothing.
                string DestPath = WebOperationContext.Current.IncomingRequest.Headers["x-glad-altpath"];
                if (!string.IsNullOrEmpty(DestPath))
                    DestPath = System.Web.HttpUtility.UrlDecode(DestPath);
                
                LinqScanFileDataContext db = new LinqScanFileDataContext(user.Config.ScanFileConnectionString);
                System.Data.Linq.ISingleResult<qua_GetFullPathByEtagResult> pathresult = db.qua_GetFullPathByEtag(etag, size);
                if (pathresult != null)
                {
                    try
                    {
                        // First throws when the procedure returns no rows, which is how a miss
                        // reaches the catch below.
                        qua_GetFullPathByEtagResult pRes = pathresult.First();
                        res.Context = pRes.path;
                        res.Success = true;
                    }
                    catch (Exception e)
                    {
                        //we still need to record the request, so that we can check it later
                        res.Success = false;
                        res.Reason = e.Message;

                        // The miss is stored with the requested etag, size and destination under
                        // DummyNewFileGuid as its owner.
                        db.qua_RecordFile(etag, size, DestPath, DummyNewFileGuid);
                    }
                }
            }
            catch (Exception e)
            {
                res.Success = false;
                res.Reason = e.Message;
            }

            return res;
        }

        /// <summary>
        /// Removes scan-file rows for an etag and size, with the same ScanSize lower bound as
        /// GetFullPathByEtagSize. On success the Result is returned as constructed; only failures
        /// set Success and Reason explicitly.
        /// </summary>
        public Result DeleteByEtagSize(string etag, long size)
        {
            Result res = new Result();

            try
            {
                long DefaultSizeLimit = 0; //20971520
                string s = TallanorStorage.Utils.GetTallanorSetting("ScanSize");
                long.TryParse(s, out DefaultSizeLimit);

                if (size < DefaultSizeLimit)
                {
                    res.Reason = user.FAILED_REASON.etag_size_min.ToString("f");
                    return res;
                }

                LinqScanFileDataContext db = new LinqScanFileDataContext(user.Config.ScanFileConnectionString);
                db.qua_DeleteByEtag(etag, size);
            }
            catch (Exception e)
            {
                res.Success= false;
                res.Reason = e.Message;
            }

            return res;
            
        }
        

        /// <summary>
        /// Runs a folder scan of all domains synchronously on the request thread and returns a
        /// fresh Result whatever happens, since FolderScan_UpdateAllDomain reports only through the
        /// shared status and Trace.
        /// </summary>
        public Result FolderScanStartOnce()
        {
            FolderScan_UpdateAllDomain();
            return new Result();
        }

        // Call function for each user in each domain that has quota activity
        // Do it within a single thread
        /// This function update Quota
        public static void FolderScan_UpdateAllDomain()
        {
            try
            {
                // Only domains that have quota activity are visited; if that lookup fails, the
                // scan ends without touching the status counters.
                QuotaGuidsResult result = DB.xaf_get_domainid_has_quota_activity();
                if (!result.Success)
                    return;

                fullScanStatus.FolderScan_TotalDomainHasActivities = result.Guids.Count;
                fullScanStatus.FolderScan_WorkOnDomain = 0;

                // A failure in one domain is traced and the loop moves on; WorkOnDomain advances
                // only for domains that finished, so it can end below the total.
                foreach (Guid DomainId in result.Guids)
                {
                    try
                    {
                        FolderScan_UpdateAllUserForDomain(DomainId);
                        UpdateQuotaForDomain(DomainId); //update domain, for future displience in MyTallanor

                        fullScanStatus.FolderScan_WorkOnDomain++;
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
            }
        }

        /// <summary>
        ///  Update the over all quota for Domain
        /// </summary>
        /// <param name="DomainId"></param>
        private static void UpdateQuotaForDomain(Guid DomainId)
        {
            try
            {
                // Sums the stored QuotaUsed of every user in the domain and writes that sum as the
                // domain's own usage, passing the domain id in place of a user guid and zero for
                // the other two values. Example: users at 10 and 20 bytes give 30. Errors are
                // swallowed so callers carry on with the next domain.
                DataTable dt = DB.xaf_get_users_by_domain(DomainId);
                if (dt == null || dt.Rows == null)
                    return;
                long QuotaUsed = 0;
                foreach (DataRow row in dt.Rows)
                {
                    DBUser dbUser = DB.GetUserFromDataRow(row);
                    QuotaUsed += dbUser.QuotaUsed;
                }
                log(DomainId.ToString() + " (size) = " + QuotaUsed);
                DB.xaf_set_quota_usage_by_user(DomainId, QuotaUsed, 0, 0);
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// This function is more efficient
        /// It starts from Quota Activity and then list all affected users 
        /// It does not loop through entire user
        /// </summary>
        /// <param name="DomainId"></param>
        public static void FolderScan_UpdateAllUserForDomain(Guid DomainId)
        {
            try
            {
                // Visits only the users that have activity records in this domain; each one is
                // re-sized by FolderScan_GetSizeByUser, which catches its own failures.
                QuotaGuidsResult results = DB.xaf_get_userid_has_quota_activity(DomainId);
                if (!results.Success)
                    return;

                foreach (Guid UserGuid in results.Guids)
                {
                    FolderScan_GetSizeByUser(UserGuid);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// This is more efficient for updating quota usage according to quota activity table
        /// It looks up all directories in the activity table
        ///  1) Get all Quota Activity 
        ///  2) Use DEFAULT STORAGE URL in [service_storage] to get the size of each activity folder
        ///  3) Update 
        /// </summary>
        /// <param name="UserGuid"></param>
        /// <returns>Result</returns>
        public static QuotaActivityResult FolderScan_GetSizeByUser(Guid UserGuid)
        {
            // Collects every processed activity and the total delta for the caller; on an
            // exception it is returned holding whatever was added before the failure.
            QuotaActivityResult QuotaSizeResult = new QuotaActivityResult();
            
            try
            {
                long DeltaSize = 0;
                
                // Resolved once and reused for every folder in every batch of this user's
                // activities.
                WcfClientLibStorage ws = GetStorageClientByGuid(UserGuid);

                //Step 1, Get all Quota Activity
                bool HasMoreActivity = false;

                QuotaActivityResult QuotaUserActivityResult = user.DB.xaf_get_all_quota_activity_by_user(UserGuid);

                // Processes the user's activity records in batches: after each batch the
                // activities are fetched again, and the loop repeats while that fetch returns any.
                do
                {
                    if (!QuotaUserActivityResult.Success)
                        break;
                    
                    foreach (QuotaActivity activity in QuotaUserActivityResult.Activities)
                    {
                        long sizeBack = FolderScan_GetSizeByFolder(UserGuid, activity.Path, ws);

                        activity.NewSize = sizeBack;
                        activity.NewSizeDate = DateTime.Now;

                        // The delta is the new size minus the old size, per folder. Example:
                        // folders going from 100 to 250 bytes and from 500 to 400 bytes give 150 +
                        // (-100) = 50.
                        DeltaSize += (sizeBack - activity.OldSize);
                        QuotaSizeResult.Activities.Add(activity);
                    }

                    QuotaUserActivityResult = user.DB.xaf_get_all_quota_activity_by_user(UserGuid);
                    HasMoreActivity = QuotaUserActivityResult.Activities.Any();

                } while (HasMoreActivity);

                // Applied once, after all batches, as a single delta rather than as an absolute
                // total.
                user.DB.xaf_set_quota_delta_usage_by_user_folder(UserGuid, DeltaSize);
                
                QuotaSizeResult.DeltaSize = DeltaSize;

            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
            }

            return QuotaSizeResult; 
        }

        /// <summary>
        /// Sums only the files directly inside the folder; subfolder entries are skipped, not
        /// descended into. The listing is paged: each call returns a Marker for the next page, and
        /// the loop ends when the marker is null or a page fails, returning the sum gathered so
        /// far.
        /// </summary>
        public static long FolderScan_GetSizeByFolder(Guid UserGuid, string folder, WcfClientLibStorage client)
        {
            string Marker = null;

            long sizeBack = 0;
            
            // need to loop over the folder list
            DirResult DirResult = null;

            do
            {
                DirResult = client.Storage_Dir(folder, Marker, 0, false);
                if (DirResult.Success)
                {
                    foreach (FileNode fnode in DirResult.Contents)
                    {
                        if (fnode.IsFolder)
                            continue;
                        sizeBack += fnode.Size;
                    }
                    Marker = DirResult.Marker;
                }
                else Marker = null;
            } while (Marker != null);
            
            return sizeBack;
        }

        private static WcfClientLibStorage GetStorageClientByGuid(Guid UserGuid)
        {
            DBUser dbUser = user.DB.xaf_get_user_by_guid(UserGuid);

            return GetStorageClientByDbUser(dbUser);
        }

        /// <summary>
        /// Backed by the shared status so the current pass number shows up in every status
        /// response.
        /// </summary>
        public static int loopCount
        {
            get { return fullScanStatus.LoopCount; }
            set { fullScanStatus.LoopCount = value; }
        }

        // Runs every hour; every 20th run is a full scan, the others are folder scans
        public static void FullScanQuotaLoop()
        {
            // The count starts at 1, so passes 1 to 19 are folder scans and the first full scan is
            // pass 20, at least 19 hours after start because each pass ends with a one-hour sleep;
            // later full scans fall on passes 40, 60 and so on.
            loopCount = 1;
            // FullScanShallRun is checked once per pass, so a change to it takes effect only after
            // the current sleep ends.
            while (fullScanStatus.FullScanShallRun)
            {
                if ((loopCount % 20) == 0)
                {
                    fullScanStatus.ScanStage = CurrentStage.FullScan;
                    FullScan_ReportUsageAllDomains();
                }
                else
                {
                    fullScanStatus.ScanStage = CurrentStage.FolderScan;
                    FolderScan_UpdateAllDomain();
                }

                // Heartbeat and stage are reset after every pass so a status reader can tell that
                // the worker is idle between passes.
                fullScanStatus.FullScan_HeartBeat = System.DateTime.Now;
                fullScanStatus.ScanStage = CurrentStage.None;
                Thread.Sleep(OneHour);

                loopCount++;
            }
        }

        private static void SendFullScanReportEmail()
        {
            // Serializes the whole status object to XML, then sends it HTML-encoded inside a pre
            // block so the XML text shows as written in an HTML mail.
            XmlSerializer SerializerObj = new XmlSerializer(fullScanStatus.GetType());
            StringWriter Output = new StringWriter();
            try
            {
                SerializerObj.Serialize(Output, fullScanStatus);
                Output.Flush();

                string s = "localhost";

                try
                {
                    // The host name goes into the subject; if the lookup fails, the exception
                    // message is used in its place.
                    s = System.Net.Dns.GetHostName();
                }
                catch (Exception e)
                {
                    s = e.Message;
                }

                try
                {
                    // Mail is sent only when the installation check passes, and any send failure
                    // is ignored so the scan still completes.
                    if (user.Common.IsTallanorInstallation())
                        EmailUtils.SendCustomerEmail("support@vendor.example", "Full Scan Finished - " + s + " @ " + System.DateTime.Now, "<html><pre>" + System.Web.HttpUtility.HtmlEncode(Output.ToString()) + "</pre></html>", true);
                }
                catch (Exception) { }

                Output.Close();
            }
            finally
            {
                if (Output != null)
                    Output.Dispose();
            }
        }

        /// <summary>
        /// Same sequence as FullScan_ReportUsageAllDomains, but over the domain ids returned by
        /// xaf_get_all_active_domainid.
        /// </summary>
        private static void FullScan_ReportUsageAllActiveDomains()
        {
            // Counters are cleared first because the status object outlives individual scans and
            // would otherwise add to the previous run.
            fullScanStatus.FullScan_LastStart = System.DateTime.Now;
            fullScanStatus.FullScan_GrandTotalDir = 0;
            fullScanStatus.FullScan_GrandTotalFile = 0;
            fullScanStatus.FullScan_GrandTotalSize = 0;

            fullScanStatus.FullScan_TotalDomains = 0;
            fullScanStatus.FullScan_TotalNormalUser = 0;
            fullScanStatus.FullScan_WorkOnUser = 0;
            fullScanStatus.reset();

            using (dbScanFile = new LinqScanFileDataContext(Config.ScanFileConnectionString))
            {
                // Only the exact string "true" enables etag recording; FullScan_ReportUsageByUser
                // reads the same setting again for each user.
                if (TallanorStorage.Utils.GetTallanorSetting("ScanFile") == "true")
                {
                    fullScanStatus.FullScan_ScanFileEtag = true;
                    dbScanFile.qua_Reset(); //make the data clean sweep
                }
                else fullScanStatus.FullScan_ScanFileEtag = false;

                QuotaGuidsResult DomainIds = DB.xaf_get_all_active_domainid();
                
                if (DomainIds != null && DomainIds.Success == true)
                {
                    fullScanStatus.FullScan_TotalDomains = DomainIds.Guids.Count;
                    fullScanStatus.FullScan_WorkOnUser = 0;

                    foreach (Guid DomainId in DomainIds.Guids)
                    {
                        FullScan_ReportUsageAllUserInDomain(DomainId);
                        UpdateQuotaForDomain(DomainId); //update domain, for future display in MyTallanor
                    }
                }
            }
            dbScanFile = null;

            fullScanStatus.FullScan_LastFinish = DateTime.Now;

            SendFullScanReportEmail();
        }

        private static void FullScan_ReportUsageAllDomains()
        {
            // Resets the counters, runs a full per-user scan in every domain, recomputes each
            // domain total, then stamps the finish time and mails the status. dbScanFile is
            // assigned by the using block so the per-user scans can record etags through it, and
            // the using disposes it at the end.
            fullScanStatus.FullScan_LastStart = System.DateTime.Now;
            fullScanStatus.FullScan_GrandTotalDir = 0;
            fullScanStatus.FullScan_GrandTotalFile = 0;
            fullScanStatus.FullScan_GrandTotalSize = 0;

            fullScanStatus.FullScan_TotalDomains = 0;
            fullScanStatus.FullScan_TotalNormalUser = 0;
            fullScanStatus.FullScan_WorkOnUser = 0;
            fullScanStatus.reset();

            using (dbScanFile = new LinqScanFileDataContext(Config.ScanFileConnectionString))
            {
                if (TallanorStorage.Utils.GetTallanorSetting("ScanFile") == "true")
                {
                    fullScanStatus.FullScan_ScanFileEtag = true;
                    dbScanFile.qua_Reset(); //make the data clean sweep
                }
                else fullScanStatus.FullScan_ScanFileEtag = false;

                // Unlike the active variant, this takes every domain id.
                QuotaGuidsResult DomainIds = DB.xaf_get_all_domainid();
                
                if (DomainIds != null && DomainIds.Success == true)
                {
                    fullScanStatus.FullScan_TotalDomains = DomainIds.Guids.Count;
                    fullScanStatus.FullScan_WorkOnUser = 0;

                    foreach (Guid DomainId in DomainIds.Guids)
                    {
                        FullScan_ReportUsageAllUserInDomain(DomainId);
                        UpdateQuotaForDomain(DomainId); //update domain, for future display in MyTallanor
                    }
                }
            }
            dbScanFile = null;
            
            fullScanStatus.FullScan_LastFinish = DateTime.Now;

            SendFullScanReportEmail();
        }

        private static ProfileStatus CheckProfileStatus(Guid DomainGuid)
        {
            // Asks the PayPal Payflow API for the domain's recurring billing profile and maps the
            // answer to Active, Inactive or Unknown. The profile id is the first named value
            // called PaypalProfileId. No values, no such name, a non-zero transaction Result, a
            // missing response part or any exception all give Unknown.
            try
            {
                // get the profile id 
                const string ConnTag = "PaypalProfileId_Status";

                List<NamedValue> nvlist = user.DB.xaf_get_named_value_byuid(DomainGuid, "PaypalProfileId", "acct_info");
                if (nvlist == null || nvlist.Count == 0)
                    return ProfileStatus.Unknown;

                string ProfileId = null;

                foreach (NamedValue nv in nvlist)
                {
                    if (nv.Name == "PaypalProfileId")
                    {
                        ProfileId = nv.Value;
                        break;
                    }
                }

                if (ProfileId == null)
                    return ProfileStatus.Unknown;

                // Merchant credentials are read from the appSettings keys User, Password, Partner
                // and Vendor.
                string PayPalUser = ConfigurationManager.AppSettings["User"];
                string PayPalPassword = ConfigurationManager.AppSettings["Password"];
                string PayPalPartner = ConfigurationManager.AppSettings["Partner"];
                string PayPalVendor = ConfigurationManager.AppSettings["Vendor"];

                PayPal.Payments.DataObjects.UserInfo UserInfo = new PayPal.Payments.DataObjects.UserInfo(PayPalUser, PayPalVendor, PayPalPartner, PayPalPassword);
                PayPal.Payments.DataObjects.PayflowConnectionData Connection = new PayPal.Payments.DataObjects.PayflowConnectionData();

                PayPal.Payments.DataObjects.RecurringInfo recurringInfo = new PayPal.Payments.DataObjects.RecurringInfo();
                recurringInfo.OrigProfileId = ProfileId;
                recurringInfo.PaymentHistory = "N";

                PayPal.Payments.Transactions.RecurringInquiryTransaction trans = new PayPal.Payments.Transactions.RecurringInquiryTransaction(UserInfo, Connection, recurringInfo, PayPal.Payments.Common.Utility.PayflowUtility.RequestId);
                PayPal.Payments.DataObjects.Response resp = trans.SubmitTransaction();

                if (resp != null)
                {
                    PayPal.Payments.DataObjects.TransactionResponse TrxnResponse = resp.TransactionResponse;

                    if (TrxnResponse != null)
                    {
                        PayPal.Payments.DataObjects.RecurringResponse RecurResponse = resp.RecurringResponse;

                        if (RecurResponse != null)
                        {
                            if (TrxnResponse.Result == 0)
                            {
                                // The raw status string is cached under PaypalProfileId_Status
                                // before mapping; only the exact value ACTIVE maps to Active, and
                                // any other returned status maps to Inactive.
                                user.DB.xaf_put_named_value2(DomainGuid, ConnTag, RecurResponse.Status, "acct_info");
                                if (RecurResponse.Status == "ACTIVE")
                                    return ProfileStatus.Active;
                                else return ProfileStatus.Inactive;
                            }
                        }
                    }
                }


            }
            catch (Exception) { }

            return ProfileStatus.Unknown;
        }

        /// <summary>
        /// All the users are treated as a group
        /// FullScan_ReportUsageByUser
        /// This function takes a while to run
        /// </summary>
        private static void FullScan_ReportUsageAllUserInDomain(Guid DomainId)
        {
            log("Domain Id = " + DomainId);

            DataTable dt = DB.xaf_get_users_by_domain(DomainId);

            // The profile status is looked up once per domain and applied to every user in it; it
            // decides which of the active, inactive or unknown size buckets their files add to.
            ProfileStatus pstatus = CheckProfileStatus(DomainId);

            if (dt != null && dt.Rows != null)
            {
                foreach (DataRow row in dt.Rows)
                {
                    // Each row becomes a user that is scanned in full; WorkOnUser and the
                    // heartbeat advance after each user so progress stays visible during this long
                    // loop.
                    DBUser dbUser = DB.GetUserFromDataRow(row);

                    log(dbUser.EmailLowerCase + ": guid = " + dbUser.UserGuid);

                    FullScan_ReportUsageByUser(dbUser, pstatus);

                    fullScanStatus.FullScan_WorkOnUser++;
                    fullScanStatus.FullScan_HeartBeat = DateTime.Now;
                }
            }
        }

        public static void log(string s)
        {
        }

        public static void log_old(string s)
        {
            Trace.WriteLine("QuotaService: " + s);
        }

        public static void log_test(string s)
        {
            try
            {
                string service_root = @"d:\quotalog";
                DirectoryInfo dirInfo = new DirectoryInfo(service_root);
                String logpath = dirInfo.FullName + "\\log";
                DirectoryInfo logInfo = new DirectoryInfo(logpath);

                if (!logInfo.Exists)
                {
                    logInfo.Create();
                }

                DateTime dt = System.DateTime.Now;

                string logname = logpath + "\\" + dt.Year + "_" + dt.Month + "_" + dt.Day + ".txt";

                using (FileStream fs = new FileStream(logname, FileMode.Append))
                {

                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        sw.WriteLine(dt + ":" + s);
                        sw.Close();
                    }
                    fs.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ignore all the super long suffix
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static string getSuffix(string s)
        {
            // Reduces a key to its lower-case extension: take the last path segment, cut it at the
            // first # and then the first @ found past index 1, and keep the text after the last
            // dot. Example: docs/report.final.PDF#2 gives report.final.PDF#2, then
            // report.final.PDF, then pdf. Null or empty input is returned unchanged. No dot, or a
            // dot at the very end, gives (no-suffix).
            int i;
            
            if (String.IsNullOrEmpty(s))
                return s;

            try
            {
                i = s.LastIndexOf("/");
                if (i >= 0 && s.Length > i + 1)
                {
                    s = s.Substring(i + 1);
                }

                i = s.IndexOf("#");
                // The i > 1 test leaves a # or @ at index 0 or 1 in place, so such a name is not
                // cut down to one character or nothing.
                if (i > 1)
                {
                    s = s.Substring(0, i);
                }

                i = s.IndexOf("@");
                if (i > 1)
                {
                    s = s.Substring(0, i);
                }

                i = s.LastIndexOf(".");
                if (i >= 0 && s.Length > i + 1)
                {
                    s = s.Substring(i + 1);
                }
                else
                {
                    s = "(no-suffix)";
                }

                s = s.ToLower();
            }
            catch (Exception)
            {
                // An unexpected exception turns into the suffix (exception), so the caller still
                // gets a bucket name.
                s = "(exception)";
            }

            return s;
        }

        /// <summary>
        /// Only get successfulcompleted value
        /// This is going to be a High Stress function
        /// Might take long time to return
        /// </summary>
        /// <param name="dbUser"></param>
        /// <returns>Result</returns>
        private static Result FullScan_ReportUsageByUser(DBUser dbUser, ProfileStatus pstatus)
        {


            // Walks the user's whole storage tree, counts files, folders and bytes, feeds the
            // shared statistics, and writes the user's absolute totals along with the scan start
            // time. Returns an empty Result when no storage service is configured, and a failed
            // Result with the message on any exception.
            try
            {
                // Read once per user, so a setting change takes effect from the next user on.
                bool ScanFile_UseEtag = TallanorStorage.Utils.GetTallanorSetting("ScanFile") == "true";

                string DefaultSizeLimitString = TallanorStorage.Utils.GetTallanorSetting("ScanSize");
                long DefaultSizeLimit = 0; //20971520
                long.TryParse(DefaultSizeLimitString, out DefaultSizeLimit);
                fullScanStatus.FullScan_ScanSize = DefaultSizeLimit;

                
                bool normalUser = true;
                // A user whose lower-case email contains a fixed internal domain string, or has no
                // dot at all, is a test account. Their sizes go to the testing totals and are left
                // out of the grand totals, the histogram and the suffix counts.
                if (dbUser.EmailLowerCase.Contains("vendor.example") || dbUser.EmailLowerCase.Contains(".") == false) //internal test user
                {
                    normalUser = false;
                }

                if (normalUser)
                    fullScanStatus.FullScan_TotalNormalUser++;
                
                long TotalSize = 0;
                long TotalFile = 0;
                long TotalDir = 0;

                DateTime dtstart = DateTime.Now;
                QuotaActivityResult activities = null;

                try
                {
                    activities = user.DB.xaf_get_all_quota_activity_by_user(dbUser.UserGuid);
                }
                catch (Exception e)
                {
                    log(e.Message);
                }

                // A user with no home storage entry gets null here and is skipped without any
                // totals being written.
                WcfClientLibStorage ws = GetStorageClientByDbUser(dbUser);
                if (ws == null)
                    return new Result();

                // Breadth-first traversal: the queue holds folder paths still to be listed,
                // starting with the root as an empty string, and MarkDict keeps every path ever
                // queued so a folder reached twice is listed once.
                Queue<string> FolderQueue = new Queue<string>();
                Dictionary<string, bool> MarkDict = new Dictionary<string, bool>();

                FolderQueue.Enqueue("");
                MarkDict.Add("", true);

                while (FolderQueue.Any())
                {
                    string folder = FolderQueue.Dequeue();
                    if (folder == null)
                        continue;

                    DirResult DirResult = null;
                    string Marker = null;
                    // Markers already seen for this folder; a repeated marker ends the paging so a
                    // listing that keeps handing back the same page cannot loop forever.
                    Dictionary<string, bool> MarkerDict = new Dictionary<string, bool>();

                    do
                    {                       
                        fullScanStatus.FullScan_HeartBeat = System.DateTime.Now;
                        DirResult = ws.Storage_Dir(folder, Marker, 0, false);//dirRes is platform dependant
                        // A failed or empty page clears the marker, which ends paging for this
                        // folder.
                        if (DirResult.Success == true && DirResult.Contents != null && DirResult.Contents.Any())
                        {
                            foreach (FileNode fnode in DirResult.Contents)
                            {
                                // Find sub folder and put it into queue
                                if (fnode.IsFolder && fnode.Key != user.Common.HomeStorageServiceString)
                                {
                                    // A subfolder is queued by its path from the root, joined with
                                    // a slash; for example, key b under folder a becomes a/b.
                                    // Queued subfolders are counted in TotalDir and skip the file
                                    // accounting below.
                                    if (string.IsNullOrEmpty(fnode.Key))
                                        continue;
                                    string pendfolder = fnode.Key;
                                    if (!string.IsNullOrEmpty(folder))
                                        pendfolder = folder + "/" + fnode.Key;

                                    if (MarkDict.ContainsKey(pendfolder) == false)
                                    {
                                        FolderQueue.Enqueue(pendfolder);
                                        MarkDict.Add(pendfolder, true);
                                    }
                                    else
                                    {
                                        Trace.WriteLine("QuotaService: saw folder " + pendfolder);
                                    }

                                    TotalDir++;
                                    continue;
                                }

                                // Every entry that reaches here counts as a file, whatever kind of
                                // user owns it.
                                TotalFile++;
                                TotalSize += fnode.Size;

                                if (normalUser && fnode.Size > 0)
                                {
                                    string s = getSuffix(fnode.Key);
                                    fullScanStatus.AddSuffix(s);

                                    // The size bands are cumulative thresholds, not exclusive
                                    // ranges. A 3 MB file (3145728 bytes) is above 100K, 200K,
                                    // 500K, 1M and 2M, so it increments five counters.
                                    if (fnode.Size > S100K)
                                        fullScanStatus.FullScan_100K++;
                                    if (fnode.Size > S200K)
                                        fullScanStatus.FullScan_200K++;
                                    if (fnode.Size > S500K)
                                        fullScanStatus.FullScan_500K++;

                                    if (fnode.Size > S1M)
                                        fullScanStatus.FullScan_1M++;
                                    if (fnode.Size > S2M)
                                        fullScanStatus.FullScan_2M++;
                                    if (fnode.Size > S5M)
                                        fullScanStatus.FullScan_5M++;
                                    if (fnode.Size > S10M)
                                        fullScanStatus.FullScan_10M++;
                                    if (fnode.Size > S20M)
                                        fullScanStatus.FullScan_20M++;
                                    if (fnode.Size > S50M)
                                        fullScanStatus.FullScan_50M++;
                                    if (fnode.Size > S100M)
                                        fullScanStatus.FullScan_100M++;
                                    if (fnode.Size > S200M)
                                        fullScanStatus.FullScan_200M++;
                                    if (fnode.Size > S500M)
                                        fullScanStatus.FullScan_500M++;

                                    // Etag recording needs three things: the client's home-storage
                                    // flag is set, recording is switched on, and the file is
                                    // strictly larger than ScanSize. Files on storage without that
                                    // flag are only counted in the other counter.
                                    if (ws.IsTallanorBasedHomeStorage)
                                    {
                                        if (ScanFile_UseEtag)
                                        {
                                            if (fnode.Size > DefaultSizeLimit)
                                            {
                                                fullScanStatus.FullScan_RecordCount++;

                                                string DestPath = fnode.Key;
                                                // Keys longer than S1K characters are counted in the
                                                // path-trim statistic.
                                                if (DestPath.Length > S1K)
                                                {
                                                    DestPath = DestPath.Substring(0, S1K);
                                                    fullScanStatus.FullScan_RecordPathTrimCount++;
                                                }

                                                try
                                                {
                                                    // The stored path joins the storage root, the
                                                    // current folder and the key; a failure to build or
                                                    // record it only raises the exception counter, and
                                                    // the walk continues.
                                                    string fullPath = GetFullPath(ws.TallanorStorageRootFolder, folder, fnode.Key);

                                                    dbScanFile.qua_RecordFile(fnode.ETag, fnode.Size, fullPath, dbUser.UserGuid);
                                                }
                                                catch (Exception)
                                                {
                                                    fullScanStatus.FullScan_RecordExceptionCount++;
                                                }
                                            }
                                        }                                    
                                    }
                                    else
                                    {
                                        fullScanStatus.FullScan_NonTallanorBasedFile++;
                                    }


                                }

                                // Test accounts add to the testing totals, which are split again
                                // by the domain's profile status.
                                if (!normalUser)
                                {
                                    fullScanStatus.FullScan_GrandTotalTallanorTestingSize += fnode.Size;

                                    if (pstatus == ProfileStatus.Active)
                                        fullScanStatus.FullScan_GrandTotalTallanorTestingSizeActive += fnode.Size;

                                    if (pstatus == ProfileStatus.Inactive)
                                        fullScanStatus.FullScan_GrandTotalTallanorTestingSizeInActive += fnode.Size;
                                }

                                // These three buckets take every file whatever the user kind, and
                                // exactly one of them applies to each file.
                                if (pstatus == ProfileStatus.Unknown)
                                    fullScanStatus.FullScan_UnknownGrandTotalSize += fnode.Size;

                                if (pstatus == ProfileStatus.Active)
                                    fullScanStatus.FullScan_ActiveGrandTotalSize += fnode.Size;

                                if (pstatus == ProfileStatus.Inactive)
                                    fullScanStatus.FullScan_InActiveGrandTotalSize += fnode.Size;

                                string debugOut = string.Format("{0} : {1} - {2} ", dbUser.EmailLowerCase, fnode.Size, folder + "/" + fnode.Key);
                                log(debugOut);
                            }

                            // Paging goes on while the server returns a new, non-empty marker.
                            Marker = DirResult.Marker;

                            if (Marker != null)
                            {
                                log("QuotaService: marker = " + Marker);
                                if (MarkerDict.ContainsKey(Marker) == false)
                                {
                                    MarkerDict.Add(Marker, true);
                                }
                                else
                                {
                                    log("saw same marker before");
                                    Marker = null;
                                }
                            }
                            
                        }
                        else Marker = null;
                    } while (string.IsNullOrEmpty(Marker) == false);

                }//end of while folder

                string debugOutTemp = string.Format("{0} : {1}, TotalFile = {2} ", dbUser.EmailLowerCase, TotalSize, TotalFile);
                log(debugOutTemp);

                // Only normal users add to the grand totals; the per-user totals below are written
                // for every user.
                if (normalUser)
                {
                    fullScanStatus.FullScan_GrandTotalDir += TotalDir;
                    fullScanStatus.FullScan_GrandTotalFile += TotalFile;
                    fullScanStatus.FullScan_GrandTotalSize += TotalSize;
                }

                // dtstart is the time taken just before the walk began and is stored with the
                // totals.
                return DB.xaf_set_quota_usage_by_user_fullscan(dbUser.UserGuid, TotalSize, TotalFile, TotalDir, dtstart);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
                Result res = new Result();
                res.Success = false;
                res.Reason = e.Message;

                return res;
            }
        }

        /// <summary>
        /// Joins root, folder and key with a slash, leaving a part out only while the result so far
        /// is empty. Examples: root, a/b and f.txt give root/a/b/f.txt; an empty root and empty
        /// folder give just the key; an empty root, folder a and key k give a/k.
        /// </summary>
        private static string GetFullPath(string userRoot, string folder, string key)
        {
            string retFull = userRoot;
            if (string.IsNullOrEmpty(retFull))
                retFull = folder;
            else retFull = retFull + "/" + folder;

            if (string.IsNullOrEmpty(retFull))
                retFull = key;
            else retFull = retFull + "/" + key;
            
            return retFull;

        }

        private static WcfClientLibStorage GetStorageClientByDbUser(DBUser dbUser)
        {
            // Builds a storage client for the user's home storage service. Root admins are looked
            // up by their domain id instead of their own guid. Only the first service_storage
            // entry is used; with none, null is returned, and FullScan_ReportUsageByUser then
            // skips the user.
            Guid UserLookupGuid = dbUser.UserGuid;

            //Rootadmin guid is all ones, this will crash named_value look up
            if (dbUser.IsRootAdmin == true)
            {
                UserLookupGuid = dbUser.DomainId;
            }

            List<NamedValue> ser = user.DB.xaf_get_named_value_byuid(UserLookupGuid, user.Common.HomeStorageServiceString, "service_storage");
            if (ser == null || ser.Count == 0)
            {
                return null;
            }

            // The client authenticates with an identity ticket built from the user's own id and
            // guid, even for root admins whose lookup used the domain id.
            WcfClientLibStorage ws = new WcfClientLibStorage(user.AccessTicket.GetIdentityTicket(dbUser.UserId, dbUser.UserGuid), ser[0].Value);

            return ws;
        }

    }
}

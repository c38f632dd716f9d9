/*
 * Integration tests run Service1's quota scans against a throwaway data folder, with no web server
 * except in the last test. The constructor points |DataDirectory| at a fresh temp folder, seeds
 * the SQLite user database with one domain and one user, and writes three files of known sizes
 * into that user's local storage folder. The helpers write rows with raw SQL into the same
 * database files the service reads, so a test can add domains, users or activities and then read
 * quota_usage back. Threaded scans are awaited by polling: WaitFor retries a condition for about
 * thirty seconds, and WaitForFullScan waits for the report mail and for the scan thread to end.
 * Dispose deletes the whole folder, so the only things shared between tests are static state:
 * Service1's thread, which one test resets, and the stub's ActiveProfileIds, which another test
 * clears again.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Web.Util;
using Mono.Data.Sqlite;
using PayPal.Payments.Transactions;
using user;
using Xunit;

namespace QuotaService.Tests
{
    // Each test makes its own data folder (|DataDirectory| of Web.config, ScanSize 1 MB) with a domain, a user
    // and the user's storage folder. The service's status is static: the tests of this one class run in turn.
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Each test gets a new folder and database, because xUnit builds a new instance of this
        /// class for every test.
        /// </summary>
        private readonly string data = Path.Combine(Path.GetTempPath(), "quota-test-" + Guid.NewGuid().ToString("N"));
        private readonly Guid domain = Guid.NewGuid();
        private readonly Guid alice = Guid.NewGuid();
        /// <summary>
        /// The service is a plain instance that is not hosted. Its status is read through
        /// HelloWorld, and only the last test serves it over WCF.
        /// </summary>
        private readonly Service1 service = new Service1();

        // Outside ASP.NET, Mono's HttpUtility (which the report mail uses) reads its encoder from the web
        // configuration and so turns the whole process over to it, away from the tests' own configuration
        static ServiceTests()
        {
            HttpEncoder.Current = new HttpEncoder();
        }

        public ServiceTests()
        {
            // This must run before the first DB call. DB.DataDirectory reads this value, and the
            // tests later open data/user.db directly, so the connection strings must resolve into
            // this folder.
            AppDomain.CurrentDomain.SetData("DataDirectory", data);
            // DB.Open runs the CREATE TABLE IF NOT EXISTS script on each connection. This first
            // call matters because the Sql helper opens the file directly and would otherwise find
            // no tables.
            DB.xaf_get_all_domainid(); // creates the tables
            AddDomain(domain, 1);
            AddUser(alice, domain, "alice@example.com");
            // The totals the tests expect are 1000 + 3,000,000 + 500 = 3,001,500 bytes, in 3 files
            // and 2 folders (docs and docs/old).
            WriteFile(alice, "notes.txt", 1000);
            WriteFile(alice, "docs/movie.mp4", 3000000);
            WriteFile(alice, "docs/old/a.doc", 500);
        }

        public void Dispose()
        {
            Directory.Delete(data, true);
        }

        /// <summary>
        /// Returns the first column of the first row, or null when the query yields no row. The
        /// default file is the user database, and scanfile.db holds the scanned-file records.
        /// </summary>
        private object Sql(string sql, string database = "user.db")
        {
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Path.Combine(data, database)))
            using (SqliteCommand cmd = new SqliteCommand(sql, conn))
            {
                conn.Open();
                return cmd.ExecuteScalar();
            }
        }

        private long Usage(Guid id)
        {
            // Guid.ToString() gives lower-case text with hyphens, which matches how DB.Command
            // stores Guid parameters. Unboxing throws if the user has no row yet.
            return (long)Sql("SELECT QuotaUsed FROM quota_usage WHERE Id = '" + id + "'");
        }

        private void AddDomain(Guid id, int active)
        {
            // Active 1 makes the domain visible to xaf_get_all_active_domainid, and 0 hides it
            // from that query.
            Sql("INSERT INTO domains VALUES ('" + id + "', " + active + ")");
        }

        private void AddUser(Guid id, Guid domainId, string email)
        {
            // Each user's storage is data/storage/<guid>. The home_storage value stores it as a
            // file URI, which the storage stub lists as a local folder. No quota_usage row exists
            // until a scan writes one.
            string storage = Path.Combine(data, "storage", id.ToString());
            Directory.CreateDirectory(storage);
            Sql("INSERT INTO users (UserGuid, UserId, EmailLowerCase, DomainId) VALUES ('" + id + "', '" + email + "', '" + email + "', '" + domainId + "')");
            Sql("INSERT INTO named_value VALUES ('" + id + "', 'home_storage', '" + new Uri(storage) + "', 'service_storage')");
        }

        private string WriteFile(Guid user, string path, int size)
        {
            string file = Path.Combine(data, "storage", user.ToString(), path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            byte[] bytes = new byte[size];
            // Seeding with the size makes files of equal size get equal bytes, and so equal ETags.
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(file, bytes);
            return file;
        }

        private void AddActivity(Guid user, string path, long oldSize)
        {
            // The path is relative to the user's root, and "" is the root itself. oldSize is the
            // folder's earlier size, so the expected delta is the new size minus oldSize.
            Sql("INSERT INTO quota_activity VALUES ('" + user + "', '" + path + "', " + oldSize + ")");
        }

        private static void WaitFor(Func<bool> done)
        {
            // Polls up to 300 times, 100 ms apart. The final Assert checks once more, so a
            // condition that never holds fails the test instead of hanging it.
            for (int i = 0; i < 300 && !done(); i++)
                Thread.Sleep(100);
            Assert.True(done());
        }

        // a full scan in its thread ends with the report mail
        private string WaitForFullScan()
        {
            string mail = Path.Combine(data, "mail");
            // The wait needs both a mail file and a thread that is no longer live, so the
            // assertions that follow read the figures of a finished scan.
            WaitFor(() => Directory.Exists(mail) && Directory.GetFiles(mail).Any() && !service.HelloWorld().FullScan_LiveThread);
            // Single() fails if more than one mail was written, so each test expects exactly one
            // report.
            return File.ReadAllText(Directory.GetFiles(mail).Single());
        }

        [Fact]
        public void HelloWorld_ReportsNoLiveScanThread()
        {
            QuotaFullScanStatus status = service.HelloWorld();
            Assert.False(status.FullScan_LiveThread);
            Assert.Equal(CurrentStage.None, status.ScanStage);
        }

        [Fact]
        public void Start_RunsAFolderScanFirstAndKeepsItsThread()
        {
            // A root activity with old size 0 adds only the root's own file, 1000 bytes. That
            // differs from a full scan's 3,001,500, so the usage shows that a folder scan ran
            // first.
            AddActivity(alice, "", 0);
            DateTime before = DateTime.Now;
            try
            {
                service.Start();
                // Waits until the loop stamps its heartbeat at or after the moment the test began.
                WaitFor(() => service.HelloWorld().FullScan_HeartBeat >= before);
                QuotaFullScanStatus status = service.HelloWorld();
                Assert.Equal(1, status.LoopCount);
                Assert.True(status.FullScan_LiveThread);
                Assert.Equal(1000, Usage(alice));

                // while the loop's thread lives, no full scan starts
                service.FullScanStartOnce();
                // FullScan_LastStart still earlier than "before" shows that FullScanStartOnce
                // started no scan.
                Assert.True(service.HelloWorld().FullScan_LastStart < before);
            }
            finally
            {
                // the loop sleeps for an hour: let the other tests start their scans
                typeof(Service1).GetField("QuotaThread", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
        }

        [Fact]
        public void GetUserSize_SizesTheActivityFoldersOnce()
        {
            AddActivity(alice, "docs", 100);

            QuotaActivityResult result = service.GetUserSize(alice);

            // a folder's size is that of its own files, not of its subfolders
            Assert.Equal(3000000, result.Activities.Single().NewSize);
            // The delta is 3,000,000 new minus 100 old, which gives 2,999,900. It is added to a
            // usage that was 0, because COALESCE gives 0 where there is no row.
            Assert.Equal(2999900, result.DeltaSize);
            Assert.Equal(2999900, DB.xaf_get_user_by_guid(alice).QuotaUsed);
            // The first call deleted the pending activity, so a second call finds none and adds 0.
            Assert.Equal(0, service.GetUserSize(alice).DeltaSize);
        }

        [Fact]
        public void FolderScanStartOnce_UpdatesUsersWithActivitiesAndTheirDomain()
        {
            Guid bob = Guid.NewGuid();
            AddUser(bob, domain, "bob@example.com");
            // Bob has 700 bytes stored and no activity, so his usage stays unchanged, while the
            // domain total of 1000 + 700 = 1700 still counts him.
            DB.xaf_set_quota_delta_usage_by_user_folder(bob, 700);
            AddActivity(alice, "", 0);

            Assert.True(service.FolderScanStartOnce().Success);

            Assert.Equal(1000, Usage(alice));
            Assert.Equal(1700, Usage(domain));
            Assert.Equal(1, service.HelloWorld().FolderScan_WorkOnDomain);
        }

        [Fact]
        public void FullScanStartOnce_CountsRecordsAndReports()
        {
            service.FullScanStartOnce();
            string mail = WaitForFullScan();

            QuotaFullScanStatus status = service.HelloWorld();
            // The directory count of 2 covers docs and docs/old, not the user's root.
            Assert.Equal(3001500, status.FullScan_GrandTotalSize);
            Assert.Equal(3, status.FullScan_GrandTotalFile);
            Assert.Equal(2, status.FullScan_GrandTotalDir);
            // The single 3,000,000-byte file is expected under both FullScan_1M and FullScan_2M
            // but not FullScan_5M, so each bucket counts files at or above its size.
            Assert.Equal(new long[] { 1, 1, 0 }, new[] { status.FullScan_1M, status.FullScan_2M, status.FullScan_5M });
            Assert.Equal(1, status.FullScan_Suffix.Single(s => s.Suffix == "mp4").Count);
            // Only the movie reaches the 1 MB ScanSize, so one record is expected.
            Assert.Equal(1, status.FullScan_RecordCount);
            Assert.Equal(3001500, Usage(alice));
            Assert.Equal(3001500, Usage(domain));
            // The report is escaped markup, so the element's closing bracket appears as &gt;.
            Assert.Contains("FullScan_GrandTotalSize&gt;3001500", mail);

            // The stored path includes the user's guid folder.
            Assert.EndsWith(alice + "/docs/movie.mp4", (string)Sql("SELECT path FROM qua_ScanFile WHERE size = 3000000", "scanfile.db"));
        }

        [Fact]
        public void FullScanStartOnce_SplitsTotalsByProfileStatusAndTestUsers()
        {
            Guid unpaid = Guid.NewGuid(), unknown = Guid.NewGuid(), tester = Guid.NewGuid(), carol = Guid.NewGuid();
            AddDomain(unpaid, 1);
            AddDomain(unknown, 1);
            AddUser(tester, unpaid, "tester@vendor.example");
            WriteFile(tester, "t.bin", 400);
            AddUser(carol, unknown, "carol@example.com");
            WriteFile(carol, "c.bin", 200);
            DB.xaf_put_named_value2(domain, "PaypalProfileId", "P-PAID", "acct_info");
            DB.xaf_put_named_value2(unpaid, "PaypalProfileId", "P-UNPAID", "acct_info");
            // ActiveProfileIds is static, so the finally removes the id even when the scan fails.
            RecurringInquiryTransaction.ActiveProfileIds.Add("P-PAID");
            try
            {
                service.FullScanStartOnce();
                WaitForFullScan();
            }
            finally
            {
                RecurringInquiryTransaction.ActiveProfileIds.Remove("P-PAID");
            }

            QuotaFullScanStatus status = service.HelloWorld();
            // The expected split is active 3,001,500 (domain with P-PAID), inactive 400 (tester),
            // and unknown 200 (carol, whose domain has no profile id).
            Assert.Equal(3001500, status.FullScan_ActiveGrandTotalSize);
            Assert.Equal(400, status.FullScan_InActiveGrandTotalSize);
            Assert.Equal(400, status.FullScan_GrandTotalTallanorTestingSizeInActive);
            Assert.Equal(200, status.FullScan_UnknownGrandTotalSize);
            Assert.Equal(2, status.FullScan_TotalNormalUser);
            // 3,001,700 = 3,001,500 + 200: the grand total leaves out the tester's 400, and
            // TotalNormalUser 2 counts alice and carol.
            Assert.Equal(3001700, status.FullScan_GrandTotalSize);
            // The status from the inquiry is stored back as a PaypalProfileId_Status named value.
            Assert.Equal("EXPIRED", DB.xaf_get_named_value_byuid(unpaid, "PaypalProfileId_Status", "acct_info").Single().Value);
        }

        [Fact]
        public void FullActiveScanStartOnce_LeavesInactiveDomainsOut()
        {
            Guid inactive = Guid.NewGuid(), bob = Guid.NewGuid();
            AddDomain(inactive, 0);
            AddUser(bob, inactive, "bob@example.com");
            WriteFile(bob, "b.bin", 200);

            service.FullActiveScanStartOnce();
            WaitForFullScan();

            // Only the active domain is counted.
            Assert.Equal(1, service.HelloWorld().FullScan_TotalDomains);
            Assert.Equal(3001500, Usage(alice));
            // Bob's domain was skipped, so no quota_usage row exists for him and Sql gives null.
            Assert.Null(Sql("SELECT QuotaUsed FROM quota_usage WHERE Id = '" + bob + "'"));
        }

        [Fact]
        public void FullScanStartUser_StoresTheUsersFigures()
        {
            // The call runs in the caller's thread, so the figures can be checked without waiting.
            service.FullScanStartUser(alice.ToString());
            Assert.Equal(3001500, Usage(alice));
            // Mono.Data.Sqlite returns INTEGER columns as long, hence 3L.
            Assert.Equal(3L, Sql("SELECT Files FROM quota_usage WHERE Id = '" + alice + "'"));

            // an id that is no guid changes nothing
            service.FullScanStartUser("not-a-guid");
        }

        [Fact]
        public void FullScanStartDomain_StoresTheDomainsTotal()
        {
            Guid bob = Guid.NewGuid();
            AddUser(bob, domain, "bob@example.com");
            WriteFile(bob, "b.bin", 200);

            service.FullScanStartDomain(domain.ToString());

            Assert.Equal(200, Usage(bob));
            // The domain total is alice's 3,001,500 plus bob's 200, which gives 3,001,700.
            Assert.Equal(3001700, Usage(domain));
        }

        [Fact]
        public void DeleteByEtagSize_RemovesTheRecords()
        {
            // The records go straight into the ScanFile database: two under one etag, with
            // different sizes.
            using (LinqScanFileDataContext db = new LinqScanFileDataContext(Config.ScanFileConnectionString))
            {
                db.qua_RecordFile("e1", 2000000, "/a", alice);
                db.qua_RecordFile("e1", 3000000, "/b", alice);

                Assert.Equal("etag_size_min", service.DeleteByEtagSize("e1", 10).Reason);
                // The deletion matches etag and size together, so the 3,000,000-byte record at /b
                // remains.
                Assert.True(service.DeleteByEtagSize("e1", 2000000).Success);

                Assert.Empty(db.qua_GetFullPathByEtag("e1", 2000000));
                Assert.Equal("/b", db.qua_GetFullPathByEtag("e1", 3000000).Single().path);
            }
        }

        [Fact]
        public void FullPath_OverHttp_RecordsAnUnknownUploadAndAnswersItNextTime()
        {
            // Port 0 lets the system pick a free port. The listener stops right away so that the
            // ServiceHost can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/Quota.svc";
            free.Stop();

            ServiceHost host = new ServiceHost(typeof(Service1), new Uri(url));
            host.Open();
            try
            {
                WebClient client = new WebClient();
                Assert.Contains("<a:Reason>etag_size_min</a:Reason>", client.DownloadString(url + "/fullpath?etag=e2&size=10"));

                // The header is URL-encoded, and the Context asserted below is the decoded path.
                client.Headers["x-glad-altpath"] = "%2Fuploads%2Fnew.bin";
                // The first request finds no record for e2 at this size and answers false. The
                // same request then answers with the path it recorded.
                Assert.Contains("<a:Success>false</a:Success>", client.DownloadString(url + "/fullpath?etag=e2&size=2000000"));
                Assert.Contains("<a:Context>/uploads/new.bin</a:Context>", client.DownloadString(url + "/fullpath?etag=e2&size=2000000"));
            }
            finally
            {
                host.Close();
            }
        }
    }
}

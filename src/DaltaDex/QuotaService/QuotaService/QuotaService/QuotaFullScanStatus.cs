/*
 * Holds the running figures of a full quota scan as public fields that the scan writes and the
 * service hands back. The fields cover stage, heartbeat and timing values, grand totals, twelve
 * size-bucket counters, record counters, testing and activity size totals, and a per-suffix tally.
 * reset clears only the buckets, the record counters, the testing and activity totals and the
 * suffix list. It leaves directory, file and size totals, domain and user counts, timestamps and
 * flags as they were. AddSuffix serializes concurrent tallies by locking the suffix list.
 */
using System;
using System.Collections.Generic;

namespace QuotaService
{
    public enum CurrentStage
    {
        None,
        FullScan,
        FolderScan
    }

    // Files counted for one suffix in a full scan
    public class SuffixCount
    {
        public string Suffix;
        public long Count;
    }

    /// <summary>
    /// The status that every call returns and that the full-scan report mails;
    /// plain public fields, so that both WCF and XmlSerializer write it
    /// </summary>
    public class QuotaFullScanStatus
    {
        public bool FullScan_LiveThread;
        public string FullScan_ErrMsg;
        /// <summary>
        /// A new status starts with this set to true, and reset does not change it.
        /// </summary>
        public bool FullScanShallRun = true;
        public int LoopCount;
        public CurrentStage ScanStage;

        public int FolderScan_TotalDomainHasActivities;
        public int FolderScan_WorkOnDomain;

        public DateTime FullScan_HeartBeat;
        public DateTime FullScan_LastStart;
        public DateTime FullScan_LastFinish;

        public long FullScan_GrandTotalDir;
        public long FullScan_GrandTotalFile;
        public long FullScan_GrandTotalSize;
        public int FullScan_TotalDomains;
        public int FullScan_TotalNormalUser;
        public int FullScan_WorkOnUser;

        public bool FullScan_ScanFileEtag;
        public long FullScan_ScanSize;

        public long FullScan_100K;
        public long FullScan_200K;
        public long FullScan_500K;
        public long FullScan_1M;
        public long FullScan_2M;
        public long FullScan_5M;
        public long FullScan_10M;
        public long FullScan_20M;
        public long FullScan_50M;
        public long FullScan_100M;
        public long FullScan_200M;
        public long FullScan_500M;

        public long FullScan_RecordCount;
        public long FullScan_RecordPathTrimCount;
        public long FullScan_RecordExceptionCount;
        public long FullScan_NonTallanorBasedFile;

        public long FullScan_GrandTotalTallanorTestingSize;
        public long FullScan_GrandTotalTallanorTestingSizeActive;
        public long FullScan_GrandTotalTallanorTestingSizeInActive;
        public long FullScan_UnknownGrandTotalSize;
        public long FullScan_ActiveGrandTotalSize;
        public long FullScan_InActiveGrandTotalSize;

        /// <summary>
        /// The list starts non-null so that AddSuffix can lock on it and search it without a null
        /// check.
        /// </summary>
        public List<SuffixCount> FullScan_Suffix = new List<SuffixCount>();

        // Clears the figures of one full scan that its callers do not clear themselves
        public void reset()
        {
            // Each chained assignment sets every named field to 0, from right to left.
            FullScan_100K = FullScan_200K = FullScan_500K = 0;
            FullScan_1M = FullScan_2M = FullScan_5M = FullScan_10M = FullScan_20M = FullScan_50M = 0;
            FullScan_100M = FullScan_200M = FullScan_500M = 0;

            FullScan_RecordCount = FullScan_RecordPathTrimCount = FullScan_RecordExceptionCount = 0;
            FullScan_NonTallanorBasedFile = 0;

            FullScan_GrandTotalTallanorTestingSize = 0;
            FullScan_GrandTotalTallanorTestingSizeActive = FullScan_GrandTotalTallanorTestingSizeInActive = 0;
            FullScan_UnknownGrandTotalSize = FullScan_ActiveGrandTotalSize = FullScan_InActiveGrandTotalSize = 0;

            // A fresh list replaces the old one rather than clearing it. Code still holding the
            // previous list keeps its old counts.
            FullScan_Suffix = new List<SuffixCount>();
        }

        public void AddSuffix(string s)
        {
            // The lock is taken on the list object itself, so Find and Add on the same list never
            // interleave between threads.
            lock (FullScan_Suffix)
            {
                // The search is linear and uses case-sensitive string equality, so ".JPG" and
                // ".jpg" get separate entries.
                SuffixCount count = FullScan_Suffix.Find(c => c.Suffix == s);
                if (count == null)
                    FullScan_Suffix.Add(count = new SuffixCount { Suffix = s });
                count.Count++;
            }
        }
    }
}

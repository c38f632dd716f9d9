// Stand-in for the maker's TallanorStorage library: its settings, and the client of its storage service,
// which here serves the local folder that the storage URL names (file:///...) in place of the remote service.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using user;

namespace TallanorStorage
{
    public static class Utils
    {
        public static string GetTallanorSetting(string name)
        {
            return ConfigurationManager.AppSettings[name];
        }
    }

    public class FileNode
    {
        public string Key;
        public bool IsFolder;
        public long Size;
        public string ETag;
    }

    public class DirResult
    {
        public bool Success;
        public List<FileNode> Contents = new List<FileNode>();
        public string Marker;
    }

    public class WcfClientLibStorage
    {
        // entries a page when the caller asks for no count
        public const int PageSize = 100;

        private readonly Uri url;

        public WcfClientLibStorage(AccessTicket ticket, string url)
        {
            this.url = new Uri(url);
        }

        // a file URL names a folder on this server
        public bool IsTallanorBasedHomeStorage
        {
            get { return url.IsFile; }
        }

        public string TallanorStorageRootFolder
        {
            get { return url.LocalPath.TrimEnd('/'); }
        }

        // Lists a folder below the user's root in name order, a page at a time; Marker is the last name
        // of a page that more entries follow
        public DirResult Storage_Dir(string folder, string marker, int count, bool flag)
        {
            DirResult result = new DirResult();
            DirectoryInfo dir = new DirectoryInfo(Path.Combine(TallanorStorageRootFolder, folder ?? ""));
            if (!IsTallanorBasedHomeStorage || !dir.Exists)
                return result;
            if (count <= 0)
                count = PageSize;

            List<FileSystemInfo> entries = dir.GetFileSystemInfos()
                .Where(e => marker == null || string.CompareOrdinal(e.Name, marker) > 0)
                .OrderBy(e => e.Name, StringComparer.Ordinal).ToList();
            foreach (FileSystemInfo entry in entries.Take(count))
            {
                FileInfo file = entry as FileInfo;
                result.Contents.Add(new FileNode
                {
                    Key = entry.Name,
                    IsFolder = file == null,
                    Size = file == null ? 0 : file.Length,
                    ETag = file == null ? null : ETag(file)
                });
            }
            result.Marker = entries.Count > count ? entries[count - 1].Name : null;
            result.Success = true;
            return result;
        }

        private static string ETag(FileInfo file)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = file.OpenRead())
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}

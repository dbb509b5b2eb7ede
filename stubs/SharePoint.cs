// Stand-in for the SharePoint server object model: http://host/path/name is the file
// farm/host/path/name, earlier versions beside it as name;1, name;2... Settings stay in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint
{
    public class SPSite : IDisposable
    {
        /// <summary>
        /// The url is ignored here. SharePoint throws FileNotFoundException when no site exists at
        /// it.
        /// </summary>
        public SPSite(string url) { }

        public SPWeb OpenWeb()
        {
            return new SPWeb();
        }

        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        public SPFileCollection Files = new SPFileCollection();

        public SPFile GetFile(string url)
        {
            return new SPFile(SPFile.PathOf(url));
        }

        public void Dispose() { }
    }

    public class SPFileCollection
    {
        public void Add(string url, byte[] bytes, bool overwrite)
        {
            string path = SPFile.PathOf(url);
            if (File.Exists(path))
            {
                if (!overwrite)
                    throw new IOException("A file with the name " + url + " already exists.");
                SPFile.KeepVersion(path);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
        }
    }

    public class SPFile
    {
        string path;

        public SPFile(string path)
        {
            this.path = path;
        }

        public SPListItem Item
        {
            get { return new SPListItem(path); }
        }

        public byte[] OpenBinary()
        {
            return File.ReadAllBytes(path);
        }

        internal static string PathOf(string url)
        {
            Uri uri = new Uri(url);
            return Path.Combine("farm", uri.Host, Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/')));
        }

        internal static void KeepVersion(string path)
        {
            int version = 1;
            while (File.Exists(path + ";" + version))
                version++;
            File.Copy(path, path + ";" + version);
        }
    }

    public class SPListItem
    {
        string path;
        Dictionary<string, object> fields = new Dictionary<string, object>();

        public SPListItem(string path)
        {
            this.path = path;
        }

        public object this[string field]
        {
            // The value is only kept in memory, and Update ignores it. In SharePoint, Update saves
            // the field on the item.
            set { fields[field] = value; }
        }

        public void Update()
        {
            SPFile.KeepVersion(path);
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public enum SPFileOperationSetting
    {
        AlwaysDirectToShredded,
        NeverDirectToShredded
    }

    public class SPWcfServiceSettings
    {
        public int MaxReceivedMessageSize;
    }

    public class SPWebService
    {
        public static readonly SPWebService ContentService = new SPWebService();
        public SPFileOperationSetting FileOperationSettings;
        public int FileWriteChunkSize;
        public Dictionary<string, SPWcfServiceSettings> WcfServiceSettings = new Dictionary<string, SPWcfServiceSettings>();

        public IEnumerable<SPWebApplication> WebApplications
        {
            get { return Directory.CreateDirectory("farm").GetDirectories().Select(host => new SPWebApplication { Name = host.Name, ContentDatabases = new[] { new SPContentDatabase { Name = "WSS_Content_" + host.Name, DiskSizeRequired = host.GetFiles("*", SearchOption.AllDirectories).Sum(file => file.Length) } } }); }
        }

        /// <summary>
        /// Does nothing in this stub, so settings live only in process memory. SharePoint's Update
        /// persists them to the farm configuration database.
        /// </summary>
        public void Update() { }
    }

    public class SPWebApplication
    {
        public string Name;
        public SPContentDatabase[] ContentDatabases;
    }

    public class SPContentDatabase
    {
        public string Name;
        public long DiskSizeRequired;
    }
}

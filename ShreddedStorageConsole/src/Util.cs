/*
 * Runs SharePoint storage benchmarks from static entry points. Each test uploads or changes files
 * through the SharePoint object model and times the work from a start DateTime. It then passes the
 * test name, file count, byte count and start to WriteResult, which prints one pipe-separated
 * line. Farm-wide settings (shredded mode, write chunk size, WCF message size) are set on the
 * shared ContentService and persisted with Update before the uploads that depend on them. The
 * public fields are set by the caller before any test runs.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace ShreddedStorage.Framework
{
    public static class Util
    {
        /// <summary>
        /// DBServer, DBName, UID and PWD build the SQL login connection string in WriteResult,
        /// which reads them only when LogSQLData is true.
        /// </summary>
        public static string DBServer;
        public static string DBName;
        public static string UID;
        public static string PWD;
        public static string Comment;
        public static bool LogSQLData;
        public static bool isWCFLoggingEnabled;

        /// <summary>
        /// Shared by every caller, including parallel workers, which take lock (random) first
        /// because Random is not thread-safe.
        /// </summary>
        static Random random = new Random();

        public static void EnableShreddedStorage()
        {
            SPWebService.ContentService.FileOperationSettings = SPFileOperationSetting.AlwaysDirectToShredded;
            SPWebService.ContentService.Update();
        }

        public static void RunShreddedStorageDisableTest(string url, bool enabled)
        {
            // true always writes straight to shredded storage and false never does, so the same 10
            // versions of 150000 bytes can be timed under both modes.
            SPWebService.ContentService.FileOperationSettings = enabled ? SPFileOperationSetting.AlwaysDirectToShredded : SPFileOperationSetting.NeverDirectToShredded;
            SPWebService.ContentService.Update();
            RunModifiedVersionTest(url, 10, 150000);
        }

        public static void ModifyWCFSettings(string size)
        {
            SPWcfServiceSettings settings;
            // The cellstorages.svc entry is created on first use so its size can be set even when
            // the farm has none.
            if (!SPWebService.ContentService.WcfServiceSettings.TryGetValue("cellstorages.svc", out settings))
                SPWebService.ContentService.WcfServiceSettings["cellstorages.svc"] = settings = new SPWcfServiceSettings();
            if (isWCFLoggingEnabled)
                Console.WriteLine(string.Format("MaxReceivedMessageSize {0} -> {1}", settings.MaxReceivedMessageSize, size));
            // A non-numeric size makes int.Parse throw FormatException before Update persists
            // anything.
            settings.MaxReceivedMessageSize = int.Parse(size);
            SPWebService.ContentService.Update();
        }

        public static void AnalyzeFarm()
        {
            foreach (SPWebApplication application in SPWebService.ContentService.WebApplications)
                foreach (SPContentDatabase database in application.ContentDatabases)
                    Console.WriteLine(string.Format("{0}|{1}|{2}", application.Name, database.Name, database.DiskSizeRequired));
        }

        public static void RunOfficeDownloadTest(string url, int fileSize)
        {
            // Overwrites url with fileSize random bytes; only the read that follows is timed.
            Upload(url, RandomBytes(fileSize), true);
            TestOpenLargeFileFromOffice(url);
        }

        public static void TestOpenLargeFileFromOffice(string url)
        {
            DateTime start = DateTime.Now;
            using (SPSite site = new SPSite(url))
            using (SPWeb web = site.OpenWeb())
            {
                WriteResult("TestOpenLargeFileFromOffice", 1, web.GetFile(url).OpenBinary().Length, start);
            }
        }

        public static void RunOWATest(string siteUrl, string owaServer, string fileName, bool upload)
        {
            DateTime start = DateTime.Now;
            // fileName is both the local path read from disk and the name under Shared Documents.
            string url = siteUrl + "/Shared Documents/" + fileName;
            if (upload)
                Upload(url, File.ReadAllBytes(fileName), true);
            // Fetches the viewer page on owaServer for the escaped file URL as the current Windows
            // user. The byte count is the page's length, not the file's, and the time includes the
            // upload when upload is true.
            using (HttpClient client = new HttpClient(new HttpClientHandler { UseDefaultCredentials = true }))
                WriteResult("RunOWATest", 1, client.GetByteArrayAsync(string.Format("http://{0}/op/view.aspx?src={1}", owaServer, Uri.EscapeDataString(url))).Result.Length, start);
        }

        public static void RunChangingVersionTest(string url, int versions, int fileSize)
        {
            DateTime start = DateTime.Now;
            for (int i = 0; i < versions; i++)
                Upload(url, RandomBytes(fileSize), true);
            // The cast to long keeps the product from overflowing int, e.g. 20000 versions of
            // 150000 bytes is 3,000,000,000.
            WriteResult("RunChangingVersionTest", versions, (long)versions * fileSize, start);
        }

        public static void RunModifiedVersionTest(string url, int versions, int fileSize)
        {
            DateTime start = DateTime.Now;
            byte[] bytes = RandomBytes(fileSize);
            for (int i = 0; i < versions; i++)
            {
                // Ten increments at random positions per version, so consecutive versions differ
                // in at most 10 bytes, and in fewer when a position repeats. A byte at 255 wraps
                // to 0.
                for (int j = 0; j < 10; j++)
                    bytes[random.Next(fileSize)]++;
                Upload(url, bytes, true);
            }
            WriteResult("RunModifiedVersionTest", versions, (long)versions * fileSize, start);
        }

        public static void RunModifiedPropertyVersionTest(string url, int versions, int fileSize)
        {
            DateTime start = DateTime.Now;
            Upload(url, RandomBytes(fileSize), true);
            using (SPSite site = new SPSite(url))
            using (SPWeb web = site.OpenWeb())
            {
                // Content is uploaded once, and each Title change plus Update adds a version. The
                // bytes reported are therefore fileSize, not versions times fileSize.
                SPListItem item = web.GetFile(url).Item;
                for (int i = 0; i < versions; i++)
                {
                    item["Title"] = "Version " + i;
                    item.Update();
                }
            }
            WriteResult("RunModifiedPropertyVersionTest", versions, fileSize, start);
        }

        public static void UploadDirectory(string url, string directory, bool overwrite)
        {
            DateTime start = DateTime.Now;
            string folder = url.Substring(0, url.LastIndexOf('/') + 1);
            int files = 0;
            long bytes = 0;
            // Only top-level files are uploaded. With overwrite false, an existing file throws and
            // ends the loop before WriteResult.
            foreach (string file in Directory.GetFiles(directory))
            {
                byte[] content = File.ReadAllBytes(file);
                Upload(folder + Path.GetFileName(file), content, overwrite);
                files++;
                bytes += content.Length;
            }
            WriteResult("UploadDirectory", files, bytes, start);
        }

        public static void RunDynamicUploadTest(string siteUrl, bool overwrite, int uploadCount, int numThreads, int minSize, int chunkSize, int maxSize)
        {
            RunUploadTest("RunDynamicUploadTest", ".docx", siteUrl, overwrite, numThreads, uploadCount, minSize, chunkSize, maxSize);
        }

        public static void RunImageUploadTest(string siteUrl, bool overwrite, int numThreads, int uploadCount, int minSize, int chunkSize, int maxSize)
        {
            RunUploadTest("RunImageUploadTest", ".jpg", siteUrl, overwrite, numThreads, uploadCount, minSize, chunkSize, maxSize);
        }

        static void RunUploadTest(string test, string extension, string siteUrl, bool overwrite, int numThreads, int uploadCount, int minSize, int chunkSize, int maxSize)
        {
            // Set farm-wide and persisted before timing, so this chunk size also applies to later
            // tests.
            SPWebService.ContentService.FileWriteChunkSize = chunkSize;
            SPWebService.ContentService.Update();
            DateTime start = DateTime.Now;
            long bytes = 0;
            // Starts numThreads workers, each doing uploadCount sequential uploads. Names thread_i
            // keep all uploads distinct, e.g. 3 threads × 2 gives 0_0 to 2_1.
            Parallel.For(0, numThreads, new ParallelOptions { MaxDegreeOfParallelism = numThreads }, thread =>
            {
                for (int i = 0; i < uploadCount; i++)
                {
                    int size;
                    lock (random)
                        bytes += size = random.Next(minSize, maxSize + 1);
                    Upload(string.Format("{0}/Shared Documents/{1}_{2}{3}", siteUrl, thread, i, extension), RandomBytes(size), overwrite);
                }
            });
            WriteResult(test, numThreads * uploadCount, bytes, start);
        }

        static void Upload(string url, byte[] bytes, bool overwrite)
        {
            using (SPSite site = new SPSite(url))
            using (SPWeb web = site.OpenWeb())
            {
                web.Files.Add(url, bytes, overwrite);
            }
        }

        static byte[] RandomBytes(int size)
        {
            byte[] bytes = new byte[size];
            lock (random)
                random.NextBytes(bytes);
            return bytes;
        }

        static void WriteResult(string test, int files, long bytes, DateTime start)
        {
            // Milliseconds are printed without decimals, e.g. RunImageUploadTest|run1|6|90|1234.
            Console.WriteLine(string.Format("{0}|{1}|{2}|{3}|{4:0}", test, Comment, files, bytes, (DateTime.Now - start).TotalMilliseconds));
            if (!LogSQLData)
                return;
            using (SqlConnection connection = new SqlConnection(string.Format("Server={0};Database={1};User Id={2};Password={3}", DBServer, DBName, UID, PWD)))
            {
                connection.Open();
                SqlCommand command = new SqlCommand("SELECT SUM(DATALENGTH(Content)) FROM DocStreams", connection);
                // Prints DBName and the sum of DATALENGTH over every Content value in DocStreams.
                Console.WriteLine(string.Format("{0}|{1}", DBName, command.ExecuteScalar()));
            }
        }
    }
}

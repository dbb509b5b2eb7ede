/*
 * Console driver that sets static connection settings and flags on Util, then runs one selected
 * test routine. Each RunTest method resets Util.Comment and calls a single Util routine with a
 * fixed site URL, counts and sizes. A try/catch around setup and the test prints only the
 * exception message, and the program then waits for input before exiting.
 */
using System;
using ShreddedStorage.Framework;
using System.Data.SqlClient;

namespace ShreddedStorageConsole
{
    class Program
    {
        static void Main(string[] args)
        {
            // These values go into static Util members, so every later Util call in this process
            // sees the same settings.
            Util.DBServer = "localhost";

            Util.DBName = "ShreddedStorageTesting";

            Util.UID = "sa";

            Util.PWD = "<password>";

            // Any exception from the setup calls or the chosen test lands in the catch, and
            // execution still reaches the exit prompt.
            try
            {
            
                Util.LogSQLData = false;

                Util.EnableShreddedStorage();

                Util.isWCFLoggingEnabled = true;

                // To run another scenario, swap this call; the RunTest methods share nothing
                // except the Util state set above.
                RunTest4();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            Console.WriteLine("Press any key to exit");
            Console.ReadLine();
        }

        static void DoAnalysis()
        {
            Util.AnalyzeFarm();
        }

        static void RunTest12()
        {
            Util.Comment = "";
            Util.RunModifiedPropertyVersionTest("http://teams.contoso.com/shared documents/Text.docx", 10, 150000);
        }

        static void RunTest11()
        {
            Util.Comment = "";

            Util.TestOpenLargeFileFromOffice("http://teams.contoso.com/shared documents/Text.docx");
            
        }

        static void RunTest10()
        {
            Util.Comment = "Upload modified file binary - same name";
            Util.RunModifiedVersionTest("http://teams.contoso.com/shared documents/Text.docx", 10, 150000);
        }

        static void RunTest9()
        {
            Util.Comment = "Upload different file binary - same name";
            Util.RunChangingVersionTest("http://teams.contoso.com/shared documents/Text.docx", 10, 150000);
        }

       

        static void RunTest8()
        {
            Util.Comment = "";

            Util.RunOWATest("http://teams.contoso.com", "svr-owa", "text.docx", true);
        }

        

        static void RunTest7()
        {
            Util.Comment = "";
            Util.UploadDirectory("http://teams.contoso.com/shared documents/Text.docx", "c:\\temp", true);
        }

        static void RunTest6()
        {
            Util.Comment = "";
            Util.RunShreddedStorageDisableTest("http://teams.contoso.com/shared documents/Text.docx", false);
        }

        static void RunTest5()
        {
            Util.Comment = "";
        }

        static void RunTest4()
        {
            Util.Comment = "";
            Util.RunOfficeDownloadTest("http://teams.contoso.com/shared documents/Text.docx", 5000000);
        }

        static void RunTest3()
        {
            Util.Comment = "";

            // The second call runs last, so 4194304 is the last value passed.
            Util.ModifyWCFSettings("5194304");
            Util.ModifyWCFSettings("4194304");
        }

        static void RunTest2()
        {
            Util.Comment = "";

            // chunkSize copies baseSize, and baseSize is passed twice more, so all three size
            // arguments below are 200000.
            int baseSize = 200000;
            int chunkSize = baseSize;

            int uploadCount = 10;
            int numThreads = 10;

            
            // numThreads and uploadCount are both 10 here.
            Util.RunImageUploadTest("http://teams.contoso.com", false, numThreads, uploadCount, baseSize, chunkSize, baseSize);
        }

        static void RunTest1()
        {
            Util.Comment = "";

            int fileSize = 800000;

            // As in RunTest2, chunkSize copies fileSize, so all three size arguments are 800000,
            // with the literal 10 passed after uploadCount.
            int chunkSize = fileSize;

            int uploadCount = 10;

            Util.RunDynamicUploadTest("http://teams.contoso.com", false, uploadCount, 10, fileSize, chunkSize, fileSize);
        }
    }
}

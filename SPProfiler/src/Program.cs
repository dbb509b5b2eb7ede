/*
 * Reads a SQL Server trace with Windows authentication and appends each event as one
 * pipe-delimited line to c:\temp\trace.txt. Main takes the server, database and version from the
 * arguments, picks a trace definition file by version, then calls ProcessTrace in an endless loop.
 * ProcessTrace shares the static TraceServer field with Main and StopTrace. Any exception ends the
 * run, is printed, and is appended to c:\temp\error.log.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.Management.Common;
using System.IO;
using Microsoft.SqlServer.Management.Trace;

namespace SPProfiler
{
    class Program
    {
        /// <summary>
        /// Shared by Main, ProcessTrace and StopTrace; Main must initialize it before either of the
        /// others reads from it.
        /// </summary>
        static TraceServer trace;

        static void Main(string[] args)
        {
            try
            {
                

                // Three arguments are required; with fewer, the args index throws here and the
                // catch below reports it.
                Console.WriteLine("Server:" + args[0]);
                Console.WriteLine("Database:" + args[1]);
                Console.WriteLine("SQL:" + args[2]);

                string server = args[0];
                string database = args[1];
                string sqlVersion = args[2];


                SqlConnectionInfo con = new SqlConnectionInfo();
                con.ServerName = server;
                con.DatabaseName = database;
                con.UseIntegratedSecurity = true;

                
                trace = new TraceServer();
                // Removing the old output means each run's trace.txt holds only this session's
                // events.
                if (File.Exists(@"c:\temp\trace.txt"))
                    File.Delete(@"c:\temp\trace.txt");

                // "10" selects the SQL 2008 definition; "11" has no statements and falls into
                // default, so it and any other value use the SQL 2012 definition.
                switch (sqlVersion)
                {
                    case "10":
                        
                        trace.InitializeAsReader(con, @"c:\temp\SharePoint_SQL2008.tdf");
                        break;
                    case "11":


                    default:
                        trace.InitializeAsReader(con, @"c:\temp\SharePoint_SQL2012.tdf");
                        break;

                        
                }
                // Loops until an exception escapes; ProcessTrace returns whenever Read reports no
                // more rows, and is then called again.
                while (true)
                {
                    ProcessTrace();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                if(ex.InnerException!=null)
                Console.WriteLine(ex.InnerException.Message);
                // Only the outer exception's message and stack trace go to the log; the inner
                // message is printed to the console only.
                TextWriter tw = File.AppendText(@"c:\temp\error.log");
                // Write a line of text to the file
                tw.WriteLine(ex.Message + ":" + ex.StackTrace);

                // Close the stream
                tw.Close();


                // Waits for Enter so the console output stays visible before the program exits.
                Console.ReadLine();
            }
        }

        static string GetSafeString(object o)
        {
            if (o == null)
                return "";

            return o.ToString();
        }

        /// <summary>
        /// Returns 0 for null, non-numeric text or a value outside int range, so "12a" and
        /// "3000000000" both give 0, the same as a real zero.
        /// </summary>
        static int GetSafeInt(object o)
        {
            try
            {
                if (o == null)
                    return 0;

                return int.Parse(o.ToString());
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private static void ProcessTrace()
        {
            while (trace.Read() == true)
            {

                TraceEvent TR = new TraceEvent();
                TR.EventClass = GetSafeString(trace["EventClass"]);
                TR.TextData = GetSafeString(trace["TextData"]);
                TR.NtUserName = GetSafeString(trace["NTUserName"]);
                TR.DatabaseName = GetSafeString(trace["DatabaseName"]);

                TR.CPU = GetSafeInt(trace["CPU"]);
                TR.Reads = GetSafeInt(trace["Reads"]);
                TR.Writes = GetSafeInt(trace["Writes"]);
                TR.Duration = GetSafeInt(trace["Duration"]);


                StringBuilder sb = new StringBuilder();
                sb.Append(string.Format("{0}|", TR.EventClass));
                // Escaping keeps each event on one line with eight pipe-terminated fields, so
                // "a|b\r\nc" becomes "a<pipe>b<br>c"; the other fields are written unescaped.
                sb.Append(string.Format("{0}|", TR.TextData.Replace("\r\n","<br>").Replace("|","<pipe>")));
                sb.Append(string.Format("{0}|", TR.CPU));
                sb.Append(string.Format("{0}|", TR.Reads));
                sb.Append(string.Format("{0}|", TR.Writes));
                sb.Append(string.Format("{0}|", TR.Duration));
                sb.Append(string.Format("{0}|", TR.NtUserName));
                sb.Append(string.Format("{0}|", TR.DatabaseName));

                // The file is opened and closed for each event, so each line is written out before
                // the next Read.
                TextWriter tw = File.AppendText(@"c:\temp\trace.txt");
                // Write a line of text to the file
                tw.WriteLine(sb.ToString());

                // Close the stream
                tw.Close();
            }
        }

        static void StopTrace()
        {
            trace.Stop();
        }

        /// <summary>
        /// Holds one row's columns between reading and formatting; its string fields are never null
        /// because GetSafeString maps null to an empty string.
        /// </summary>
        class TraceEvent
        {
            public string EventClass { get; set; }
            public string TextData { get; set; }
            public int CPU { get; set; }
            public int Reads { get; set; }
            public int Writes { get; set; }
            public int Duration { get; set; }
            public string NtUserName { get; set; }
            public string DatabaseName { get; set; }
        }
  
        
    }
}

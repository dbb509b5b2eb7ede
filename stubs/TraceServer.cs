// Stand-in for SQL Server's trace reader: it reads a line of tab-separated column names, then an
// event a line, from standard input.
using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Trace
{
    public class TraceServer
    {
        string[] columns;
        string[] values;
        bool stopped;

        public void InitializeAsReader(ConnectionInfoBase connection, string templateFile)
        {
            File.OpenRead(templateFile).Dispose();
            columns = (Console.ReadLine() ?? "").Split('\t');
        }

        public bool Read()
        {
            string line = stopped ? null : Console.ReadLine();
            values = line?.Split('\t');
            return line != null;
        }

        public object this[string column]
        {
            get
            {
                int index = Array.IndexOf(columns, column);
                return index < 0 || index >= values.Length ? null : Regex.Unescape(values[index]);
            }
        }

        public void Stop()
        {
            stopped = true;
        }
    }
}

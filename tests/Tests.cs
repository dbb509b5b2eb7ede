/*
 * Runs the built SPProfiler and ShreddedStorageConsole programs as child processes in fresh temp
 * folders with scripted standard input. It also calls Util directly against the file-backed
 * SharePoint stub and checks the files left under farm.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ShreddedStorage.Framework;
using Xunit;

public class ProgramTests
{
    static Process Start(string program, string folder, string input, params string[] args)
    {
        // On Windows the rooted second path wins, so Path.Combine returns c:\temp\...; elsewhere
        // the backslashed name is one file inside folder. The empty 2012 template must exist
        // because the trace reader opens it.
        File.WriteAllText(Path.Combine(folder, @"c:\temp\SharePoint_SQL2012.tdf"), "");
        Process process = Process.Start(new ProcessStartInfo("dotnet", args.Prepend(Path.Combine(AppContext.BaseDirectory, program + ".dll"))) { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true });
        process.StandardInput.Write(input);
        // Closing input gives the reader end of file after the scripted lines.
        process.StandardInput.Close();
        return process;
    }

    [Fact]
    public void ProfilerAppendsEachEventAsOneLine()
    {
        string folder = Directory.CreateTempSubdirectory().FullName, trace = Path.Combine(folder, @"c:\temp\trace.txt");
        Process process = Start("SPProfiler", folder, "EventClass\tTextData\tCPU\tReads\tNTUserName\n12\tselect 1\\r\\nfrom t|u\tx\t3000000000\tbob\n13\tgo\t5\t6\n", "srv", "WSS_Content", "11");
        // Polls up to 300 × 100 ms for two trace lines, then kills the profiler rather than
        // waiting for it to exit.
        for (int i = 0; i < 300 && (!File.Exists(trace) || File.ReadAllLines(trace).Length < 2); i++)
            Thread.Sleep(100);
        process.Kill();
        // Expects CR LF (unescaped from \\r\\n by the reader) to become <br> and | to become
        // <pipe>. It also expects the non-numeric CPU and the Reads value past int range to come
        // out as 0.
        Assert.Equal(new[] { "12|select 1<br>from t<pipe>u|0|0|0|0|bob||", "13|go|5|6|0|0|||" }, File.ReadAllLines(trace));
    }

    [Fact]
    public void ProfilerLogsEachFailure()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        Assert.True(Start("SPProfiler", folder, "").WaitForExit(30000));
        // The expected messages: no arguments fail on an array index, and argument 10 looks for a
        // SQL2008 template that Start never creates.
        Assert.True(Start("SPProfiler", folder, "", "srv", "WSS_Content", "10").WaitForExit(30000));
        string log = File.ReadAllText(Path.Combine(folder, @"c:\temp\error.log"));
        Assert.Contains("Index was outside the bounds of the array.:", log);
        Assert.Contains(@"c:\temp\SharePoint_SQL2008.tdf'.:", log);
    }

    [Fact]
    public void ConsoleDownloadsTheUploadedFile()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        Assert.Matches(@"\|1\|5000000\|\d+\nPress any key to exit", Start("ShreddedStorageConsole", folder, "").StandardOutput.ReadToEnd());
        Assert.Equal(5000000, new FileInfo(Path.Combine(folder, "farm/teams.contoso.com/shared documents/Text.docx")).Length);
    }
}

public class UtilTests
{
    const string Url = "http://teams.contoso.com/shared documents/Text.docx", Folder = "farm/teams.contoso.com/shared documents/";

    public UtilTests()
    {
        // xUnit builds a new instance per test, so each test gets an empty working directory for
        // the stub's farm folder.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
    }

    static void AssertVersions(int count, int least, int most)
    {
        string[] names = Directory.GetFiles(Folder).Order().ToArray();
        // Text.docx sorts before Text.docx;1, Text.docx;2..., so moving the first name to the end
        // orders versions from oldest to current.
        byte[][] versions = names.Skip(1).Append(names[0]).Select(File.ReadAllBytes).ToArray();
        Directory.Delete("farm", true);
        Assert.Equal(count, versions.Length);
        for (int i = 1; i < count; i++)
            Assert.InRange(versions[i].Zip(versions[i - 1], (a, b) => a != b).Count(changed => changed), least, most);
    }

    [Fact]
    public void VersionTestsLeaveTheirVersions()
    {
        Util.RunChangingVersionTest(Url, 3, 1000);
        // Two random 1000-byte buffers match in about 4 bytes on average, hence at least 900
        // differ.
        AssertVersions(3, 900, 1000);
        Util.RunModifiedVersionTest(Url, 3, 1000);
        AssertVersions(3, 1, 10);
        Util.RunModifiedPropertyVersionTest(Url, 3, 1000);
        // One upload plus three Updates leaves four identical copies.
        AssertVersions(4, 0, 0);
    }

    [Fact]
    public void UploadDirectoryUploadsEveryFileOnce()
    {
        Directory.CreateDirectory("local");
        File.WriteAllText("local/a.txt", "abc");
        File.WriteAllText("local/b.txt", "de");
        Util.UploadDirectory(Url, "local", false);
        Assert.Equal("abcde", File.ReadAllText(Folder + "a.txt") + File.ReadAllText(Folder + "b.txt"));
        // The second run with overwrite false stops at the stub's already-exists error.
        Assert.Contains("already exists", Assert.ThrowsAny<Exception>(() => Util.UploadDirectory(Url, "local", false)).Message);
    }

    [Fact]
    public void UploadTestsLeaveEveryFile()
    {
        Util.RunImageUploadTest("http://teams.contoso.com", false, 3, 2, 10, 10, 20);
        Util.RunDynamicUploadTest("http://teams.contoso.com", false, 2, 3, 10, 10, 20);
        FileInfo[] files = new DirectoryInfo("farm/teams.contoso.com/Shared Documents").GetFiles();
        // 3 threads × 2 uploads for images, and 3 × 2 again for documents, whose arguments come in
        // swapped order. Sizes fall between 10 and 20 inclusive.
        Assert.Equal(6, files.Count(file => file.Extension == ".jpg"));
        Assert.Equal(6, files.Count(file => file.Extension == ".docx"));
        Assert.All(files, file => Assert.InRange(file.Length, 10, 20));
    }
}

// Each test runs the built updater under mono on the Xvfb display, as a user does, against a
// scratch install of stubs/Ideora and a stubs/UpdateServer serving the test's own package folders.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

// A successful run ends every process named Ideora, so no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class UpdaterTests : IDisposable
{
    private static readonly string Repo = FindRepo(AppContext.BaseDirectory);
    private static readonly Dictionary<string, string> Builds = new();
    /// <summary>
    /// Each test instance gets its own scratch root, so the fake HOME, TMPDIR and package folders
    /// never overlap between tests.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "ideora-test-" + Guid.NewGuid().ToString("N"));
    private readonly List<Process> _processes = new();
    /// <summary>
    /// The fake HOME set in RunUpdater puts the install under _root, so this is where the updater
    /// must find and replace Ideora.
    /// </summary>
    private string App => Path.Combine(_root, "home", ".local", "share", "Ideora", "App");
    /// <summary>
    /// The updater's log lands here because RunUpdater points TMPDIR at _root/tmp.
    /// </summary>
    private string LogFile => Path.Combine(_root, "tmp", "IdeoraPatchUpdater.log");

    [Fact]
    public void PatchUpdateClosesIdeoraAndReplacesProgramFilesOnly()
    {
        Install("1.6.11");
        File.Copy("/bin/sleep", Path.Combine(_root, "Ideora"));
        Process running = Start(Path.Combine(_root, "Ideora"), "600");
        Process updater = RunUpdater(Serve("1.6.11"), "/patch.zip");

        Assert.True(updater.WaitForExit(60000));
        Assert.True(running.HasExited);
        AssertUpdated();
        Assert.True(File.Exists(Path.Combine(App, "sub", "插件.txt")));
        // 1.6.11 matches the patch's --patch-from, so the patch is applied and the full package's
        // marker file must be absent.
        Assert.False(File.Exists(Path.Combine(App, "FULL_PACKAGE.txt")));
        foreach (string skipped in new[] { "installer/setup.txt", "PATCH_VERSION.txt", "SHA256SUMS.txt", "sub/安装Ideora.cmd", "sub/卸载Ideora.cmd" })
            Assert.False(File.Exists(Path.Combine(App, skipped)), skipped);
        // The patch carries its own 用户数据/作品.txt containing "patch", so this proves user data
        // survives the update.
        Assert.Equal("用户自己的作品", File.ReadAllText(Path.Combine(App, "用户数据", "作品.txt")));
        string log = File.ReadAllText(LogFile);
        Assert.Contains("开始修复；当前版本=1.6.11", log);
        Assert.Contains("更新文件已复制", log);
    }

    [Fact]
    public void OtherVersionGetsTheFullPackage()
    {
        Install("1.6.5");
        // The patch is offered only from 1.6.11, so 1.6.5 must take the full package instead.
        Assert.True(RunUpdater(Serve("1.6.11"), "/patch.zip").WaitForExit(60000));
        AssertUpdated();
        Assert.True(File.Exists(Path.Combine(App, "FULL_PACKAGE.txt")));
        Assert.False(File.Exists(Path.Combine(App, "sub", "插件.txt")));
    }

    [Fact]
    public void Version167TakesTheLegacyPatchAndItsBuiltInChecksum()
    {
        Install("1.6.7");
        // The install must stay at 1.6.7 with its three files after the checksum failure is
        // logged.
        AssertFails(RunUpdater(Serve("1.6.7"), "/patch.zip"), "修复包校验失败", "1.6.7");
    }

    [Theory]
    [InlineData(null, "没有找到已安装的 Ideora")]
    [InlineData("1.6.11", "服务器没有返回可用的更新地址")]
    [InlineData("1.6.7", "(404) Not Found")]
    public void FailureShowsItsReasonAndLeavesTheInstall(string installed, string reason)
    {
        if (installed != null) Install(installed);
        // Serve(null) offers no update, and the legacy URL points at /missing.zip, so a version
        // that takes the legacy route gets a 404.
        AssertFails(RunUpdater(Serve(null), "/missing.zip"), reason, installed);
    }

    private void Install(string version)
    {
        CopyFolder(Build(version), App);
        Directory.CreateDirectory(Path.Combine(App, "用户数据"));
        File.WriteAllText(Path.Combine(App, "用户数据", "作品.txt"), "用户自己的作品");
    }

    // Offers 1.6.12 as a patch from patchFrom and as a full package; a null patchFrom offers nothing.
    private int Serve(string patchFrom)
    {
        // Binding port 0 lets the OS pick a free port; the listener is stopped right away so the
        // server process can bind that same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string args = "--port " + port + " --version 1.6.12";
        if (patchFrom != null)
        {
            // Each listed file is written with the text "patch", so the asserts can tell which of
            // its files were copied or skipped.
            string patch = Package("patch", "sub/插件.txt", "用户数据/作品.txt", "installer/setup.txt", "PATCH_VERSION.txt", "SHA256SUMS.txt", "sub/安装Ideora.cmd", "sub/卸载Ideora.cmd");
            args += " --patch-from " + patchFrom + " --patch " + patch + " --full " + Package("full", "FULL_PACKAGE.txt");
        }
        Process server = Start(new ProcessStartInfo("dotnet", Path.Combine(Build("server"), "UpdateServer.dll") + " " + args) { RedirectStandardOutput = true });
        // Waiting for the "listening" line keeps the updater from connecting before the server is
        // ready.
        Assert.StartsWith("listening", server.StandardOutput.ReadLine());
        return port;
    }

    private string Package(string name, params string[] files)
    {
        string folder = Path.Combine(_root, name);
        // Every package starts as the 1.6.12 stub build, so either package raises Ideora.exe to
        // 1.6.12.
        CopyFolder(Build("1.6.12"), folder);
        foreach (string file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file)));
            File.WriteAllText(Path.Combine(folder, file), name);
        }
        return folder;
    }

    private Process RunUpdater(int port, string legacyPath)
    {
        var info = new ProcessStartInfo("mono", Path.Combine(Build("updater"), "IdeoraPatchUpdater.exe"));
        info.Environment["HOME"] = Path.Combine(_root, "home");
        info.Environment["TMPDIR"] = Directory.CreateDirectory(Path.Combine(_root, "tmp")).FullName;
        info.Environment["IDEORA_LATEST_URL"] = "http://127.0.0.1:" + port + "/api/client/latest?arch=x64";
        info.Environment["IDEORA_LEGACY_PATCH_URL"] = "http://127.0.0.1:" + port + legacyPath;
        return Start(info);
    }

    private void AssertUpdated()
    {
        Assert.Equal("1.6.12", FileVersionInfo.GetVersionInfo(Path.Combine(App, "Ideora.exe")).FileVersion);
        string started = Path.Combine(App, "started.txt");
        // Polls up to 100 × 100 ms, about 10 seconds, for the restarted Ideora to write
        // started.txt.
        for (int i = 0; i < 100 && !File.Exists(started); i++) Thread.Sleep(100);
        Assert.Equal("Ideora 1.6.12 started\n", File.ReadAllText(started));
    }

    private void AssertFails(Process updater, string reason, string installed)
    {
        // Polls up to 600 × 100 ms, about 60 seconds, for the failure marker to reach the log.
        for (int i = 0; i < 600 && !(File.Exists(LogFile) && File.ReadAllText(LogFile).Contains("修复失败：")); i++) Thread.Sleep(100);
        string text = File.ReadAllText(LogFile);
        Assert.Contains("修复失败：", text);
        // The reason is searched only after the first failure marker, so the same text logged
        // earlier cannot pass the check.
        Assert.Contains(reason, text.Substring(text.IndexOf("修复失败：")));
        Assert.False(updater.HasExited);
        // With nothing installed there is no App folder to inspect.
        if (installed == null) return;
        Assert.Equal(installed, FileVersionInfo.GetVersionInfo(Path.Combine(App, "Ideora.exe")).FileVersion);
        // GetFiles lists top-level files only, so the user data folder is ignored; sorting makes
        // the check independent of enumeration order.
        Assert.Equal(new[] { "Ideora.exe", "Ideora.exe.config", "Ideora.pdb" }, Directory.GetFiles(App).Select(Path.GetFileName).Order());
    }

    private Process Start(string file, string args = "") => Start(new ProcessStartInfo(file, args));

    private Process Start(ProcessStartInfo info)
    {
        Process process = Process.Start(info);
        _processes.Add(process);
        return process;
    }

    // Builds the updater, the server, or stubs/Ideora at a version, once per test run.
    private static string Build(string what)
    {
        // The static cache is shared by all instances, so each build runs at most once per test
        // run.
        lock (Builds)
        {
            if (Builds.TryGetValue(what, out string output)) return output;
            output = Path.Combine(Path.GetTempPath(), "ideora-test-builds", what);
            // Any other key is a version, e.g. "1.6.12" builds stubs/Ideora with FileVersion
            // 1.6.12 into ideora-test-builds/1.6.12.
            string project = what == "updater" ? "src" : what == "server" ? "stubs/UpdateServer" : "stubs/Ideora -p:FileVersion=" + what;
            Process build = Process.Start(new ProcessStartInfo("dotnet", "build " + Path.Combine(Repo, project) + " -nologo -v q -o " + output) { RedirectStandardOutput = true });
            // Output is read to the end before waiting, so a full pipe cannot block the build, and
            // it becomes the failure message.
            string said = build.StandardOutput.ReadToEnd();
            build.WaitForExit();
            Assert.True(build.ExitCode == 0, said);
            return Builds[what] = output;
        }
    }

    private static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        // Only top-level files are copied; subfolders are not.
        foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
    }

    /// <summary>
    /// Walks up from the test binaries until a folder holding "stubs"; the trailing slash is
    /// trimmed because GetDirectoryName("/a/b/") returns "/a/b" rather than "/a".
    /// </summary>
    private static string FindRepo(string folder) => Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRepo(Path.GetDirectoryName(folder.TrimEnd('/')));

    public void Dispose()
    {
        // Kill(true) ends each started process with its children; an InvalidOperationException
        // from Kill is ignored so the loop goes on.
        foreach (Process process in _processes) { try { process.Kill(true); } catch (InvalidOperationException) { } }
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }
}

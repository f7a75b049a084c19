/*
 * Runs a one-shot Windows Forms updater that overwrites the installed Ideora files under the
 * user's local application data with files from a downloaded zip. Once the window is shown,
 * RunUpdate runs on a thread-pool thread. It reads the installed exe's file version, fetches a
 * JSON manifest and picks a download source by that version. It then downloads and SHA-256 checks
 * the archive, extracts it to a per-run temp folder, closes running app processes and copies the
 * files over the install. Every UI change from the worker goes through Ui, and the temp folder is
 * deleted whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Nothing happens until the form is shown, because the whole update is started from the Shown
/// handler in the constructor.
/// </summary>
internal sealed class IdeoraPatchUpdaterForm : Form
{
    /// <summary>
    /// An environment variable overrides each URL; ?? falls back only when the variable is absent,
    /// so a variable that is set but empty yields an empty URL.
    /// </summary>
    private static readonly string LatestUrl = Environment.GetEnvironmentVariable("IDEORA_LATEST_URL") ?? "https://updates.example/api/client/latest?arch=x64";
    private static readonly string LegacyPatchUrl = Environment.GetEnvironmentVariable("IDEORA_LEGACY_PATCH_URL") ?? "https://downloads.example/generated/client/client-windows-1.6.7-to-1.6.12-patch.zip";
    /// <summary>
    /// This hash and size are used only when the installed version is exactly 1.6.7; the size only
    /// scales the download percentage.
    /// </summary>
    private const string LegacyPatchSha256 = "b121cd38336ac473c8ae352a2180fcbc747bddfbb193daa2bd588c7f45e97c5e";
    private const long LegacyPatchSize = 960041;
    private readonly Label _status;
    private readonly Label _detail;
    private readonly Label _percent;
    private readonly ProgressBar _progress;

    public IdeoraPatchUpdaterForm()
    {
        Text = "Ideora 一键更新修复";
        ClientSize = new Size(590, 262);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.White;
        Font = new Font("Microsoft YaHei UI", 9F);
        AutoScaleMode = AutoScaleMode.Dpi;

        Panel header = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Color.FromArgb(31, 38, 45) };
        Controls.Add(header);
        Label mark = new Label
        {
            Text = "ID",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Arial", 13F, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = Color.FromArgb(255, 100, 53),
            Location = new Point(26, 19),
            Size = new Size(54, 54)
        };
        header.Controls.Add(mark);
        Label title = new Label
        {
            Text = "正在修复旧版自动更新",
            AutoSize = true,
            Font = new Font("Microsoft YaHei UI", 17F, FontStyle.Bold),
            ForeColor = Color.White,
            Location = new Point(98, 19)
        };
        header.Controls.Add(title);
        Label subtitle = new Label
        {
            Text = "只更新软件文件，账号、作品和素材都会保留",
            AutoSize = true,
            ForeColor = Color.FromArgb(174, 184, 193),
            Location = new Point(101, 58)
        };
        header.Controls.Add(subtitle);

        _status = new Label
        {
            Text = "正在检查当前版本……",
            AutoSize = false,
            Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold),
            ForeColor = Color.FromArgb(47, 58, 66),
            Location = new Point(30, 118),
            Size = new Size(445, 28)
        };
        Controls.Add(_status);
        _percent = new Label
        {
            Text = "0%",
            TextAlign = ContentAlignment.MiddleRight,
            Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold),
            ForeColor = Color.FromArgb(217, 82, 40),
            Location = new Point(482, 118),
            Size = new Size(78, 28)
        };
        Controls.Add(_percent);
        _progress = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0, Location = new Point(33, 154), Size = new Size(527, 18) };
        Controls.Add(_progress);
        _detail = new Label
        {
            Text = "请保持网络连接，不要关闭此窗口。",
            AutoSize = false,
            ForeColor = Color.FromArgb(122, 132, 140),
            Location = new Point(33, 187),
            Size = new Size(527, 42)
        };
        Controls.Add(_detail);
        // Queued on the thread pool so the blocking download and copy don't freeze the window;
        // Shown fires after the handle exists, so the worker's first BeginInvoke has a target.
        Shown += (_, __) => ThreadPool.QueueUserWorkItem(delegate { RunUpdate(); });
    }

    /// <summary>
    /// Posts without waiting for the action to finish; once the form is disposed, or if BeginInvoke
    /// throws, the update is silently dropped.
    /// </summary>
    private void Ui(Action action)
    {
        if (IsDisposed) return;
        try { BeginInvoke(action); } catch { }
    }

    private void SetProgress(int value, string status, string detail)
    {
        Ui(delegate
        {
            // ProgressBar.Value throws outside Minimum..Maximum, so the value is clamped first;
            // for example, 120 shows as 100%.
            int bounded = Math.Max(0, Math.Min(100, value));
            _progress.Value = bounded;
            _percent.Text = bounded + "%";
            _status.Text = status;
            // A null detail keeps the previous detail text.
            if (detail != null) _detail.Text = detail;
        });
    }

    private void RunUpdate()
    {
        // A fresh GUID in "N" format gives each run its own folder, so leftovers from earlier runs
        // never collide.
        string temp = Path.Combine(Path.GetTempPath(), "IdeoraPatch-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Set process-wide before any request, so both the manifest fetch and the WebClient
            // download use TLS 1.2 only.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Directory.CreateDirectory(temp);
            string installRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ideora", "App");
            string installedExe = Path.Combine(installRoot, "Ideora.exe");
            if (!File.Exists(installedExe)) throw new InvalidOperationException("这台电脑没有找到已安装的 Ideora。");
            // Compared verbatim below, so it must be exactly "1.6.7" for the legacy route; a
            // missing version resource makes FileVersion null, and Trim then fails into the catch
            // block.
            string currentVersion = FileVersionInfo.GetVersionInfo(installedExe).FileVersion.Trim();
            Log("开始修复；当前版本=" + currentVersion + "；目录=" + installRoot);

            SetProgress(2, "正在连接更新服务器……", "当前版本：" + currentVersion);
            string latest = DownloadText(LatestUrl);
            string targetVersion = ExtractJsonString(latest, "version");
            string patchFrom = ExtractJsonString(latest, "patchFromVersion");
            string patchUrl;
            string patchSha;
            long patchSize;
            // Three routes: exactly 1.6.7 uses the built-in legacy URL and hash whatever the
            // manifest says. A version equal to patchFromVersion (ignoring case) uses the
            // incremental patch fields. Anything else uses the full package's url, or publicUrl,
            // with sha256 and size.
            if (string.Equals(currentVersion, "1.6.7", StringComparison.Ordinal))
            {
                patchUrl = LegacyPatchUrl;
                patchSha = LegacyPatchSha256;
                patchSize = LegacyPatchSize;
            }
            else if (string.Equals(currentVersion, patchFrom, StringComparison.OrdinalIgnoreCase))
            {
                patchUrl = ExtractJsonString(latest, "patchUrl");
                patchSha = ExtractJsonString(latest, "patchSha256");
                patchSize = ExtractJsonLong(latest, "patchSize");
            }
            else
            {
                patchUrl = ExtractJsonString(latest, "url");
                if (string.IsNullOrWhiteSpace(patchUrl)) patchUrl = ExtractJsonString(latest, "publicUrl");
                patchSha = ExtractJsonString(latest, "sha256");
                patchSize = ExtractJsonLong(latest, "size");
            }
            // ExtractJsonString returns "" for a missing key, so these checks catch both absent
            // and blank fields; a zero size is allowed and only changes the progress display.
            if (string.IsNullOrWhiteSpace(patchUrl)) throw new InvalidOperationException("服务器没有返回可用的更新地址。");
            if (string.IsNullOrWhiteSpace(patchSha)) throw new InvalidOperationException("服务器没有返回修复包校验值。");

            string zip = Path.Combine(temp, "update.zip");
            SetProgress(5, "正在下载修复包……", "目标版本：" + targetVersion + "；无需重新下载整个软件");
            DownloadFile(patchUrl, zip, patchSize);

            SetProgress(58, "正在校验修复包……", "请稍候");
            string actualSha = HashFile(zip);
            // HashFile yields lowercase hex, so the comparison ignores case and trims the expected
            // value.
            if (!string.Equals(actualSha, patchSha.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("修复包校验失败，请重新运行。");

            string extracted = Path.Combine(temp, "files");
            Directory.CreateDirectory(extracted);
            SetProgress(64, "正在准备新版文件……", "请稍候");
            // Extracts into a freshly created folder, because ExtractToDirectory throws when a
            // target file already exists.
            ZipFile.ExtractToDirectory(zip, extracted);

            SetProgress(72, "正在关闭旧版 Ideora……", "账号和作品不会删除");
            // Processes are closed only after the download and hash check pass, so an earlier
            // failure leaves the running app untouched.
            CloseInstalledProcesses();
            SetProgress(78, "正在更新软件文件……", "请保持窗口打开");
            CopyFilesWithProgress(extracted, installRoot);
            SetProgress(98, "更新完成，正在打开 Ideora……", "以后点进入即可正常自动更新");
            Log("更新文件已复制，准备启动新版");
            // Starts through the shell with the install folder as working directory; the
            // one-second pause lets the new process start before this window closes.
            Process.Start(new ProcessStartInfo(installedExe) { WorkingDirectory = installRoot, UseShellExecute = true });
            Thread.Sleep(1000);
            // Closing the form ends Application.Run, which lets Main return and the updater exit.
            Ui(Close);
        }
        catch (Exception exception)
        {
            // The full exception goes to the log but the user sees only the base message; files
            // copied before the failure stay in place.
            Log("修复失败：" + exception);
            Ui(delegate
            {
                SetProgress(0, "更新没有完成", exception.GetBaseException().Message);
                MessageBox.Show(this, "更新没有完成。\r\n\r\n" + exception.GetBaseException().Message + "\r\n\r\n请检查网络后重新运行。", "Ideora 一键更新修复", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            });
        }
        finally
        {
            // Failures such as locked files are ignored, so cleanup never replaces the real
            // outcome.
            try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
        }
    }

    private void CopyFilesWithProgress(string sourceRoot, string installRoot)
    {
        string[] files = Directory.GetFiles(sourceRoot, "*", SearchOption.AllDirectories);
        int copied = 0;
        for (int i = 0; i < files.Length; i++)
        {
            string source = files[i];
            // Strips the source root prefix; for example, root C:\T\files and file
            // C:\T\files\bin\a.dll give bin\a.dll.
            string relative = source.Substring(sourceRoot.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (ShouldSkip(relative)) continue;
            string target = Path.Combine(installRoot, relative);
            // The trailing separator stops a sibling such as App2 from passing the prefix test,
            // and GetFullPath resolves "..", so a path that escapes the install root is rejected.
            string rootWithSeparator = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(target).StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("修复包包含非法文件路径。");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Spreads 78..97 across all files, skipped ones included; for example, with 10 files
            // the 5th shows 78+(int)(19*5/10)=87. The count shown is the number of files copied
            // before this one.
            SetProgress(78 + (int)(19.0 * (i + 1) / Math.Max(1, files.Length)), "正在更新：" + relative, "已完成 " + copied + " 个文件");
            CopyWithRetry(source, target);
            copied++;
        }
    }

    /// <summary>
    /// Uses the platform separator, so only top-level 用户数据 and installer folders match, plus the
    /// listed packaging files at any depth; matching files are never copied into the install.
    /// </summary>
    private static bool ShouldSkip(string relative)
    {
        if (relative.StartsWith("用户数据" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
        if (relative.StartsWith("installer" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
        string fileName = Path.GetFileName(relative);
        return string.Equals(fileName, "PATCH_VERSION.txt", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, "SHA256SUMS.txt", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, "安装Ideora.cmd", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, "卸载Ideora.cmd", StringComparison.OrdinalIgnoreCase);
    }

    private static void CopyWithRetry(string source, string target)
    {
        Exception last = null;
        // Up to 40 tries 250 ms apart, about ten seconds, for files still held by exiting
        // processes; the last error becomes the inner exception.
        for (int attempt = 0; attempt < 40; attempt++)
        {
            try
            {
                // The new content is fully written next to the target before the old file is
                // deleted, and the move is then a rename in the same folder. Overwrite lets a
                // staging file left by a failed try be replaced.
                string staging = target + ".修复中";
                File.Copy(source, staging, true);
                if (File.Exists(target)) File.Delete(target);
                File.Move(staging, target);
                return;
            }
            catch (Exception exception) { last = exception; Thread.Sleep(250); }
        }
        throw new IOException("文件被占用，无法替换：" + target, last);
    }

    /// <summary>
    /// Asks each window to close, polls every 250 ms for up to 8 seconds, then kills survivors and
    /// waits up to 5 seconds each before disposing.
    /// </summary>
    private static void CloseInstalledProcesses()
    {
        // Names have no .exe extension, as GetProcessesByName expects.
        string[] names = new[] { "Ideora", "valmevex", "Ideora更新器", "Ideora在线更新" };
        var processes = GetProcesses(names);
        foreach (var process in processes) { try { process.CloseMainWindow(); } catch { } }
        DateTime deadline = DateTime.UtcNow.AddSeconds(8);
        while (DateTime.UtcNow < deadline)
        {
            if (!AnyRunning(processes)) break;
            Thread.Sleep(250);
        }
        foreach (var process in processes) { try { if (!process.HasExited) process.Kill(); } catch { } }
        foreach (var process in processes) { try { process.WaitForExit(5000); } catch { } finally { try { process.Dispose(); } catch { } } }
    }

    private static Process[] GetProcesses(string[] names)
    {
        var list = new List<Process>();
        var seen = new HashSet<int>();
        int currentId = Process.GetCurrentProcess().Id;
        foreach (var name in names)
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                // Skips this updater's own process in case its name is on the list; the HashSet
                // drops a process found under more than one name.
                if (process.Id == currentId || !seen.Add(process.Id)) continue;
                list.Add(process);
            }
        }
        return list.ToArray();
    }

    private static bool AnyRunning(Process[] processes)
    {
        // A process whose state can't be read counts as not running, so the wait doesn't spin
        // until the deadline.
        foreach (var process in processes) { try { if (!process.HasExited) return true; } catch { } }
        return false;
    }

    /// <summary>
    /// Starts an asynchronous download but blocks the calling worker thread on the event until
    /// DownloadFileCompleted fires.
    /// </summary>
    private void DownloadFile(string url, string target, long expectedSize)
    {
        using (ManualResetEvent completed = new ManualResetEvent(false))
        using (WebClient client = new WebClient())
        {
            Exception failure = null;
            client.Headers[HttpRequestHeader.UserAgent] = "Ideora Patch Updater";
            client.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs args)
            {
                // Maps received bytes onto 5..56; for example, with 960041 expected and half
                // received, 5+25.5 gives 30. An unknown size shows a fixed 20.
                int progress = expectedSize > 0 ? (int)Math.Min(56.0, 5.0 + 51.0 * args.BytesReceived / expectedSize) : 20;
                // TotalBytesToReceive is -1 when the server sends no length, so the larger of the
                // two values is shown.
                long total = Math.Max(expectedSize, args.TotalBytesToReceive);
                SetProgress(progress, "正在下载修复包……", string.Format("已下载 {0:0.0} MB / {1:0.0} MB", args.BytesReceived / 1024.0 / 1024.0, total / 1024.0 / 1024.0));
            };
            client.DownloadFileCompleted += delegate(object sender, AsyncCompletedEventArgs args) { failure = args.Error; completed.Set(); };
            client.DownloadFileAsync(new Uri(url), target);
            completed.WaitOne();
            // Rethrows the completion error on this thread so RunUpdate's catch reports it.
            if (failure != null) throw failure;
        }
    }

    private static string DownloadText(string url)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.UserAgent = "Ideora Patch Updater";
        request.Accept = "application/json";
        request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        // A 60-second timeout; a non-success status makes GetResponse throw a WebException, which
        // RunUpdate catches.
        request.Timeout = 60000;
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using (Stream stream = response.GetResponseStream())
        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            return reader.ReadToEnd().Trim().TrimStart('\uFEFF');
    }

    /// <summary>
    /// Returns lowercase hex without dashes, the form compared in RunUpdate.
    /// </summary>
    private static string HashFile(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = File.OpenRead(path))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
    }

    private static string ExtractJsonString(string json, string key)
    {
        // A regex lookup, not a parser: it takes the first occurrence of the key anywhere, even
        // nested, ignoring case. The value stops at the first quote, so an escaped quote truncates
        // it, and only \/ is unescaped.
        Match match = Regex.Match(json ?? "", "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.Replace("\\/", "/").Trim() : "";
    }

    private static long ExtractJsonLong(string json, string key)
    {
        // Matches only unquoted digits; a missing key, a negative number, a quoted number or an
        // overflowing value yields 0.
        Match match = Regex.Match(json ?? "", "\"" + Regex.Escape(key) + "\"\\s*:\\s*(\\d+)", RegexOptions.IgnoreCase);
        long value;
        return match.Success && long.TryParse(match.Groups[1].Value, out value) ? value : 0;
    }

    private void Log(string message)
    {
        // Appends local-time lines in UTF-8 without a BOM; any write failure is ignored so logging
        // never stops the update.
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "IdeoraPatchUpdater.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + "\r\n", new UTF8Encoding(false)); } catch { }
    }
}

internal static class IdeoraPatchUpdater
{
    /// <summary>
    /// Windows Forms and message boxes require a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        try
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new IdeoraPatchUpdaterForm());
        }
        catch (Exception exception)
        {
            // Reports failures raised while starting the UI, such as constructing the form; the
            // worker's errors are handled inside RunUpdate.
            MessageBox.Show("更新修复程序无法启动。\r\n\r\n" + exception.GetBaseException().Message, "Ideora 一键更新修复", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}

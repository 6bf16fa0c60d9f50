/*
 * Runs as a command-line tool with two modes: it answers read-only queries about Photoshop hosts,
 * or it applies one install request file to a Photoshop plugin folder as a recoverable
 * transaction. Main sends the work to ReadOnly or Install. Install checks the host executable and
 * an archive named in the request against a fixed size and SHA-256. It compares fingerprints of
 * the host's plugin-storage files with values in the request, extracts into a staging folder and
 * moves that folder into place. A receipt.json saved at each phase lets a later run call Restore
 * to roll back an interrupted swap. Hold keeps directory handles in held until Main exits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

internal class WindowsInstaller {
    /// <summary>
    /// The raised 4 MiB limit applies to request files, receipts and results, which all go through
    /// this serializer.
    /// </summary>
    static JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
    const string PluginID = "com.eldania.ai.workflow.ps";
    const string Version = "0.30.415";
    const string Bootstrap = "1.0.28";
    const string ZipRoot = "EldaniaAI/";
    /// <summary>
    /// Install accepts the archive only when SHA of its bytes equals this lowercase hex digest.
    /// </summary>
    const string ArchiveSHA = "1c214c4d47b9ab6a59003609e64d7dac4be37f94d4a47008e71a93985a9b590f";
    /// <summary>
    /// This folder sits beside the shared plugins folder and holds one transaction subfolder per
    /// request id, plus the lock file.
    /// </summary>
    const string SharedControl = ".eldania-assistant-shared";
    /// <summary>
    /// Handles opened by Hold stay open until the finally block in Main disposes them, so held
    /// directories keep their identity for the whole run.
    /// </summary>
    static List<SafeFileHandle> held = new List<SafeFileHandle>();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFile(string name, uint access, uint sharing, IntPtr security, uint creation, uint flags, IntPtr template);
    /// <summary>
    /// Each validation failure becomes an Exception whose message Main writes to the result file
    /// and stderr.
    /// </summary>
    static void Require(bool value, string message) { if (!value) throw new Exception(message); }
    /// <summary>
    /// A missing key yields "" rather than null, so callers compare against "" for absence.
    /// </summary>
    static string Text(Dictionary<string, object> o, string key) { object v; return o.TryGetValue(key, out v) ? Convert.ToString(v) : ""; }
    /// <summary>
    /// Produces 64 lowercase hex characters with no dashes, the form that PendingShared checks with
    /// a regex.
    /// </summary>
    static string SHA(byte[] bytes) { using (SHA256 s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Returns true only for a strictly greater version: "1.0.30" against "1.0.28" is true, and
    /// equal versions are false. An unparsable side throws instead of comparing.
    /// </summary>
    static bool Newer(string a, string b) { System.Version x, y = null; Require(System.Version.TryParse(a, out x) && System.Version.TryParse(b, out y), "版本格式无效"); return x > y; }
    /// <summary>
    /// Checks every path component from the drive root down and keeps a handle open on each one.
    /// </summary>
    static void Hold(string directory) {
        string path = Path.GetFullPath(directory);
        // Rejects UNC paths, so only paths on a local drive pass.
        Require(!path.StartsWith(@"\\") && Path.IsPathRooted(path), "只支持本机磁盘路径");
        string current = Path.GetPathRoot(path);
        foreach (string part in path.Substring(current.Length).Split(Path.DirectorySeparatorChar)) {
            if (part.Length == 0) continue;
            current = Path.Combine(current, part);
            Require((File.GetAttributes(current) & FileAttributes.ReparsePoint) == 0, "路径含链接或联接点");
            // Opens the path with read-attributes access, shares read and write but not delete,
            // and uses OPEN_EXISTING with backup semantics plus open-reparse-point. While the
            // handle is held, other processes cannot rename or delete the component.
            SafeFileHandle handle = CreateFile(current, 0x80, 0x3, IntPtr.Zero, 0x3, 0x02200000, IntPtr.Zero);
            Require(!handle.IsInvalid, "无法锁定目录身份");
            held.Add(handle);
        }
    }
    /// <summary>
    /// Rejects links and reads the whole file, with a 16 MiB default cap.
    /// </summary>
    static byte[] Read(string file, int maximum = 16 * 1024 * 1024) {
        Require((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0, "文件不能是链接");
        using (FileStream s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            // The size is checked on the opened stream, so the bound applies to the file that is
            // actually read.
            Require(s.Length <= maximum, "文件过大");
            using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }
    }
    static Dictionary<string, object> Object(string file) { return json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Read(file))); }
    /// <summary>
    /// Returns null when root does not exist and a fingerprint of every file beneath it when it
    /// does. An existing empty folder still gives a non-null value, which keeps it distinct from an
    /// absent one.
    /// </summary>
    static string Tree(string root) {
        if (!Directory.Exists(root)) { Require(!File.Exists(root), "目标不是目录"); return null; }
        List<string> list = new List<string>();
        long total = 0;
        Action<string, string> walk = null;
        walk = delegate(string dir, string prefix) {
            Require((File.GetAttributes(dir) & FileAttributes.ReparsePoint) == 0, "插件含目录链接");
            // Entries are sorted case-insensitively, so the fingerprint does not depend on the
            // order Windows lists them.
            foreach (string entry in Directory.GetFileSystemEntries(dir).OrderBy(s => s, StringComparer.OrdinalIgnoreCase)) {
                string relative = prefix + Path.GetFileName(entry);
                FileAttributes a = File.GetAttributes(entry);
                Require((a & FileAttributes.ReparsePoint) == 0, "插件含链接");
                // Folders count only through their files, so an empty subfolder does not change
                // the result. Each file may be up to 8 MiB. The running total must stay under 64
                // MiB, and because the count is checked before each add, the 1025th file fails.
                if ((a & FileAttributes.Directory) != 0) walk(entry, relative + "/");
                else { byte[] b = Read(entry, 8 * 1024 * 1024); total += b.Length; Require(total < 64L * 1024 * 1024 && list.Count < 1024, "插件超出维护范围"); list.Add(relative + ":" + b.Length + ":" + SHA(b)); }
            }
        };
        walk(root, "");
        // Each line looks like "seed/a.js:120:<sha>". The lines are sorted again by full relative
        // path, joined with newlines and hashed.
        return SHA(Encoding.UTF8.GetBytes(string.Join("\n", list.OrderBy(s => s, StringComparer.OrdinalIgnoreCase))));
    }
    /// <summary>
    /// Any running process named Photoshop aborts the step. Install calls this before each move and
    /// after it.
    /// </summary>
    static void Stopped() { Require(Process.GetProcessesByName("Photoshop").Length == 0, "请先保存文档并退出 Photoshop"); }
    /// <summary>
    /// Writes to a unique temp file, flushes it to disk, then replaces or moves it over file.
    /// Readers therefore see either the old receipt or the new one.
    /// </summary>
    static void Save(string file, Dictionary<string, object> value) {
        string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
            byte[] b = Encoding.UTF8.GetBytes(json.Serialize(value));
            stream.Write(b, 0, b.Length); stream.Flush(true);
        }
        if (File.Exists(file)) File.Replace(temporary, file, null); else File.Move(temporary, file);
    }
    /// <summary>
    /// Fingerprints three state files in the host's UXP storage folder for PluginID. Host paths
    /// containing "Beta" select PHSPBETA. Only the major version is used, so "25.1.0" gives "25". A
    /// missing file is recorded as "absent", so a file appearing or vanishing changes the result.
    /// </summary>
    static string RuntimeGuard(string host, string hostVersion) {
        string app = host.IndexOf("Beta", StringComparison.OrdinalIgnoreCase) >= 0 ? "PHSPBETA" : "PHSP";
        string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Adobe", "UXP", "PluginsStorage", app, hostVersion.Split('.')[0], "External", PluginID, "PluginData");
        List<string> metadata = new List<string>();
        foreach (string name in new[] { "runtime-state.json", "runtime-security-state.json", "runtime-update-transaction.json" }) {
            string file = Path.Combine(data, name);
            metadata.Add(name + ":" + (File.Exists(file) ? SHA(Read(file)) : "absent"));
        }
        return SHA(Encoding.UTF8.GetBytes(string.Join("\n", metadata)));
    }
    /// <summary>
    /// Returns the External folder under the common program files UXP plugin path, which all hosts
    /// load from.
    /// </summary>
    static string SharedPlugins() {
        string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
        Require(!string.IsNullOrEmpty(common), "无法核对 Adobe 共享插件目录");
        return Path.Combine(common, "Adobe", "UXP", "Plugins", "External");
    }
    /// <summary>
    /// Builds the same three lines as RuntimeGuard from the request's expectedMetadata. The values
    /// match only when the request gives each file's hash, or "absent", exactly as RuntimeGuard
    /// would.
    /// </summary>
    static string ExpectedRuntimeGuard(Dictionary<string, object> request) {
        object raw;
        Require(request.TryGetValue("expectedMetadata", out raw) && raw is Dictionary<string, object>, "缺少运行记录核对信息");
        Dictionary<string, object> expected = (Dictionary<string, object>)raw;
        return SHA(Encoding.UTF8.GetBytes(string.Join("\n", new[] { "runtime-state.json", "runtime-security-state.json", "runtime-update-transaction.json" }.Select(n => n + ":" + Text(expected, n)))));
    }
    /// <summary>
    /// Accepts only Photoshop.exe in a folder whose name starts with "Adobe Photoshop" under either
    /// Program Files\Adobe, then holds that folder.
    /// </summary>
    static FileVersionInfo VerifiedHost(string host) {
        Require(Path.GetFileName(host).Equals("Photoshop.exe", StringComparison.OrdinalIgnoreCase), "Photoshop 文件名无效");
        string root = Path.GetDirectoryName(host);
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // The trailing separator stops a sibling such as a folder named AdobeX from passing the
        // prefix check.
        Require(new[] { programFiles, programFilesX86 }.Where(p => p.Length > 0).Any(p => root.StartsWith(Path.Combine(p, "Adobe") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) &&
            Path.GetFileName(root).StartsWith("Adobe Photoshop", StringComparison.OrdinalIgnoreCase), "仅支持标准 Adobe Photoshop 安装目录");
        // The folder is held before the executable's attributes and version resource are read, so
        // the checked folder cannot be swapped in between.
        Hold(root);
        Require((File.GetAttributes(host) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0, "Photoshop 程序位置需要核对");
        FileVersionInfo information = FileVersionInfo.GetVersionInfo(host);
        System.Version parsed;
        // Either label must start with "Adobe Photoshop" followed by whitespace or the end, and
        // the product version's major part must be at least 25.
        Require(new[] { information.ProductName, information.FileDescription }.Any(label => Regex.IsMatch(label ?? "", @"^Adobe Photoshop(?:\s|$)", RegexOptions.IgnoreCase)) &&
            System.Version.TryParse(information.ProductVersion, out parsed) && parsed.Major >= 25, "Photoshop 身份或版本无效");
        return information;
    }
    /// <summary>
    /// Scans the immediate subfolders of plugins. Any subfolder whose manifest id equals PluginID
    /// must be target itself. A missing plugins folder passes.
    /// </summary>
    static void RequireOnlyPluginCopy(string plugins, string target) {
        if (!Directory.Exists(plugins)) return;
        foreach (string directory in Directory.GetDirectories(plugins)) {
            Require((File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0, "插件目录包含联接点");
            string manifest = Path.Combine(directory, "manifest.json");
            if (File.Exists(manifest) && Text(Object(manifest), "id") == PluginID) Require(directory.Equals(target, StringComparison.OrdinalIgnoreCase), "发现另一份可加载的羽境插件");
        }
    }
    /// <summary>
    /// Finds the one unfinished shared transaction, if any. Only subfolders named as a GUID that
    /// contain a receipt count, and finished ones are skipped. A second unfinished receipt throws
    /// because found must still be null.
    /// </summary>
    static Dictionary<string, object> PendingShared() {
        string control = Path.Combine(Path.GetDirectoryName(SharedPlugins()), SharedControl);
        if (!Directory.Exists(control)) return null;
        Hold(control);
        Dictionary<string, object> found = null;
        foreach (string directory in Directory.GetDirectories(control)) {
            Guid id; if (!Guid.TryParse(Path.GetFileName(directory), out id)) continue;
            string receipt = Path.Combine(directory, "receipt.json");
            if (!File.Exists(receipt)) continue;
            Hold(directory);
            Dictionary<string, object> value = Object(receipt);
            if (new[] { "installed", "restored" }.Contains(Text(value, "phase"))) continue;
            // An empty prior fails the 64-hex check, so a pending shared receipt always records an
            // existing earlier copy. This matches the rule in Install that shared installs need
            // one.
            Require(found == null && Text(value, "targetName") == "com.eldania.ai.workflow.ps_1.0.28" &&
                new[] { "prepared", "old_moved", "activated", "needs_attention" }.Contains(Text(value, "phase")) &&
                Text(value, "id") == Path.GetFileName(directory) && Regex.IsMatch(Text(value, "prior"), @"^[a-f0-9]{64}$") &&
                Regex.IsMatch(Text(value, "next"), @"^[a-f0-9]{64}$"), "上次共享安装记录需要核对");
            found = value;
        }
        return found;
    }
    /// <summary>
    /// Handles three query types: executable version info, a process count by name, and a registry
    /// scan.
    /// </summary>
    static object ReadOnly(Dictionary<string, object> q) {
        string operation = Text(q, "operation");
        if (operation == "executable") {
            string file = Text(q, "file");
            Require(Path.IsPathRooted(file) && Path.GetExtension(file).Equals(".exe", StringComparison.OrdinalIgnoreCase), "请选择应用程序");
            // The folder is held before the file's attributes and version are read.
            Hold(Path.GetDirectoryName(file));
            Require((File.GetAttributes(file) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0, "应用文件身份无效");
            FileVersionInfo information = FileVersionInfo.GetVersionInfo(file);
            return new { product = information.ProductName, description = information.FileDescription, version = information.ProductVersion };
        }
        if (operation == "processes") {
            string name = Text(q, "name");
            // Rejects empty or long names and any name containing path separators, a colon or NUL.
            Require(name.Length > 0 && name.Length < 240 && name.IndexOfAny(new[] { '\\', '/', ':', '\0' }) < 0, "进程名称无效");
            Process[] processes = Process.GetProcessesByName(name);
            int count = processes.Length;
            // Only the count is returned, so each Process object is released at once.
            foreach (Process process in processes) process.Dispose();
            return new { count = count };
        }
        // Any other operation value throws here.
        Require(operation == "registry", "只读查询类型无效");
        List<object> products = new List<object>(), hosts = new List<object>();
        List<string> failures = new List<string>();
        // Each hive and path pair has its own try, so one unreadable key adds a failure message
        // and the scan goes on. The same message can appear more than once.
        foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        foreach (string path in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
            try { using (RegistryKey root = hive.OpenSubKey(path, false)) { if (root == null) continue; foreach (string name in root.GetSubKeyNames()) using (RegistryKey item = root.OpenSubKey(name, false)) { if (item == null) continue; string product = Convert.ToString(item.GetValue("DisplayName"));
                // Convert.ToString turns a missing DisplayName into "", which fails the regex, so
                // only matching product entries are kept.
                if (!Regex.IsMatch(product, @"羽境.*创作台|羽境拼图|^Adobe Photoshop(?: |$)", RegexOptions.IgnoreCase)) continue;
                products.Add(new { displayName = product, version = Convert.ToString(item.GetValue("DisplayVersion")), installation = Convert.ToString(item.GetValue("InstallLocation")), icon = Convert.ToString(item.GetValue("DisplayIcon")) }); } } }
            catch { failures.Add("安装登记无法读取"); }
        foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        foreach (string path in new[] { @"SOFTWARE\Adobe\Photoshop", @"SOFTWARE\WOW6432Node\Adobe\Photoshop" })
            try { using (RegistryKey root = hive.OpenSubKey(path, false)) { if (root == null) continue; foreach (string name in root.GetSubKeyNames()) using (RegistryKey item = root.OpenSubKey(name, false)) { if (item == null) continue;
                // Adds one record per subkey under the Photoshop key, with the subkey name as
                // registryVersion and missing values as "".
                hosts.Add(new { themePath = Convert.ToString(item.GetValue("ApplicationPath")), x64Path = Convert.ToString(item.GetValue("ApplicationPath64")),
                    installPath = Convert.ToString(item.GetValue("InstallPath")), path = Convert.ToString(item.GetValue("Path")), registryVersion = name }); } } }
            catch { failures.Add("Photoshop 登记无法读取"); }
        foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            try { using (RegistryKey item = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Photoshop.exe", false)) { if (item != null) hosts.Add(new { appPath = Convert.ToString(item.GetValue("")) }); } }
            catch { failures.Add("Photoshop 登记无法读取"); }
        bool hasShared = false, sharedUnavailable = false;
        // Errors while reading shared state set a flag instead of adding to failures.
        try { hasShared = PendingShared() != null; } catch { sharedUnavailable = true; }
        return new { products = products, hosts = hosts, failures = failures, hasSharedInstall = hasShared, sharedUnavailable = sharedUnavailable };
    }
    /// <summary>
    /// Rolls target back to the fingerprint in prior, using the "previous" backup, then marks the
    /// receipt restored.
    /// </summary>
    static void Restore(string transaction, string target, Dictionary<string, object> r) {
        Stopped();
        string prior = Text(r, "prior"), next = Text(r, "next");
        string current = Tree(target), previous = Path.Combine(transaction, "previous");
        // Receipts store "" for no earlier copy. It becomes null here so it compares equal to what
        // Tree returns for an absent folder.
        if (prior == "") prior = null;
        // Covers a crash before the old copy moved, or after it moved back. Target already matches
        // prior and no backup is left, so only the phase changes.
        if (current == prior && Tree(previous) == null) { r["phase"] = "restored"; Save(Path.Combine(transaction, "receipt.json"), r); return; }
        // The backup must still match prior. When there was no earlier copy, the backup folder
        // must be absent.
        Require(Tree(previous) == prior, "原版备份已变化，停止恢复");
        // A target that matches the new copy is moved aside to "rejected". Any other content stops
        // recovery unless target is absent.
        if (current == next) Directory.Move(target, Path.Combine(transaction, "rejected"));
        else Require(current == null, "现有插件已变化，备份保留");
        if (prior != null) Directory.Move(previous, target);
        Require(Tree(target) == prior, "恢复校验失败");
        r["phase"] = "restored"; Save(Path.Combine(transaction, "receipt.json"), r);
    }
    /// <summary>
    /// Handles probe, inspect and install operations for one request, in shared or per-host scope.
    /// </summary>
    static object Install(Dictionary<string, object> q, string requestFile) {
        if (Text(q, "operation") == "probe") {
            // A probe only confirms that the process runs as an administrator, and throws
            // otherwise.
            bool authorized = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            Require(authorized, "需要系统管理员授权");
            return new { state = "authorized", authorized = authorized, needsRestart = false };
        }
        string host = Path.GetFullPath(Text(q, "host")), targetName = Text(q, "targetName"), archive = Path.GetFullPath(Text(q, "archive")), id = Text(q, "id");
        // targetName must be a single path component and id a GUID. The id later names the
        // transaction folder.
        Guid guid; Require(Guid.TryParse(id, out guid) && targetName.Length > 0 && targetName == Path.GetFileName(targetName) && targetName != "." && targetName != "..", "维护标识无效");
        FileVersionInfo identity = VerifiedHost(host);
        bool shared = Text(q, "scope") == "shared";
        if (shared) {
            // Shared scope accepts only this folder name, in any case, and uses its canonical
            // casing afterwards.
            Require(targetName.Equals("com.eldania.ai.workflow.ps_1.0.28", StringComparison.OrdinalIgnoreCase), "共享插件位置与正式安装包不匹配");
            targetName = "com.eldania.ai.workflow.ps_1.0.28";
        } else Require(Text(q, "scope") == "", "安装范围无效");
        string directory = Path.GetDirectoryName(host);
        string plugins = shared ? SharedPlugins() : Path.Combine(directory, "Plug-ins");
        string target = Path.Combine(plugins, targetName);
        string control = shared ? Path.Combine(Path.GetDirectoryName(plugins), SharedControl)
            : Path.Combine(directory, ".eldania-assistant-transactions-win");
        // Hold throws when the plugins folder or the archive folder is missing, because it reads
        // each component's attributes.
        Hold(plugins); Hold(Path.GetDirectoryName(archive));
        byte[] bytes = Read(archive);
        // Both the exact byte length and the digest must match before anything on disk changes.
        Require(bytes.Length == 1497837 && SHA(bytes) == ArchiveSHA, "完整安装包校验失败");
        Stopped();
        // Reports the current fingerprint, or "" when absent, in the same form that expectedTree
        // is later compared against.
        if (Text(q, "operation") == "inspect") return new { state = "inspected", actual = Tree(Path.Combine(plugins, targetName)) ?? "" };
        // The default guard covers this one host. Shared scope replaces it with a combined guard
        // over all listed hosts.
        Func<string> readGuard = () => RuntimeGuard(host, identity.ProductVersion);
        List<string> sharedHosts = new List<string>();
        string expectedGuard;
        if (shared) {
            // Each listed host is verified and must be distinct, and the list stops being accepted
            // past 64 entries.
            object raw; Require(q.TryGetValue("sharedHosts", out raw) && raw is IList, "缺少共享安装涉及的 Photoshop");
            List<Tuple<string, string, string>> contexts = new List<Tuple<string, string, string>>();
            foreach (object entry in (IList)raw) {
                Dictionary<string, object> item = entry as Dictionary<string, object>;
                Require(item != null, "共享宿主记录无效");
                string candidate = Path.GetFullPath(Text(item, "host"));
                Require(!sharedHosts.Contains(candidate, StringComparer.OrdinalIgnoreCase) && sharedHosts.Count < 64, "共享宿主重复或超出范围");
                FileVersionInfo candidateIdentity = VerifiedHost(candidate);
                sharedHosts.Add(candidate);
                contexts.Add(Tuple.Create(candidate, candidateIdentity.ProductVersion, ExpectedRuntimeGuard(item)));
            }
            Require(sharedHosts.Contains(host, StringComparer.OrdinalIgnoreCase), "当前宿主不在共享安装范围内");
            contexts = contexts.OrderBy(item => item.Item1, StringComparer.OrdinalIgnoreCase).ToList();
            // Sorting by path and lowercasing makes the expected and live strings line up host by
            // host.
            expectedGuard = SHA(Encoding.UTF8.GetBytes(string.Join("\n", contexts.Select(item => item.Item1.ToLowerInvariant() + ":" + item.Item3))));
            readGuard = delegate { return SHA(Encoding.UTF8.GetBytes(string.Join("\n", contexts.Select(item => item.Item1.ToLowerInvariant() + ":" + RuntimeGuard(item.Item1, item.Item2))))); };
        } else expectedGuard = ExpectedRuntimeGuard(q);
        Directory.CreateDirectory(control); Hold(control);
        // FileShare.None on the lock file makes a concurrent run fail to open it, and the lock is
        // held for the whole transaction.
        using (new FileStream(Path.Combine(control, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
            // Stored in the receipt as runtimeGuard, so a later recovery can confirm the storage
            // files are unchanged.
            string liveGuard = readGuard();
            Require(liveGuard == expectedGuard, "授权期间运行记录已变化，请重新检查");
            if (shared) {
                // An interrupted shared transaction is rolled back first, and this run then
                // returns without installing.
                Dictionary<string, object> pending = PendingShared();
                if (pending != null) {
                    Require(Text(pending, "runtimeGuard") == liveGuard, "共享安装中断前的运行记录已变化，旧版备份已保留");
                    Restore(Path.Combine(control, Text(pending, "id")), target, pending);
                    return new { state = "restored" };
                }
            }
            // Recovers the first unfinished transaction found, and the run ends there.
            foreach (string transaction in Directory.GetDirectories(control)) {
                string receipt = Path.Combine(transaction, "receipt.json");
                if (!File.Exists(receipt)) continue;
                Dictionary<string, object> r = Object(receipt);
                if (new[] { "installed", "restored" }.Contains(Text(r, "phase"))) continue;
                string earlier = Text(r, "targetName"); Require(earlier == Path.GetFileName(earlier) && Text(r, "runtimeGuard") == liveGuard, "中断前运行记录已变化");
                Restore(transaction, Path.Combine(plugins, earlier), r); return new { state = "restored" };
            }
            string prior = Tree(target);
            RequireOnlyPluginCopy(plugins, target);
            if (shared) {
                // Shared installs only replace an existing copy, since a prior of null fails here.
                Require(prior != null, "现有共享插件已变化，请重新检测");
                foreach (string photoshop in sharedHosts) RequireOnlyPluginCopy(Path.Combine(Path.GetDirectoryName(photoshop), "Plug-ins"), target);
            }
            if (prior != null) {
                Dictionary<string, object> old = Object(Path.Combine(target, "manifest.json"));
                // The existing manifest version must not be newer than Bootstrap. Every seed
                // subfolder name is parsed as a version and must not exceed Version, and a
                // non-version name throws inside Newer.
                Require(Text(old, "id") == PluginID && !Newer(Text(old, "version"), Bootstrap), "现有插件启动器更新或身份不符");
                string seed = Path.Combine(target, "seed");
                if (Directory.Exists(seed)) foreach (string existing in Directory.GetDirectories(seed)) Require(!Newer(Path.GetFileName(existing), Version), "已安装新版，禁止降级");
            }
            // The folder must still match the fingerprint from the earlier inspect, with ""
            // standing for absent.
            string expectedBefore = Text(q, "expectedTree"); Require((prior ?? "") == expectedBefore, "插件在检查后发生变化");
            // A transaction folder that already exists means the id was used, so each request id
            // works once.
            string transactionDirectory = Path.Combine(control, id); Require(!Directory.Exists(transactionDirectory), "维护请求已经使用");
            Directory.CreateDirectory(transactionDirectory);
            string candidate = Path.Combine(transactionDirectory, "candidate"); Directory.CreateDirectory(candidate);
            // The strict UTF-8 decoder throws on entry names with invalid bytes.
            using (ZipArchive zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read, false, new UTF8Encoding(false, true))) {
                foreach (ZipArchiveEntry entry in zip.Entries) {
                    // Every entry must sit under ZipRoot, and the root entry itself is skipped.
                    Require(entry.FullName.StartsWith(ZipRoot, StringComparison.Ordinal), "压缩包根目录无效");
                    string relative = entry.FullName.Substring(ZipRoot.Length); if (relative.Length == 0) continue;
                    // Rejecting backslashes and "." or ".." segments keeps every destination
                    // inside candidate.
                    Require(!relative.Contains("\\") && !relative.Split('/').Any(p => p == "." || p == ".."), "压缩包路径无效");
                    string destination = Path.Combine(candidate, relative.Replace('/', Path.DirectorySeparatorChar));
                    // CreateNew makes a duplicate file entry throw instead of overwriting.
                    if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(destination);
                    else { Directory.CreateDirectory(Path.GetDirectoryName(destination)); using (Stream input = entry.Open()) using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { input.CopyTo(output); output.Flush(true); } }
                }
            }
            string next = Tree(candidate);
            // Records what Restore needs: the earlier and new fingerprints, the target name and
            // the guard. It starts in phase prepared.
            Dictionary<string, object> receiptValue = new Dictionary<string, object> {
                { "id", id }, { "targetName", targetName }, { "prior", prior ?? "" }, { "next", next }, { "phase", "prepared" }, { "runtimeGuard", liveGuard } };
            string receiptFile = Path.Combine(transactionDirectory, "receipt.json"); Save(receiptFile, receiptValue);
            // Phases advance prepared, old_moved, activated, installed, and each is saved before
            // the next step.
            try {
                Stopped();
                Require(readGuard() == liveGuard && Tree(target) == prior, "安装前运行记录或文件已变化");
                if (shared) { RequireOnlyPluginCopy(plugins, target); foreach (string photoshop in sharedHosts) RequireOnlyPluginCopy(Path.Combine(Path.GetDirectoryName(photoshop), "Plug-ins"), target); }
                string previous = Path.Combine(transactionDirectory, "previous");
                // With no earlier copy nothing moves, and "previous" stays absent, which Restore
                // expects.
                if (prior != null) Directory.Move(target, previous);
                receiptValue["phase"] = "old_moved"; Save(receiptFile, receiptValue);
                if (shared) Require(Tree(previous) == prior, "共享插件旧版备份校验失败");
                Stopped(); Require(readGuard() == liveGuard, "运行记录已变化"); Require(Tree(target) == null, "目标被占用");
                // The move succeeds only because target was just confirmed absent.
                Directory.Move(candidate, target);
                receiptValue["phase"] = "activated"; Save(receiptFile, receiptValue);
                Stopped(); Require(Tree(target) == next, "安装后校验失败");
                receiptValue["phase"] = "installed"; Save(receiptFile, receiptValue);
            } catch {
                try { Restore(transactionDirectory, target, receiptValue); }
                catch { receiptValue["phase"] = "needs_attention"; Save(receiptFile, receiptValue); }
                throw;
            }
            return new { state = "installed", version = Version, transaction = id, needsRestart = false };
        }
    }
    /// <summary>
    /// Returns 0 on success and 1 on failure.
    /// </summary>
    static int Main(string[] args) {
        string resultFile = null;
        try {
            // Read-only mode takes base64 JSON as its one argument and writes the JSON answer to
            // stdout without a byte order mark.
            if (args.Length == 2 && args[0] == "--read-only") {
                Require(args[1].Length < 32768, "只读查询过大");
                Dictionary<string, object> q = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(args[1])));
                Console.OutputEncoding = new UTF8Encoding(false);
                Console.Write(json.Serialize(ReadOnly(q)));
                return 0;
            }
            Require(args.Length == 1, "需要维护请求文件");
            string requestFile = Path.GetFullPath(args[0]); Guid requestID;
            // The request file name must be a GUID. Its result file is named from it.
            Require(Guid.TryParse(Path.GetFileNameWithoutExtension(requestFile), out requestID), "请求文件名无效");
            Hold(Path.GetDirectoryName(requestFile));
            // Only a request file owned by the current Windows account is accepted.
            Require(File.GetAccessControl(requestFile).GetOwner(typeof(SecurityIdentifier)).Equals(WindowsIdentity.GetCurrent().User), "请用当前 Windows 账号完成授权");
            resultFile = requestFile + ".result.json";
            // An existing result file marks the request as done. CreateNew below also stops a
            // second write.
            Require(!File.Exists(resultFile), "请求已经完成");
            object result = Install(Object(requestFile), requestFile);
            using (FileStream stream = new FileStream(resultFile, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                byte[] b = Encoding.UTF8.GetBytes(json.Serialize(result));
                stream.Write(b, 0, b.Length); stream.Flush(true);
            }
            return 0;
        } catch (Exception ex) {
            // A failure record is written only when no result exists yet, and errors while writing
            // it are ignored.
            if (resultFile != null && !File.Exists(resultFile)) try { File.WriteAllText(resultFile, json.Serialize(new { state = "failed", message = ex.Message }), Encoding.UTF8); } catch { }
            Console.Error.WriteLine(ex.Message); return 1;
        } finally { foreach (SafeFileHandle item in held) item.Dispose(); }
    }
}

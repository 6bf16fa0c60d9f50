/*
 * Exercises the built installer in two ways. Run starts it under mono as a child process, passing
 * either a base64 read-only query or a request file path, and captures the exit code, stdout and
 * trimmed stderr. Call loads the WindowsInstaller type by reflection and invokes its non-public
 * static methods directly. Each test instance gets its own temporary work directory, created in
 * the constructor and deleted recursively in Dispose, so files made with Write stay inside it. The
 * program and host paths are derived from the test output directory, so they follow the repository
 * layout and the build configuration folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

public class ZenroVexTests : IDisposable {
    /// <summary>
    /// The trailing '/' is trimmed and '/' is used as the separator below, so these paths follow a
    /// Unix-style layout, matching the mono runs.
    /// </summary>
    static readonly string Output = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
    /// <summary>
    /// Climbs five levels from the output directory: for /r/tests/ZenroVex.Tests/bin/Debug/net472
    /// this lands on /r.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(Output, "../../../../.."));
    /// <summary>
    /// Keeps everything after the '/' before "bin", such as bin/Debug/net472, so the program and
    /// host are found in the same configuration subfolder of their own projects.
    /// </summary>
    static readonly string Bin = Output.Substring(Output.LastIndexOf("/bin/") + 1);
    static readonly string Program = Path.Combine(Root, "src/Installers/Windows", Bin, "ZenroVex.exe");
    static readonly string Photoshop = Path.Combine(Root, "stubs/Photoshop", Bin, "Photoshop.exe");
    /// <summary>
    /// This runs at type initialization, so every test fails at once if the program has not been
    /// built.
    /// </summary>
    static readonly Type Installer = Assembly.LoadFrom(Program).GetType("WindowsInstaller");
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    const string PluginID = "com.eldania.ai.workflow.ps";
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets a fresh, uniquely named directory.
    /// </summary>
    readonly string work = Path.Combine(Path.GetTempPath(), "zenrovex-" + Guid.NewGuid().ToString("N"));

    public ZenroVexTests() { Directory.CreateDirectory(work); }
    public void Dispose() { Directory.Delete(work, true); }

    // Runs the built program as the plugin does; a read-only query is given as JSON and sent in base64.
    static Tuple<int, string, string> Run(string query = null, string requestFile = null) {
        // Base64 of the UTF-8 JSON keeps quotes and non-ASCII text out of the command line;
        // without a query, the request file path is passed quoted instead.
        string arguments = query != null ? "--read-only " + Convert.ToBase64String(Encoding.UTF8.GetBytes(query)) : "\"" + requestFile + "\"";
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Program + "\" " + arguments) {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        // Forces a UTF-8 locale so the program's non-ASCII error messages reach stderr intact.
        start.EnvironmentVariables["LC_ALL"] = "C.UTF-8";
        using (Process process = Process.Start(start)) {
            string output = process.StandardOutput.ReadToEnd(), error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // Only stderr is trimmed, so expected stdout must match exactly, with no trailing
            // newline.
            return Tuple.Create(process.ExitCode, output, error.Trim());
        }
    }

    // Calls one of WindowsInstaller's own static methods, as Main would.
    static object Call(string method, params object[] arguments) {
        // Invoke wraps thrown exceptions in TargetInvocationException; rethrowing the inner one
        // lets Assert.Throws<Exception>, which matches the exact type, see the program's own
        // exception and message.
        try { return Installer.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    /// <summary>
    /// Creates missing parent directories and returns the path so it can be used inline in a query.
    /// </summary>
    static string Write(string file, string text) { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file, text); return file; }

    [Fact]
    public void ExecutableQueryReadsTheVersionResource() {
        // A full path to the host executable yields product, description and version from its
        // version resource, with exit 0 and empty stderr.
        Assert.Equal(Tuple.Create(0, "{\"product\":\"Adobe Photoshop 2025\",\"description\":\"Adobe Photoshop 2025\",\"version\":\"26.0.0\"}", ""),
            Run("{\"operation\":\"executable\",\"file\":\"" + Photoshop + "\"}"));
        // A bare file name and a plain text file both give exit 1, empty stdout and the same
        // refusal message.
        Assert.Equal(Tuple.Create(1, "", "请选择应用程序"), Run("{\"operation\":\"executable\",\"file\":\"Photoshop.exe\"}"));
        Assert.Equal(Tuple.Create(1, "", "请选择应用程序"), Run("{\"operation\":\"executable\",\"file\":\"" + Write(Path.Combine(work, "notes.txt"), "") + "\"}"));
    }

    [Fact]
    public void ProcessesQueryCountsRunningProcesses() {
        // Keeps at least one process with that name alive during the query; the finally kills it
        // even when an assertion fails.
        using (Process sleeper = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false })) {
            try {
                Tuple<int, string, string> result = Run("{\"operation\":\"processes\",\"name\":\"sleep\"}");
                Assert.Equal(0, result.Item1);
                // Asserts at least one rather than an exact count because other processes of that
                // name may run; the raw output is the failure message.
                Assert.True(Convert.ToInt32(Json.Deserialize<Dictionary<string, object>>(result.Item2)["count"]) >= 1, result.Item2);
            } finally { sleeper.Kill(); }
        }
        // A name containing a path separator is refused.
        Assert.Equal(Tuple.Create(1, "", "进程名称无效"), Run("{\"operation\":\"processes\",\"name\":\"bin/sleep\"}"));
    }

    [Fact]
    public void RegistryQueryFindsProductsAndHosts() {
        // The random mark makes the keys unique and lets the assertions pick out only this test's
        // entries among real ones.
        string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\", mark = Guid.NewGuid().ToString("N");
        string photoshop = @"SOFTWARE\Adobe\Photoshop\" + mark;
        try {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(uninstall + "puzzle-" + mark)) {
                key.SetValue("DisplayName", "羽境拼图"); key.SetValue("DisplayVersion", mark); key.SetValue("InstallLocation", work);
            }
            // Its display name contains the mark, and the assertion on products requires that no
            // reported product has such a name, so this entry must be filtered out.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(uninstall + "other-" + mark)) { key.SetValue("DisplayName", "Other " + mark); }
            // A host key under a subkey named by the mark; its ApplicationPath is expected back as
            // themePath, with the mark as registryVersion.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(photoshop)) { key.SetValue("ApplicationPath", work); }
            Tuple<int, string, string> result = Run("{\"operation\":\"registry\"}");
            Assert.Equal(0, result.Item1);
            Dictionary<string, object> answer = Json.Deserialize<Dictionary<string, object>>(result.Item2);
            List<Dictionary<string, object>> products = ((IEnumerable)answer["products"]).Cast<Dictionary<string, object>>().ToList();
            Assert.Contains(products, p => (string)p["displayName"] == "羽境拼图" && (string)p["version"] == mark && (string)p["installation"] == work);
            Assert.DoesNotContain(products, p => ((string)p["displayName"]).Contains(mark));
            Assert.Contains(((IEnumerable)answer["hosts"]).Cast<Dictionary<string, object>>(), h => h.ContainsKey("registryVersion") && (string)h["registryVersion"] == mark && (string)h["themePath"] == work);
        } finally {
            // Passing false means a missing key is not an error, so cleanup still runs if creation
            // stopped partway.
            Registry.CurrentUser.DeleteSubKey(uninstall + "puzzle-" + mark, false);
            Registry.CurrentUser.DeleteSubKey(uninstall + "other-" + mark, false);
            Registry.CurrentUser.DeleteSubKey(photoshop, false);
        }
    }

    [Fact]
    public void RequestWithoutGuidNameIsRefused() {
        // The file name is not a GUID, so the request is refused before processing and no result
        // file appears beside it.
        string request = Write(Path.Combine(work, "request.json"), "{\"operation\":\"probe\"}");
        Assert.Equal(Tuple.Create(1, "", "请求文件名无效"), Run(requestFile: request));
        Assert.False(File.Exists(request + ".result.json"));
    }

    [Fact]
    public void ProbeAnswersAuthorizedForAnAdministrator() {
        Assert.Equal("{\"state\":\"authorized\",\"authorized\":true,\"needsRestart\":false}",
            Json.Serialize(Call("Install", new Dictionary<string, object> { { "operation", "probe" } }, "")));
    }

    [Fact]
    public void InstallRefusesABadIdOrHostBeforeLookingAtTheHost() {
        // The archive is never created, so an error about the id or host proves those checks run
        // before any file is touched.
        Func<string, string, string> refusal = (id, host) => Assert.Throws<Exception>(() => Call("Install", new Dictionary<string, object> {
            { "host", host }, { "targetName", PluginID }, { "archive", Path.Combine(work, "plugin.zip") }, { "id", id } }, "")).Message;
        Assert.Equal("维护标识无效", refusal("not-a-guid", Path.Combine(work, "Adobe Photoshop 2025", "Photoshop.exe")));
        // A valid GUID moves the check on to the host file name, which is wrong here.
        Assert.Equal("Photoshop 文件名无效", refusal(Guid.NewGuid().ToString(), Path.Combine(work, "Adobe Photoshop 2025", "Illustrator.exe")));
    }

    [Fact]
    public void RestoreBringsBackThePreviousPlugin() {
        string transaction = Path.Combine(work, "transaction"), previous = Path.Combine(transaction, "previous"), target = Path.Combine(work, "Plug-ins", PluginID);
        Write(Path.Combine(previous, "manifest.json"), "old");
        Write(Path.Combine(target, "manifest.json"), "new");
        // Hashes are taken when the lambda runs, so each call records the trees as they are at
        // that moment.
        Func<Dictionary<string, object>> receipt = () => new Dictionary<string, object> {
            { "prior", Call("Tree", previous) }, { "next", Call("Tree", target) }, { "phase", "activated" } };

        Dictionary<string, object> changed = receipt();
        // Changing the backup after the receipt makes its prior hash stale; Restore must refuse,
        // leave the target alone and create no rejected folder.
        File.WriteAllText(Path.Combine(previous, "manifest.json"), "altered");
        Assert.Equal("原版备份已变化，停止恢复", Assert.Throws<Exception>(() => Call("Restore", transaction, target, changed)).Message);
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "manifest.json")));
        Assert.False(Directory.Exists(Path.Combine(transaction, "rejected")));

        // With a matching receipt, Restore moves the current target into rejected, moves the
        // backup into the target and rewrites receipt.json with phase restored.
        Call("Restore", transaction, target, receipt());
        Assert.Equal("altered", File.ReadAllText(Path.Combine(target, "manifest.json")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(transaction, "rejected", "manifest.json")));
        Assert.False(Directory.Exists(previous));
        Assert.Equal("restored", Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(transaction, "receipt.json")))["phase"]);
    }

    [Fact]
    public void TreeHashesContentAndRefusesLinks() {
        string first = Path.Combine(work, "first"), second = Path.Combine(work, "second");
        foreach (string root in new[] { first, second }) { Write(Path.Combine(root, "manifest.json"), "{}"); Write(Path.Combine(root, "seed", "index.js"), "run();"); }
        // Identical content under different roots gives equal values, so the hash does not depend
        // on where the tree sits.
        Assert.Equal(Call("Tree", first), Call("Tree", second));
        // One changed character in a nested file must change the result.
        File.WriteAllText(Path.Combine(second, "seed", "index.js"), "run()!");
        Assert.NotEqual(Call("Tree", first), Call("Tree", second));
        // A symbolic link anywhere in the tree makes Tree throw instead of hashing.
        Process.Start(new ProcessStartInfo("ln", "-s \"" + Path.Combine(first, "manifest.json") + "\" \"" + Path.Combine(second, "link.json") + "\"") { UseShellExecute = false }).WaitForExit();
        Assert.Equal("插件含链接", Assert.Throws<Exception>(() => Call("Tree", second)).Message);
    }

    [Fact]
    public void InstallRulesOnVersionsCopiesAndRuntimeRecords() {
        Assert.True((bool)Call("Newer", "1.0.29", "1.0.28"));
        // Equal versions are not newer, and a non-numeric part throws.
        Assert.False((bool)Call("Newer", "1.0.28", "1.0.28"));
        Assert.Equal("版本格式无效", Assert.Throws<Exception>(() => Call("Newer", "1.0.x", "1.0.28")).Message);

        string plugins = Path.Combine(work, "Plug-ins"), target = Path.Combine(plugins, PluginID);
        Write(Path.Combine(target, "manifest.json"), "{\"id\":\"" + PluginID + "\"}");
        Call("RequireOnlyPluginCopy", plugins, target);
        // A second folder whose manifest carries the same id counts as another loadable copy and
        // is refused.
        Write(Path.Combine(plugins, "copy", "manifest.json"), "{\"id\":\"" + PluginID + "\"}");
        Assert.Equal("发现另一份可加载的羽境插件", Assert.Throws<Exception>(() => Call("RequireOnlyPluginCopy", plugins, target)).Message);

        string host = Path.Combine(work, "Adobe Photoshop 2025", "Photoshop.exe");
        // Builds the expected guard for the case where all three runtime files are absent, which
        // matches RuntimeGuard while none exist.
        string expected = (string)Call("ExpectedRuntimeGuard", new Dictionary<string, object> { { "expectedMetadata", new Dictionary<string, object> {
            { "runtime-state.json", "absent" }, { "runtime-security-state.json", "absent" }, { "runtime-update-transaction.json", "absent" } } } });
        Assert.Equal(expected, Call("RuntimeGuard", host, "26.0.0"));
        // This file lies outside the work directory, so the finally deletes it; writing it must
        // change the guard, showing RuntimeGuard reads this location for version 26.0.0.
        string state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Adobe", "UXP", "PluginsStorage", "PHSP", "26", "External", PluginID, "PluginData", "runtime-state.json");
        try {
            Write(state, "{}");
            Assert.NotEqual(expected, Call("RuntimeGuard", host, "26.0.0"));
        } finally { File.Delete(state); }
    }
}

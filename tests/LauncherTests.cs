using System.Diagnostics;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

// Builds everything and starts the site's stand-in once for all the tests, through `stubs/run --site`.
public sealed class Site : IDisposable {
    /// <summary>
    /// Four levels above the test binaries' folder, where stubs/run lives.
    /// </summary>
    public static readonly string Top = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private readonly Process process = Process.Start("bash", new[] { Path.Combine(Top, "stubs/run"), "--site" });
    public Site() {
        // Tries the port every 200 ms for up to 1500 retries. Retrying stops early if the process
        // has exited; after that the SocketException escapes and the fixture fails.
        for (int i = 0; ; i++) {
            try { new TcpClient("127.0.0.1", 443).Dispose(); return; }
            catch (SocketException) when (i < 1500 && !process.HasExited) { Thread.Sleep(200); }
        }
    }
    /// <summary>
    /// Kill(true) ends the whole process tree, so the site started under bash ends too.
    /// </summary>
    public void Dispose() => process.Kill(true);
}

// Each test runs the launcher as its users do, through stubs/run, with its own HOME.
public class LauncherTests : IClassFixture<Site> {
    /// <summary>
    /// Sent as gameinfo; the client must get it back after -t.
    /// </summary>
    private const string Ticket = "cyrilin-launch-cccccccccccccccccccccccccccccccccccccccccccccccccccccccccccccccc";
    private const string Place = "https://cyrilin.example/Game/PlaceLauncher.ashx?placeId=1";
    /// <summary>
    /// placelauncherurl is escaped here, yet the client expects Place unescaped after -j, so the
    /// launcher has to decode it.
    /// </summary>
    private static readonly string Link = "cyrilin-client:1+launchmode:play+clientversion:2018L+gameinfo:" + Ticket + "+placelauncherurl:" + Uri.EscapeDataString(Place);
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh HOME.
    /// </summary>
    private readonly string home = Directory.CreateTempSubdirectory().FullName;
    private string Install => Path.Combine(home, ".local/share/Cyrilin/Client");
    private string Log => File.ReadAllText(Path.Combine(Install, "launcher.log"));

    // Presses Return until the launcher ends, which dismisses its message boxes.
    private int Run(params string[] args) {
        var start = new ProcessStartInfo("bash") { Environment = { ["HOME"] = home } };
        start.ArgumentList.Add(Path.Combine(Site.Top, "stubs/run"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Waits 500 ms a round, for up to 240 rounds (about two minutes), pressing Return each
        // round.
        for (int i = 0; !process.WaitForExit(500); i++) {
            Assert.True(i < 240, "the launcher did not end");
            Process.Start("xdotool", "key Return").WaitForExit();
        }
        return process.ExitCode;
    }

    [Fact]
    public void SelfTestPasses() => Assert.Equal(0, Run("--self-test"));

    [Fact]
    public void InstallOnlyCopiesTheLauncherAndRegistersTheScheme() {
        Assert.Equal(0, Run("--install-only"));
        Assert.True(File.Exists(Path.Combine(Install, "ZendaNex.exe")));
        string Value(string key, string name) => XDocument.Load(Path.Combine(home, ".mono/registry/CurrentUser/software/classes/cyrilin-client", key, "values.xml"))
            .Root!.Elements("value").Single(value => (string?)value.Attribute("name") == name).Value;
        Assert.Equal("", Value("", "URL Protocol"));
        // The command must be the quoted launcher path followed by the quoted "%1".
        Assert.Equal($"\"{Install}/ZendaNex.exe\" \"%1\"", Value("shell/open/command", ""));
    }

    [Fact]
    public void FirstRunInstallsAndOpensTheHomePage() {
        Assert.Equal(0, Run());
        Assert.True(File.Exists(Path.Combine(Install, "ZendaNex.exe")));
        Assert.Equal("https://cyrilin.example/home", File.ReadAllText(Path.Combine(home, "browser.txt")).Trim());
    }

    [Fact]
    public void PlayLinkStartsTheClientThenReusesTheRelease() {
        // The version folder is the link's clientversion (2018L), then the manifest's release
        // version (1).
        string folder = Path.Combine(Install, "Versions/2018L/1"), args = Path.Combine(folder, "args.txt");
        foreach (bool first in new[] { true, false }) {
            Assert.Equal(0, Run(Link));
            // The client may write args.txt after the launcher exits, so this polls for up to 20
            // s.
            for (int i = 0; !File.Exists(args) && i < 100; i++) Thread.Sleep(200);
            Assert.Equal(new[] { "--play", "-a", "https://cyrilin.example/Login/Negotiate.ashx", "-t", Ticket, "-j", Place }, File.ReadAllLines(args));
            var settings = XDocument.Load(Path.Combine(folder, "AppSettings.xml")).Root!;
            Assert.Equal(("https://cyrilin.example", "content"), (settings.Element("BaseUrl")!.Value, settings.Element("ContentFolder")!.Value));
            // The key file is in place, so client.configure follows only the site's acceptance of the proof.
            var stages = Regex.Matches(Log, "stage=(\\S+)").Select(match => match.Groups[1].Value);
            // On the second pass release 1 is already installed, so download, verify and extract
            // must not appear.
            Assert.Equal(first ? new[] { "manifest.fetch", "package.download", "package.verify", "package.extract", "client.configure", "client.spawn", "client.process_created" }
                               : new[] { "manifest.fetch", "client.configure", "client.spawn", "client.process_created" }, stages);
            // Clearing these lets the second pass check only its own output.
            File.Delete(args);
            File.Delete(Path.Combine(Install, "launcher.log"));
        }
    }

    [Fact]
    public void RefusedLinkIsLoggedAfterTheLogRotates() {
        Directory.CreateDirectory(Install);
        // 1048577 bytes is one byte over 1 MiB, so the launcher must move the whole file to
        // launcher.log.old and start a new log.
        File.WriteAllText(Path.Combine(Install, "launcher.log"), new string('x', 1048577));
        Assert.Equal(1, Run(Link.Replace("clientversion:2018L", "clientversion:2019L")));
        Assert.Equal(1048577, new FileInfo(Path.Combine(Install, "launcher.log.old")).Length);
        // The new log must hold exactly one line.
        Assert.Matches("^\\S+ run=\\w+ stage=startup.failed errorType=Exception\\s*$", Log);
    }

    /// <summary>
    /// The first case replaces the hash, so the check at package.verify fails; the second prefixes
    /// the executable with "../", which is refused while the manifest is read.
    /// </summary>
    [Theory]
    [InlineData("\"sha256\":\"\\w+\"", "\"sha256\":\"0000000000000000000000000000000000000000000000000000000000000000\"", "package.verify.failed")]
    [InlineData("\"executable\":\"", "\"executable\":\"../", "manifest.fetch.failed")]
    public void ServedFaultIsRefusedWithoutInstallingOrStarting(string pattern, string replacement, string failure) {
        string manifest = Path.Combine(Site.Top, "stubs/out/manifest.json"), original = File.ReadAllText(manifest);
        // The file is restored in finally because the site and its manifest are shared by every
        // test.
        try {
            File.WriteAllText(manifest, Regex.Replace(original, pattern, replacement));
            // The launcher still exits with 0; only the log shows the refusal.
            Assert.Equal(0, Run(Link));
        } finally { File.WriteAllText(manifest, original); }
        Assert.Contains("stage=" + failure, Log);
        Assert.DoesNotContain("client.spawn", Log);
        string versions = Path.Combine(Install, "Versions");
        // Versions may be absent; if it is there, it must hold no files.
        Assert.Empty(Directory.Exists(versions) ? Directory.GetFiles(versions, "*", SearchOption.AllDirectories) : []);
    }
}

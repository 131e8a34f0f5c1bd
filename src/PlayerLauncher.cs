/*
 * Installs a per-user URL-scheme handler and, when opened through a scheme link, checks the link,
 * fetches a JSON manifest from Site, downloads and hash-checks a zip package for the requested
 * client version, extracts it into a versioned folder, writes the client's settings XML and starts
 * the client. Main picks one of four paths: self-test, install-only, install and open the home
 * page, or launch. The launch path runs Launch inside a small WinForms window, so the async work
 * runs on the UI thread. Log writes each step to a rotating file and also stores it in the shared
 * Stage field, so error handlers can name the step that failed. SafePath keeps package-relative
 * paths inside a root folder, and a .complete marker holding the package hash lets a later run
 * skip the download.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Xml;

internal static class PlayerLauncher {
    private const string Site = "https://cyrilin.example";
    private const string Scheme = "cyrilin-client";
    /// <summary>
    /// Per-user folder under LocalApplicationData. It holds the log, the copied launcher, the
    /// Versions tree and the optional local-route.key.
    /// </summary>
    private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cyrilin", "Client");
    /// <summary>
    /// Last stage passed to Log. The catch blocks append ".failed" to it, so the log names the step
    /// that threw.
    /// </summary>
    private static string Stage = "startup";
    /// <summary>
    /// Written on every log line, so lines from one process can be grouped.
    /// </summary>
    private static readonly string RunId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Lower-case fields match the manifest's JSON keys for JavaScriptSerializer. Launch checks
    /// version and sha256, PackageUri checks url and SafePath checks executable.
    /// </summary>
    public sealed class Release { public string version, url, sha256, executable; }
    /// <summary>
    /// Keyed by the link's clientversion value, for example "2018L".
    /// </summary>
    public sealed class Manifest { public Dictionary<string, Release> clients; }
    private static void Log(string stage, Exception error = null) {
        Stage = stage;
        try {
            Directory.CreateDirectory(Root);
            // Rotates past 1048576 bytes (1 MiB) by replacing any existing .old file, so at most
            // two log files exist. Only the exception's type name is logged, never its message.
            string path = Path.Combine(Root, "launcher.log"); if (File.Exists(path) && new FileInfo(path).Length > 1048576) { if (File.Exists(path + ".old")) File.Delete(path + ".old"); File.Move(path, path + ".old"); }
            File.AppendAllText(path, DateTime.UtcNow.ToString("o") + " run=" + RunId + " stage=" + stage + (error == null ? "" : " errorType=" + error.GetType().Name) + Environment.NewLine);
        } catch { }
    }

    [STAThread] private static int Main(string[] args) {
        // Forces TLS 1.2 for the HttpClient calls made later. Visual styles must be enabled before
        // any form or message box is created.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; Application.EnableVisualStyles();
        // Both single-argument modes are checked before the mutex is taken, so they run even while
        // another instance holds it.
        if (args.Length == 1 && args[0] == "--self-test") return SelfTest();
        if (args.Length == 1 && args[0] == "--install-only") { Install(); return 0; }
        bool created;
        // The mutex lives in the session-local namespace. A second launch in the same session
        // exits with 0 and shows nothing.
        using(new Mutex(true,"Local\\CyrilinPlayerInstaller",out created)) {
            if(!created) return 0;
            try {
                Install();
                // A start without arguments only installs, tells the user to go back and press
                // Play, and opens the home page in the default browser.
                if (args.Length == 0) {
                    MessageBox.Show("Cyrilin Player został zainstalowany. Wróć na stronę i kliknij Play.", "Cyrilin Player");
                    Process.Start(Site + "/home");
                    return 0;
                }
                // args[0] is the link passed through the registered "%1" command. If Parse throws,
                // the outer catch shows the message and returns 1.
                var request = Parse(args[0]);
                var form = new Form { Text = "Cyrilin Player", Width = 430, Height = 140, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, StartPosition = FormStartPosition.CenterScreen };
                try {
                    var status = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Text = "Sprawdzanie i instalowanie klienta…" };
                    form.Controls.Add(status);
                    // Exceptions inside this async handler never reach the outer catch, so it logs
                    // and reports them itself. It closes the form on both outcomes so
                    // Application.Run returns, and Main then returns 0 either way.
                    form.Shown += async (_, ignored) => {
                        try { await Launch(request); form.Close(); }
                        catch (Exception ex){ Log(Stage + ".failed", ex); MessageBox.Show(form, ex.Message, "Cyrilin Player", MessageBoxButtons.OK, MessageBoxIcon.Error); form.Close(); }
                    };
                    Application.Run(form);
                } finally { form.Dispose(); }
                return 0;
            } catch (Exception ex) {
                Log(Stage + ".failed", ex);
                MessageBox.Show(ex.Message, "Cyrilin Player", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1;
            }
        }
    }
    private static void Install() {
        Directory.CreateDirectory(Root);
        string dest = Path.Combine(Root, "ZendaNex.exe");
        string source = Assembly.GetExecutingAssembly().Location;
        // Copies the running executable to Root as ZendaNex.exe, overwriting any older copy,
        // unless it is already running from that path.
        if (!string.Equals(Path.GetFullPath(source), dest, StringComparison.OrdinalIgnoreCase)) File.Copy(source, dest, true);
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme)) {
            // The empty "URL Protocol" value marks the key as a URL handler. The command passes
            // the whole link as one quoted argument.
            key.SetValue("", "URL:Cyrilin Player"); key.SetValue("URL Protocol", "");
            using (var command = key.CreateSubKey(@"shell\open\command")) command.SetValue("", "\"" + dest + "\" \"%1\"");
        }
    }
    private static Dictionary<string, string> Parse(string input) {
        // The link may be at most 8192 characters and must begin with Scheme followed by ":1+".
        if (input.Length > 8192 || !input.StartsWith(Scheme + ":1+", StringComparison.Ordinal)) throw new Exception("Nieprawidłowy link gry.");
        var values = new Dictionary<string,string>(StringComparer.Ordinal); var payload = input.Substring((Scheme+":1+").Length);
        // Each '+'-separated part splits at its first colon, and its value is percent-decoded
        // after splitting, so an encoded %2B survives. An empty key throws, and a repeated key
        // makes Dictionary.Add throw.
        foreach (var part in payload.Split('+')) { int i = part.IndexOf(':'); if (i <= 0) throw new Exception("Nieprawidłowy parametr gry."); values.Add(part.Substring(0,i), Uri.UnescapeDataString(part.Substring(i+1))); }
        // A missing clientversion, launchmode, placelauncherurl or gameinfo makes the indexer
        // throw KeyNotFoundException.
        var clientVersion = values["clientversion"];
        if (values["launchmode"] != "play" || (clientVersion != "2017L" && clientVersion != "2018L" && clientVersion != "2020L" && clientVersion != "2021M")) throw new Exception("Nieobsługiwana wersja klienta.");
        var placeLauncher = new Uri(values["placelauncherurl"]);
        // Scheme, host and port must equal Site exactly, since GetLeftPart omits a default port.
        // The path must match exactly and user info is refused, but a query is allowed, as the
        // self-test's placeId shows.
        if (placeLauncher.GetLeftPart(UriPartial.Authority) != Site || placeLauncher.AbsolutePath != "/Game/PlaceLauncher.ashx" || placeLauncher.UserInfo.Length != 0) throw new Exception("Nieprawidłowy adres gry.");
        if (!Regex.IsMatch(values["gameinfo"], "^cyrilin-launch-[a-fA-F0-9]{64}$")) throw new Exception("Nieprawidłowy bilet gry.");
        return values;
    }
    private static Uri PackageUri(string value) {
        var uri = new Uri(value, UriKind.Absolute);
        // Same authority check as Parse, plus a path prefix and no query or fragment. SelfTest
        // covers another host, http, an explicit port, user info, another path and a query.
        if (uri.GetLeftPart(UriPartial.Authority) != Site || uri.UserInfo.Length != 0 || !uri.AbsolutePath.StartsWith("/game/windows-launcher/packages/", StringComparison.Ordinal) || uri.Query.Length != 0 || uri.Fragment.Length != 0) throw new Exception("Paczka klienta musi pochodzic z https://cyrilin.example/game/windows-launcher/packages/.");
        return uri;
    }
    private static async Task Launch(Dictionary<string,string> request) {
        Log("manifest.fetch");
        // Redirects are not followed, so a 3xx answer fails EnsureSuccessStatusCode instead of
        // fetching from an unchecked location.
        using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
        using (var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) }) {
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ZendaNex/1.0");
        var serializer = new JavaScriptSerializer();
        Manifest manifest = serializer.Deserialize<Manifest>(await http.GetStringAsync(Site + "/game/windows-launcher/manifest"));
        Release release;
        if (manifest.clients == null || !manifest.clients.TryGetValue(request["clientversion"], out release)) throw new Exception("Paczka tej wersji klienta nie została jeszcze udostępniona na serwerze.");
        // The version is limited to letters, digits, '_' and '-' because it becomes a folder name.
        // The hash must be exactly 64 hex digits.
        if (!Regex.IsMatch(release.version ?? "", "^[a-zA-Z0-9_-]{1,64}$") || !Regex.IsMatch(release.sha256 ?? "", "^[a-fA-F0-9]{64}$")) throw new Exception("Nieprawidłowy manifest klienta.");
        var packageUri = PackageUri(release.url);
        // Example: Root\Versions\2018L\<version>\<executable>. SafePath throws on a blank
        // executable or one that leaves the folder.
        string versionFolder = Path.Combine(Root,"Versions",request["clientversion"],release.version); string executable = SafePath(versionFolder, release.executable);
        // A cached install is reused only when the executable exists and the marker holds the
        // manifest's hash.
        if (!IsInstalledRelease(executable, versionFolder, release.sha256)) {
            Log("package.download");
            // Unique sibling names for the zip and the extraction folder. The finally block
            // removes both, so a half-extracted tree never takes the version folder's name.
            string temp = versionFolder + "-" + Guid.NewGuid().ToString("N");
            string zip = temp + ".zip";
            Directory.CreateDirectory(Path.GetDirectoryName(versionFolder));
            try {
                using(var response = await http.GetAsync(packageUri, HttpCompletionOption.ResponseHeadersRead)) {
                    response.EnsureSuccessStatusCode();
                    using(var input = await response.Content.ReadAsStreamAsync())
                    using(var output = File.Create(zip)) {
                        var buffer = new byte[81920]; long total = 0; int read;
                        while ((read = await input.ReadAsync(buffer,0,buffer.Length)) > 0) {
                            total += read;
                            // The download is streamed and stops once more than 1073741824 bytes
                            // (1 GiB) have arrived.
                            if (total > 1073741824) throw new Exception("Paczka jest zbyt duża.");
                            await output.WriteAsync(buffer,0,read);
                        }
                    }
                }
                Log("package.verify");
                using(var input = File.OpenRead(zip))
                using(var sha=SHA256.Create()) if (!string.Equals(BitConverter.ToString(sha.ComputeHash(input)).Replace("-",""), release.sha256, StringComparison.OrdinalIgnoreCase)) throw new Exception("Suma kontrolna paczki klienta nie zgadza się.");
                Log("package.extract");
                Directory.CreateDirectory(temp);
                using(var archive=ZipFile.OpenRead(zip)) {
                    long size=0;
                    foreach (var entry in archive.Entries) {
                        // Declared uncompressed sizes add up per entry, capped at 2147483648 bytes
                        // (2 GiB), with at most 50000 entries. A breach throws partway through and
                        // the finally block clears the partial folder.
                        size += entry.Length; if (size > 2147483648L || archive.Entries.Count > 50000) throw new Exception("Paczka przekracza limit rozpakowania.");
                        string target = SafePath(temp, entry.FullName);
                        // An empty Name marks a directory entry. ExtractToFile does not overwrite,
                        // so a repeated entry name throws.
                        if (entry.Name.Length == 0) Directory.CreateDirectory(target);
                        else { Directory.CreateDirectory(Path.GetDirectoryName(target)); entry.ExtractToFile(target); }
                    }
                }
                if (!File.Exists(SafePath(temp, release.executable))) throw new Exception("Paczka nie zawiera pliku klienta.");
                // The marker is written only after the executable is confirmed present. Its
                // content is the hash that IsInstalledRelease compares.
                File.WriteAllText(Path.Combine(temp, ".complete"), release.sha256);
                Directory.CreateDirectory(Path.GetDirectoryName(versionFolder));
                // Directory.Move fails if the target exists, so a stale or incomplete version
                // folder is removed first. After a successful move, temp no longer exists and the
                // finally block skips it.
                if (Directory.Exists(versionFolder)) Directory.Delete(versionFolder,true);
                Directory.Move(temp,versionFolder);
            } finally {
                if (File.Exists(zip)) File.Delete(zip);
                if (Directory.Exists(temp)) Directory.Delete(temp,true);
            }
        }
        // Runs on every launch, including cached ones.
        await ConfigureLocalRoute(http, request["gameinfo"]);
        Log("client.configure");
        ConfigureClient(executable);
        // The executable starts directly, not through the shell. Its own folder is the working
        // directory, and every argument goes through Quote.
        var psi = new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(executable),
            Arguments = "--play -a " + Quote(Site + "/Login/Negotiate.ashx") + " -t " + Quote(request["gameinfo"]) + " -j " + Quote(request["placelauncherurl"]) };
        Log("client.spawn");
        Process.Start(psi);
        Log("client.process_created");
        }
    }

    private static async Task ConfigureLocalRoute(HttpClient http, string ticket) {
        string keyPath = Path.Combine(Root, "local-route.key");
        // The route step is optional and happens only when the key file exists. A malformed key,
        // or a non-success reply to the POST, aborts the launch.
        if (!File.Exists(keyPath)) return;
        string key = File.ReadAllText(keyPath).Trim();
        if (!Regex.IsMatch(key, "^[a-fA-F0-9]{64}$")) throw new Exception("Nieprawidlowy lokalny klucz polaczenia.");
        string proof = GenerateLocalProof(ticket, key);
        string body = new JavaScriptSerializer().Serialize(new { ticket, proof });
        using (var response = await http.PostAsync(Site + "/game/local-route", new StringContent(body, Encoding.UTF8, "application/json")))
            response.EnsureSuccessStatusCode();
    }
    private static string GenerateLocalProof(string ticket, string key) {
        // The HMAC key is the UTF-8 bytes of the hex text, not the decoded bytes. The result is 64
        // lower-case hex characters, which SelfTest checks against a fixed vector.
        using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(ticket))).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Refuses embedded quotes, CR, LF and NUL. It also refuses a trailing backslash, which under
    /// Windows argument parsing would escape the closing quote.
    /// </summary>
    private static string Quote(string value) { if (value.IndexOfAny(new char[]{'"','\r','\n','\0'})>=0 || value.EndsWith("\\")) throw new Exception("Nieprawidłowy argument."); return "\"" + value + "\""; }
    private static void ConfigureClient(string executable) {
        string folder = Path.GetDirectoryName(executable); string settingsPath = Path.Combine(folder,"AppSettings.xml");
        var doc = new XmlDocument { XmlResolver=null };
        // An existing file loads with DTDs prohibited and no resolver, and its root element must
        // be Settings. Otherwise a new Settings document is started.
        if (File.Exists(settingsPath)) { var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null}; using(var reader=XmlReader.Create(settingsPath,settings)) doc.Load(reader); if(doc.DocumentElement==null || doc.DocumentElement.Name!="Settings") throw new Exception("Nieprawidłowa konfiguracja klienta."); }
        else doc.AppendChild(doc.CreateElement("Settings"));
        // An existing ContentFolder is kept, otherwise it defaults to "content". BaseUrl is always
        // set to Site.
        var root=doc.DocumentElement; var content=root["ContentFolder"]; if(content==null){content=doc.CreateElement("ContentFolder");content.InnerText="content";root.AppendChild(content);}
        var baseUrl=root["BaseUrl"]; if(baseUrl==null){baseUrl=doc.CreateElement("BaseUrl");root.AppendChild(baseUrl);} baseUrl.InnerText=Site;
        doc.Save(settingsPath);
    }
    /// <summary>
    /// IO and access errors count as not installed, which leads to a fresh download. The marker
    /// text is trimmed before comparing.
    /// </summary>
    private static bool IsInstalledRelease(string executable, string folder, string expectedHash) {
        try {
            string marker = Path.Combine(folder, ".complete");
            return File.Exists(executable) && File.Exists(marker) && string.Equals(File.ReadAllText(marker).Trim(),expectedHash,StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
    /// <summary>
    /// Blank paths and any colon are refused, which blocks drive-letter paths. The full path must
    /// start with the root plus a separator. Example: root C:\R with "..\x" gives C:\x and throws;
    /// "a\b.exe" gives C:\R\a\b.exe and passes.
    /// </summary>
    private static string SafePath(string root, string relative) { if (string.IsNullOrWhiteSpace(relative) || relative.Contains(":")) throw new Exception("Nieprawidłowa ścieżka paczki."); string full=Path.GetFullPath(Path.Combine(root,relative)); if(!full.StartsWith(Path.GetFullPath(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new Exception("Ścieżka wychodzi poza katalog klienta."); return full; }
    /// <summary>
    /// Returns 0 when every check passes and a distinct nonzero code for each failed check. The
    /// calls that are expected to succeed simply throw if they don't.
    /// </summary>
    private static int SelfTest() {
        PackageUri("https://cyrilin.example/game/windows-launcher/packages/client-0355-public-v1");
        foreach (string bad in new[] {
            "https://evil.example/game/windows-launcher/packages/client",
            "http://cyrilin.example/game/windows-launcher/packages/client",
            "https://cyrilin.example:8443/game/windows-launcher/packages/client",
            "https://user@cyrilin.example/game/windows-launcher/packages/client",
            "https://cyrilin.example/other/client",
            "https://cyrilin.example/game/windows-launcher/packages/client?redirect=evil"}) {
            try { PackageUri(bad); return 12; } catch { }
        }
        string expectedProof = "3817540b1cdd374ea877796351634f69a99e41a7929436a2d25a2e84bcec6127";
        if (GenerateLocalProof("cyrilin-launch-1111111111111111111111111111111111111111111111111111111111111111", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa") != expectedProof) return 11;
        string ticket = "cyrilin-launch-" + new string('a',64);
        Parse("cyrilin-client:1+launchmode:play+clientversion:2018L+gameinfo:" + ticket + "+placelauncherurl:" + Uri.EscapeDataString("https://cyrilin.example/Game/PlaceLauncher.ashx?placeId=1")); foreach(var bad in new[]{"../escape.exe","C:\\escape.exe","..\\escape.exe"}) { try { SafePath(Root,bad); return 1; } catch{} }
        try { Parse("cyrilin-client:1+launchmode:play+clientversion:2018L+gameinfo:" + ticket + "+placelauncherurl:https%3A%2F%2Fevil.example%2FGame%2FPlaceLauncher.ashx"); return 2; } catch {}
        // A throwaway folder under the system temp path. The finally block deletes the test files
        // and the folder.
        string folder=Path.Combine(Path.GetTempPath(),"CyrilinPlayerTest-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
        string exe=Path.Combine(folder,"client.test"); string marker=Path.Combine(folder,".complete");
        try {
            File.WriteAllText(exe,"cache test data"); File.WriteAllText(marker,new string('a',64));
            if (IsInstalledRelease(exe,folder,new string('b',64))) return 3; if(!IsInstalledRelease(exe,folder,new string('a',64))) return 4;
            ConfigureClient(exe); var doc=new XmlDocument { XmlResolver=null }; doc.Load(Path.Combine(folder,"AppSettings.xml")); if(doc.DocumentElement["BaseUrl"].InnerText!=Site || doc.DocumentElement["ContentFolder"].InnerText!="content") return 6;
            // Replaces the settings with a custom content folder and a foreign BaseUrl, to check
            // that the first is kept and the second replaced.
            File.WriteAllText(Path.Combine(folder,"AppSettings.xml"),"<Settings><ContentFolder>custom-content</ContentFolder><BaseUrl>http://www.roblox.com</BaseUrl></Settings>");
            ConfigureClient(exe); doc.Load(Path.Combine(folder,"AppSettings.xml")); if(doc.DocumentElement["ContentFolder"].InnerText!="custom-content" || doc.DocumentElement["BaseUrl"].InnerText!=Site) return 7;
            File.Delete(exe); if (IsInstalledRelease(exe,folder,new string('a',64))) return 5;
        }
        finally { File.Delete(exe); File.Delete(marker); File.Delete(Path.Combine(folder,"AppSettings.xml")); Directory.Delete(folder); }
        return 0;
    }
}

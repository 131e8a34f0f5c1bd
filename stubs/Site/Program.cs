// The stand-in for the site https://cyrilin.example (a game's server, not rebuilt here), serving only what
// the launcher calls, over HTTPS on 127.0.0.1:443.
// Arguments: the client folder to serve as the package, the data folder, then the client versions.
// At its start it writes into the data folder a self-signed certificate for cyrilin.example (cert.pem
// and cert.key) and the route key (local-route.key), both kept when present, so that a HOME that trusts
// the certificate goes on trusting it; then the package (packages/client.zip) and the manifest
// made from that zip (manifest.json); it serves the last two from disk, so that a test can alter one.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

string client = args[0], data = args[1], keyPath = Path.Combine(data, "local-route.key"), zip = Path.Combine(data, "packages", "client.zip");
Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
string certPath = Path.Combine(data, "cert.pem"), certKeyPath = Path.Combine(data, "cert.key");
if (!File.Exists(certPath) || !File.Exists(certKeyPath)) {
    using var rsa = RSA.Create(2048);
    var request = new CertificateRequest("CN=cyrilin.example", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("cyrilin.example");
    request.CertificateExtensions.Add(names.Build());
    File.WriteAllText(certPath, request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)).ExportCertificatePem());
    File.WriteAllText(certKeyPath, rsa.ExportPkcs8PrivateKeyPem());
}
var certificate = X509Certificate2.CreateFromPemFile(certPath, certKeyPath);
if (!File.Exists(keyPath)) File.WriteAllText(keyPath, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)));
File.Delete(zip);
ZipFile.CreateFromDirectory(client, zip);
var release = new {
    version = "1", url = "https://cyrilin.example/game/windows-launcher/packages/client.zip",
    sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(zip))),
    executable = Path.GetFileName(Directory.GetFiles(client, "*.exe").Single()) };
File.WriteAllText(Path.Combine(data, "manifest.json"), JsonSerializer.Serialize(new { clients = args.Skip(2).ToDictionary(v => v, v => release) }));

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
var app = builder.Build();
app.MapGet("/game/windows-launcher/manifest", () => Results.File(Path.Combine(data, "manifest.json"), "application/json"));
app.MapGet("/game/windows-launcher/packages/{name}", (string name) => {
    string path = Path.Combine(data, "packages", Path.GetFileName(name));
    return File.Exists(path) ? Results.File(path, "application/zip") : Results.NotFound();
});
app.MapPost("/game/local-route", (Route route) => {
    using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(File.ReadAllText(keyPath).Trim()));
    string proof = Convert.ToHexStringLower(hmac.ComputeHash(Encoding.UTF8.GetBytes(route.ticket)));
    return proof == route.proof ? Results.Ok() : Results.StatusCode(403);
});
app.Run();

record Route(string ticket, string proof);

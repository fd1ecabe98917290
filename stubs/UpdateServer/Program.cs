// Stand-in for the update service of https://socialz.selrovan.co.uk, which can't be reached here.
// Usage: UpdateServer <install folder> <certificate.pem> [version]. It listens on 127.0.0.1 as an https
// proxy and prints its port. It takes CONNECT socialz.selrovan.co.uk:443, answers TLS with a self-signed
// certificate for that name (written to certificate.pem for the trust step), and serves latest.json and
// the package it names: a zip of IxteTor/<name> for each file of the app's package, read from the
// install folder, as the given version (default 1.3.3). Anything else gets 404.
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

const string Host = "socialz.selrovan.co.uk";
// The app's package, as Updates.Files (IxteTor/src/UpdatePackage.cs) lists it.
string[] files = { "IxteTor.exe", "IxteTor.exe.config", "SocialzUpdater.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "runtimes/win-x64/native/WebView2Loader.dll", "README.txt" };
string version = args.Length > 2 ? args[2] : "1.3.3";
string packagePath = "/downloads/windows/Socialz-Windows-" + version + ".zip";

var zipped = new MemoryStream();
using (var zip = new ZipArchive(zipped, ZipArchiveMode.Create, true))
    foreach (string file in files) zip.CreateEntryFromFile(Path.Combine(args[0], file), "IxteTor/" + file);
byte[] package = zipped.ToArray();
byte[] manifest = Encoding.UTF8.GetBytes($"{{\"version\":\"{version}\",\"url\":\"https://{Host}{packagePath}\",\"sha256\":\"{Convert.ToHexString(SHA256.HashData(package))}\",\"size\":{package.Length}}}");

using var key = RSA.Create(2048);
var request = new CertificateRequest("CN=" + Host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName(Host);
request.CertificateExtensions.Add(names.Build());
request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
File.WriteAllText(args[1], certificate.ExportCertificatePem());

var listener = new TcpListener(IPAddress.Loopback, 0);
listener.Start();
Console.WriteLine(((IPEndPoint)listener.LocalEndpoint).Port);
while (true) _ = Serve(await listener.AcceptTcpClientAsync());

async Task Serve(TcpClient client) {
    using var _ = client;
    try {
        Stream stream = client.GetStream();
        if (await RequestLine(stream) is not ["CONNECT", Host + ":443", ..]) { await Answer(stream, "404 Not Found", "Not found"u8.ToArray()); return; }
        await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
        using var tls = new SslStream(stream);
        await tls.AuthenticateAsServerAsync(certificate);
        string[] line = await RequestLine(tls);
        if (line is ["GET", "/downloads/windows/latest.json", ..]) await Answer(tls, "200 OK", manifest);
        else if (line is ["GET", var path, ..] && path == packagePath) await Answer(tls, "200 OK", package);
        else await Answer(tls, "404 Not Found", "Not found"u8.ToArray());
    } catch (Exception ex) {
        Console.Error.WriteLine("UpdateServer: " + ex.Message);
    }
}

// Reads a request head up to its blank line and returns the words of its first line.
static async Task<string[]> RequestLine(Stream stream) {
    var head = new StringBuilder();
    var one = new byte[1];
    while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1) head.Append((char)one[0]);
    return head.ToString().Split("\r\n")[0].Split(' ');
}

static async Task Answer(Stream stream, string status, byte[] body) {
    await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
    await stream.WriteAsync(body);
}

using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

// Stand-in for the two game sites that the launcher probes: an HTTP proxy on a loopback port that
// tunnels CONNECT host:443 to each host with a folder under the root and serves that folder over
// TLS. Prints each request it gets. Usage: GameSites <root folder> <certificate PEM path> <port>
internal static class GameSites {
    private static string root;
    private static X509Certificate2 certificate;

    private static void Main(string[] args) {
        root = Path.GetFullPath(args[0]);
        certificate = MakeCertificate(args[1]);
        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[2]));
        listener.Start();
        Console.WriteLine("listening on " + listener.LocalEndpoint);
        while (true) {
            TcpClient client = listener.AcceptTcpClient();
            Task.Run(() => Serve(client));
        }
    }

    // Self-signed and naming every site folder, so that one certificate serves all the hosts once
    // the client trusts it.
    private static X509Certificate2 MakeCertificate(string pemPath) {
        SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
        foreach (string folder in Directory.GetDirectories(root)) {
            names.AddDnsName(Path.GetFileName(folder));
        }
        using (RSA key = RSA.Create(2048)) {
            CertificateRequest request = new CertificateRequest(
                "CN=GameSites", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1
            );
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(
                new X509BasicConstraintsExtension(true, false, 0, true)
            );
            X509Certificate2 made = request.CreateSelfSigned(
                DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)
            );
            File.WriteAllText(pemPath, made.ExportCertificatePem());
            return made;
        }
    }

    private static void Serve(TcpClient client) {
        using (client) {
            try {
                Stream stream = client.GetStream();
                string connect = ReadRequestLine(stream);
                Console.WriteLine(connect);
                string[] target = connect.Split(' ')[1].Split(':');
                string site = Path.Combine(root, target[0]);
                bool tunnel = connect.StartsWith("CONNECT ") && target[^1] == "443";
                if (!tunnel || !Directory.Exists(site)) {
                    Answer(stream, "502 Bad Gateway", new byte[0]);
                    return;
                }
                Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                using (SslStream tls = new SslStream(stream)) {
                    tls.AuthenticateAsServer(certificate);
                    string get = ReadRequestLine(tls);
                    Console.WriteLine(target[0] + ": " + get);
                    string file = Path.Combine(site, get.Split(' ')[1].TrimStart('/'));
                    if (File.Exists(file)) Answer(tls, "200 OK", File.ReadAllBytes(file));
                    else Answer(tls, "404 Not Found", new byte[0]);
                }
            } catch (Exception error) {
                // One broken connection must not end the stand-in.
                Console.WriteLine("error: " + error.Message);
            }
        }
    }

    // Reads a request's head a byte at a time, so that nothing after it is consumed, and returns
    // its first line.
    private static string ReadRequestLine(Stream stream) {
        StringBuilder head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n")) {
            int next = stream.ReadByte();
            if (next < 0) throw new EndOfStreamException("connection closed in a request's head");
            head.Append((char)next);
        }
        return head.ToString().Split("\r\n")[0];
    }

    private static void Answer(Stream stream, string status, byte[] body) {
        Write(stream, "HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length +
            "\r\nConnection: close\r\n\r\n");
        stream.Write(body, 0, body.Length);
    }

    private static void Write(Stream stream, string text) {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }
}

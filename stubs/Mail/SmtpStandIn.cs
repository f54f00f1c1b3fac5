// Stand-in for OpenSMTPD's submission service (mailserver.sh starts it beside dovecot). Debian 12's
// OpenSMTPD 6.8 fails every TLS handshake under OpenSSL 3 (its key process answers "EVP lib" / "internal
// error") and offers AUTH only after TLS, so this small SMTP receiver takes its place: STARTTLS with the
// folder's server certificate, AUTH PLAIN/LOGIN against dovecot's passwd-file, MAIL/RCPT/DATA; each accepted
// message is handed to dovecot's own delivery agent (dovecot-lda) for every recipient that is a user here.
// It also answers for Thunderbird's ISPDB (autoconfig) when given a port for it: the users' domains get this
// server (localhost, the IMAP and SMTP ports, STARTTLS), other domains 404 as the real ISPDB does.
//   mono SmtpStandIn.exe PORT DIR [ISPDB_PORT IMAP_PORT]   (DIR as mailserver.sh made it: users, server.pfx, dovecot.conf)
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Welvavel.Stubs;

static class SmtpStandIn
{
    static string dir = "";
    static X509Certificate2 certificate = null!;

    static void Main(string[] args)
    {
        var port = int.Parse(args[0]);
        dir = Path.GetFullPath(args[1]);
        certificate = new X509Certificate2(Path.Combine(dir, "server.pfx"), "");
        if (args.Length > 3) Ispdb(int.Parse(args[2]), int.Parse(args[3]), port);
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SMTP 127.0.0.1:{port}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            Task.Run(() => Serve(client));
        }
    }

    // GET /v1.1/{domain} → the clientConfig of a served domain.
    static void Ispdb(int port, int imapPort, int smtpPort)
    {
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        Console.WriteLine($"ISPDB http://127.0.0.1:{port}/v1.1/");
        Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var c = await http.GetContextAsync();
                var domain = c.Request.Url!.AbsolutePath.Split('/').Last().ToLowerInvariant();
                var known = Users().Keys.Any(a => a.EndsWith("@" + domain, StringComparison.OrdinalIgnoreCase));
                var xml = $"""
                    <?xml version="1.0"?>
                    <clientConfig version="1.1"><emailProvider id="{domain}"><domain>{domain}</domain>
                    <incomingServer type="imap"><hostname>localhost</hostname><port>{imapPort}</port><socketType>STARTTLS</socketType><username>%EMAILADDRESS%</username></incomingServer>
                    <outgoingServer type="smtp"><hostname>localhost</hostname><port>{smtpPort}</port><socketType>STARTTLS</socketType><username>%EMAILADDRESS%</username></outgoingServer>
                    </emailProvider></clientConfig>
                    """;
                var b = Encoding.UTF8.GetBytes(known ? xml : "");
                c.Response.StatusCode = known ? 200 : 404;
                c.Response.ContentType = "text/xml";
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        });
    }

    // address → password, from dovecot's passwd-file ("address:{PLAIN}password").
    static Dictionary<string, string> Users() => File.ReadAllLines(Path.Combine(dir, "users"))
        .Select(l => l.Split([':'], 2)).Where(p => p.Length == 2)
        .ToDictionary(p => p[0], p => p[1].StartsWith("{PLAIN}") ? p[1].Substring(7) : p[1], StringComparer.OrdinalIgnoreCase);

    static void Serve(TcpClient client)
    {
        using var _ = client;
        Stream stream = client.GetStream();
        var lines = new LineReader(stream);
        void Say(string line) { var b = Encoding.UTF8.GetBytes(line + "\r\n"); stream.Write(b, 0, b.Length); stream.Flush(); }

        string? user = null, from = null;
        var rcpts = new List<string>();
        var secure = false;
        try
        {
            Say("220 localhost ESMTP Welvavel test mail server");
            while (lines.ReadLine() is { } line)
            {
                var verb = line.Split(' ')[0].ToUpperInvariant();
                var rest = line.Length > verb.Length ? line.Substring(verb.Length + 1).Trim() : "";
                switch (verb)
                {
                    case "EHLO" or "HELO":
                        Say(secure ? "250-localhost\r\n250-8BITMIME\r\n250 AUTH PLAIN LOGIN" : "250-localhost\r\n250-8BITMIME\r\n250 STARTTLS");
                        break;
                    case "STARTTLS" when !secure:
                        Say("220 2.0.0 Ready to start TLS");
                        var tls = new SslStream(stream, false);
                        tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                        stream = tls; lines = new LineReader(tls); secure = true; user = null;
                        break;
                    case "AUTH" when !secure:
                        Say("530 5.7.0 Must issue a STARTTLS command first");
                        break;
                    case "AUTH":
                        user = Auth(rest, lines, Say);
                        Say(user != null ? "235 2.7.0 Authentication successful" : "535 5.7.8 Authentication failed");
                        break;
                    case "MAIL" when user == null:
                        Say("530 5.7.0 Authentication required");
                        break;
                    case "MAIL":
                        from = Address(rest); rcpts.Clear();
                        Say("250 2.1.0 Ok");
                        break;
                    case "RCPT" when from == null:
                        Say("503 5.5.1 MAIL first");
                        break;
                    case "RCPT":
                        var to = Address(rest);
                        if (Users().ContainsKey(to)) { rcpts.Add(to); Say("250 2.1.5 Ok"); }
                        else Say("550 5.1.1 No such user here: " + to);
                        break;
                    case "DATA" when rcpts.Count == 0:
                        Say("503 5.5.1 RCPT first");
                        break;
                    case "DATA":
                        Say("354 End data with <CR><LF>.<CR><LF>");
                        var message = new MemoryStream();
                        // The message's bytes as sent (8BITMIME), each line ending in LF, dots unstuffed.
                        while (lines.ReadRaw() is { } data && !(data.Length == 1 && data[0] == '.'))
                        {
                            var skip = data.Length > 0 && data[0] == '.' ? 1 : 0;
                            message.Write(data, skip, data.Length - skip);
                            message.WriteByte((byte)'\n');
                        }
                        var failed = rcpts.Where(r => !Deliver(from!, r, message.ToArray())).ToList();
                        Say(failed.Count == 0 ? "250 2.0.0 Ok: delivered" : "451 4.3.0 Delivery failed for " + string.Join(", ", failed));
                        from = null; rcpts.Clear();
                        break;
                    case "RSET":
                        from = null; rcpts.Clear();
                        Say("250 2.0.0 Ok");
                        break;
                    case "NOOP":
                        Say("250 2.0.0 Ok");
                        break;
                    case "QUIT":
                        Say("221 2.0.0 Bye");
                        return;
                    default:
                        Say("502 5.5.2 Command not recognized");
                        break;
                }
            }
        }
        catch (Exception e) when (e is IOException or AuthenticationException or ObjectDisposedException)
        {
            Console.Error.WriteLine("smtp: " + e.Message);
        }
    }

    // AUTH PLAIN [initial] or AUTH LOGIN; the user's address when the password matches, else null.
    static string? Auth(string rest, LineReader lines, Action<string> say)
    {
        var parts = rest.Split(' ');
        string Ask(string prompt) { say("334 " + prompt); return lines.ReadLine() ?? ""; }
        string Text(string b64) { try { return Encoding.UTF8.GetString(Convert.FromBase64String(b64)); } catch (FormatException) { return ""; } }
        string name, password;
        switch (parts[0].ToUpperInvariant())
        {
            case "PLAIN":
                var fields = Text(parts.Length > 1 ? parts[1] : Ask("")).Split('\0');
                if (fields.Length != 3) return null;
                (name, password) = (fields[1], fields[2]);
                break;
            case "LOGIN":
                name = Text(parts.Length > 1 ? parts[1] : Ask(Convert.ToBase64String(Encoding.ASCII.GetBytes("Username:"))));
                password = Text(Ask(Convert.ToBase64String(Encoding.ASCII.GetBytes("Password:"))));
                break;
            default:
                return null;
        }
        return Users().TryGetValue(name, out var stored) && stored == password ? name : null;
    }

    // "FROM:<a@b> SIZE=…" → "a@b"
    static string Address(string arg)
    {
        int a = arg.IndexOf('<'), b = arg.IndexOf('>');
        return a >= 0 && b > a ? arg.Substring(a + 1, b - a - 1) : arg.Split(':').Last().Trim();
    }

    // dovecot-lda writes the message into the user's maildir, as dovecot's own delivery does.
    static bool Deliver(string from, string rcpt, byte[] message)
    {
        var psi = new ProcessStartInfo("/usr/lib/dovecot/dovecot-lda",
            $"-c \"{Path.Combine(dir, "dovecot.conf")}\" -d \"{rcpt}\" -f \"{from}\"")
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        p.StandardInput.BaseStream.Write(message, 0, message.Length);
        p.StandardInput.Close();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) Console.Error.WriteLine($"lda {rcpt}: {p.ExitCode} {error}");
        return p.ExitCode == 0;
    }

    // CRLF lines from a stream, with its own buffer (a new one after STARTTLS).
    sealed class LineReader(Stream stream)
    {
        readonly byte[] buffer = new byte[8192];
        int at, end;

        public string? ReadLine() => ReadRaw() is { } raw ? Encoding.UTF8.GetString(raw) : null;

        // One line without its CR LF; null at the end of the stream.
        public byte[]? ReadRaw()
        {
            var line = new MemoryStream();
            while (true)
            {
                if (at == end)
                {
                    end = stream.Read(buffer, 0, buffer.Length); at = 0;
                    if (end == 0) return line.Length > 0 ? line.ToArray() : null;
                }
                var c = buffer[at++];
                if (c == '\n')
                {
                    var bytes = line.ToArray();
                    return bytes.Length > 0 && bytes[bytes.Length - 1] == '\r' ? bytes.Take(bytes.Length - 1).ToArray() : bytes;
                }
                line.WriteByte(c);
            }
        }
    }
}

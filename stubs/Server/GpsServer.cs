// Stand-in for the customer's GPS service and the registration service: a minimal HTTP/1.1 server on 127.0.0.1.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Server;

public sealed class GpsServer
{
    const string ClockPath = "/GPSService/Service1.asmx/MultiQRAndLocateIncludeProject";
    const string SetupPath = "/RegistrationService/Customer.asmx/GetTabletSetupEx";
    static readonly string[] ClockFields = { "wandtime", "wandID", "buttonID", "direction", "latitude", "longitude", "geotime", "appid", "rotaid" };

    readonly string key, dataFile, recordFile;
    readonly TcpListener listener;
    readonly object recordLock = new();

    public GpsServer(int port, string key, string dataFile, string recordFile)
    {
        this.key = key;
        this.dataFile = dataFile;
        this.recordFile = recordFile;
        listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public void Start()
    {
        listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    public void Stop() => listener.Stop();

    async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch { return; } // listener stopped
            _ = Task.Run(() => Handle(client));
        }
    }

    void Handle(TcpClient client)
    {
        try
        {
            using (client)
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.Latin1);
                var parts = (reader.ReadLine() ?? "").Split(' ');
                if (parts.Length < 2) return;
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (string? line; !string.IsNullOrEmpty(line = reader.ReadLine());)
                {
                    int c = line.IndexOf(':');
                    if (c > 0) headers[line[..c].Trim()] = line[(c + 1)..].Trim();
                }
                if (headers.TryGetValue("Expect", out var expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                    stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                // Only Content-Length bodies are read. A chunked body is not decoded, although
                // HTTP/1.1 requires servers to accept chunked transfer coding.
                var body = new char[headers.TryGetValue("Content-Length", out var cl) ? int.Parse(cl) : 0];
                int read = reader.ReadBlock(body, 0, body.Length);

                string path = parts[1];
                int scheme = path.IndexOf("://", StringComparison.Ordinal);
                if (scheme >= 0)
                {
                    int slash = path.IndexOf('/', scheme + 3);
                    path = slash >= 0 ? path[slash..] : "/";
                }
                path = path.Split('?')[0];

                var form = ParseForm(new string(body, 0, read));
                var (status, text) =
                    path.Equals(ClockPath, StringComparison.OrdinalIgnoreCase) ? ("200 OK", Clocking(form)) :
                    path.Equals(SetupPath, StringComparison.OrdinalIgnoreCase) ? ("200 OK", Setup(form.GetValueOrDefault("ID", ""))) :
                    ("404 Not Found", "Not Found");

                var bytes = Encoding.UTF8.GetBytes(text);
                // Every response closes the connection, so the persistent connections that
                // HTTP/1.1 uses by default are never kept.
                var head = $"HTTP/1.1 {status}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
                stream.Write(Encoding.ASCII.GetBytes(head));
                stream.Write(bytes);
            }
        }
        catch (Exception e) { Console.Error.WriteLine($"connection error: {e.Message}"); }
    }

    static Dictionary<string, string> ParseForm(string body)
    {
        var form = new Dictionary<string, string>();
        foreach (var pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            form[WebUtility.UrlDecode(kv[0])] = WebUtility.UrlDecode(kv.Length > 1 ? kv[1] : "");
        }
        return form;
    }

    string Clocking(Dictionary<string, string> form)
    {
        var fields = ClockFields.Select(f => $"{f}={Decrypt(form.GetValueOrDefault(f, ""))}");
        var line = $"CLOCKING {string.Join(' ', fields)} nProject={form.GetValueOrDefault("nProject", "")}";
        lock (recordLock)
        {
            Console.WriteLine(line);
            File.AppendAllText(recordFile, line + Environment.NewLine);
        }
        return ";;;" + Encrypt("OK") + ";;;";
    }

    string Setup(string id)
    {
        foreach (var line in File.ReadLines(dataFile))
        {
            if (line.Trim().Length == 0 || line.StartsWith('#')) continue;
            var f = line.Split('|');
            if (f[0].Trim() == id.Trim())
                return ";;;" + string.Join(":::", f.Skip(1).Concat(Enumerable.Repeat("", 16)).Take(16)) + ";;;";
        }
        return ";;;;;;";
    }

    Aes NewAes()
    {
        var aes = Aes.Create();
        aes.Key = Encoding.UTF8.GetBytes(key);
        return aes;
    }

    // ASCII text padded with NULs to a multiple of 32 bytes (at least 32), AES-ECB without padding, uppercase hex.
    public string Encrypt(string text)
    {
        var data = Encoding.UTF8.GetBytes(text);
        Array.Resize(ref data, Math.Max(32, (data.Length + 31) / 32 * 32));
        using var aes = NewAes();
        return Convert.ToHexString(aes.EncryptEcb(data, PaddingMode.None));
    }

    public string Decrypt(string hex)
    {
        using var aes = NewAes();
        var data = aes.DecryptEcb(Convert.FromHexString(hex), PaddingMode.None);
        return Encoding.UTF8.GetString(data).TrimEnd('\0');
    }
}

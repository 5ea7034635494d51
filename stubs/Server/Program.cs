// Stand-in for the customer's GPS service and the registration service: command-line entry point.
namespace Server;

public static class Program
{
    public static void Main(string[] args)
    {
        string Setting(string name, string env, string def)
        {
            int i = Array.IndexOf(args, "--" + name);
            if (i >= 0 && i + 1 < args.Length) return args[i + 1];
            return Environment.GetEnvironmentVariable(env) is { Length: > 0 } v ? v : def;
        }

        int port = int.Parse(Setting("port", "SERVER_PORT", "8090"));
        string key = Setting("key", "SERVER_KEY", "REPLACE_WITH_32_CHAR_SHARED_KEY_");
        string data = Setting("data", "SERVER_DATA", Path.Combine(AppContext.BaseDirectory, "customers.txt"));
        string record = Setting("record", "SERVER_RECORD", "clockings.txt");

        var server = new GpsServer(port, key, data, record);
        server.Start();
        Console.WriteLine($"Server listening on 127.0.0.1:{server.Port} (key {key[..Math.Min(4, key.Length)]}..., data {data}, record {record})");

        var done = new ManualResetEvent(false);
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
        done.WaitOne();
        server.Stop();
    }
}

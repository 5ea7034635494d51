/*
 * Runs the 1.37 app in-process on a console phone beside a GpsServer, for xUnit tests. One static
 * server is shared by every test. Each Phone37 resets the shared phone settings and the server's
 * record file before starting the app, so tests run one at a time. Do feeds typed commands and
 * returns the screen output, and Clockings reads what the server recorded.
 */
using System;
using System.IO;
using System.Linq;
using Phone;
using Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Forms.Tests
{
    /// <summary>1.37 on its phone stand-in, driven by typed commands, beside an in-process server.</summary>
    public class Phone37
    {
        public const string Key = "REPLACE_WITH_32_CHAR_SHARED_KEY_";
        public static readonly string Record = Path.GetTempFileName();
        public static readonly string Qr = Path.Combine(AppContext.BaseDirectory, "data", "WAND-0042.png");
        static GpsServer s_server;
        /// <summary>
        /// Static initializers run in text order, so Key and Record are set before StartServer uses
        /// them. The stored port lets RestartServer start a new server on the same number.
        /// </summary>
        static int s_nPort = StartServer(0);
        public readonly StringWriter Out = new StringWriter();
        public Screen Screen;

        static int StartServer(int nPort, string szKey = Key)
        {
            s_server = new GpsServer(nPort, szKey, Path.Combine(AppContext.BaseDirectory, "customers.txt"), Record);
            s_server.Start();
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + s_server.Port);
            return s_server.Port;
        }

        public static void StopServer() => s_server.Stop();
        public static void RestartServer(string szKey = Key) => StartServer(s_nPort, szKey);

        /// <summary>A phone with a fresh data folder, or the given one.</summary>
        public Phone37(string szData = null)
        {
            PhoneSettings.DataFolder = szData ?? Directory.CreateTempSubdirectory().FullName;
            PhoneSettings.CameraPicture = Qr;
            PhoneSettings.Gps = "51.5 -0.12";
            // Emptying the record file leaves Clockings with only this phone's lines.
            File.WriteAllText(Record, "");
            Screen = FormsHost.FormsPhone.Start(Out);
            Screen.Show();
        }

        /// <summary>Runs the typed lines; gives what the screen printed for them.</summary>
        public string Do(params string[] lines)
        {
            Out.GetStringBuilder().Clear();
            foreach (string szLine in lines)
                Screen.Run(szLine);
            return Out.ToString();
        }

        /// <summary>Imports a customer from the fresh phone's import page.</summary>
        public Phone37 Imported(string szID = "1001")
        {
            // If the import message is missing, the assertion fails and shows the screen output as
            // its message.
            string szOut = Do("type tbID " + szID, "enter tbID"); Assert.True(szOut.Contains("imported successfully"), szOut);
            return this;
        }

        public static string[] Clockings() => File.ReadAllLines(Record).Where(l => l.StartsWith("CLOCKING")).ToArray();
    }
}

// Tests of 1.40 (001) on the MAUI phone stand-in, one a job of PLAN.md, then the rules the jobs rest on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Camera.MAUI;
using LocationClock.Views;
using MauiHost;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Phone;
using Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Maui.Tests
{
    /// <summary>The phone is driven by the typed commands; one GPS/registration server serves all tests.</summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The default server's key; Job3 starts a second server on 1.37's key to get a refused
        /// reply.
        /// </summary>
        const string Key = "REPLACE_WITH_32_BYTE_SECRET_KEY!";
        /// <summary>
        /// Every server, including the restarted ones, appends its clockings to this one temp file,
        /// so each test counts only the lines after m_nSeen.
        /// </summary>
        static readonly string s_record = Path.GetTempFileName();
        /// <summary>
        /// Starts on port 0 when the class is first used; StartServer reads the port actually used
        /// back from server.Port for the proxy setting.
        /// </summary>
        static GpsServer s_server = StartServer(0);
        static readonly string Wand = Path.Combine(AppContext.BaseDirectory, "data", "WAND-0042.png");
        static readonly string Blank = Path.Combine(AppContext.BaseDirectory, "data", "blank.png");

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own data folder, and
        /// Dispose deletes it.
        /// </summary>
        readonly string m_szFolder = Path.Combine(Path.GetTempPath(), "maui-tests-" + Guid.NewGuid());
        /// <summary>
        /// Taken when the instance is built, before the test sends anything, so lines from earlier
        /// tests are skipped.
        /// </summary>
        readonly int m_nSeen = File.ReadAllLines(s_record).Length;
        Screen m_screen;
        StringWriter m_out;

        static GpsServer StartServer(int port, string szKey = Key)
        {
            GpsServer server = new GpsServer(port, szKey, Path.Combine(AppContext.BaseDirectory, "customers.txt"), s_record);
            server.Start();
            // Every request of the app goes through this proxy setting, read on the first request.
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + server.Port);
            return server;
        }

        public void Dispose()
        {
            // Deletes recursively, since the app writes its own files into the folder.
            Directory.Delete(m_szFolder, true);
        }

        /// <summary>Starts (or restarts) the app on this test's data folder; returns the first screen.</summary>
        string Start()
        {
            // Set before MauiPhone.Start, so a restart of the same test reuses the same folder and
            // settings.
            PhoneSettings.DataFolder = m_szFolder;
            Directory.CreateDirectory(m_szFolder);
            // No picture and no fix by default; each test turns on only what it needs, and Start
            // clears them again.
            PhoneSettings.CameraPicture = "";
            PhoneSettings.Gps = "off";
            m_out = new StringWriter();
            m_screen = MauiPhone.Start(m_out);
            m_screen.Show();
            return m_out.ToString();
        }

        /// <summary>Carries out typed commands; returns what they printed.</summary>
        string Run(params string[] lines)
        {
            // Cleared so that only the output of these commands is returned.
            m_out.GetStringBuilder().Clear();
            foreach (string szLine in lines)
                m_screen.Run(szLine);
            return m_out.ToString();
        }

        string[] Clockings() => File.ReadAllLines(s_record).Skip(m_nSeen).ToArray();

        /// <summary>A fresh phone with customer settings imported on home's import page.</summary>
        void StartImported(string szCustomer, string szUnit = "42")
        {
            Start();
            // "enter tbID" submits the ID from the keyboard, with no tap on btnSave.
            Assert.Contains("imported successfully", Run("type tbID " + szCustomer, "enter tbID"));
            Run("type tbUnit " + szUnit);
        }

        string OpenSettings(string szPIN) => Run("tab About", "tap btnSetting", "type tbPIN " + szPIN, "tap btnLogin");

        static void WithServerStopped(Action act)
        {
            // The old port is kept so that the replacement listens where http_proxy already
            // points; the finally restarts even if act throws.
            int port = s_server.Port;
            s_server.Stop();
            try { act(); }
            finally { s_server = StartServer(port); }
        }

        void WriteLegacyStore(Dictionary<string, object> properties)
        {
            // Writes what stands for a 1.37 property store: a string-to-object dictionary written
            // by DataContractSerializer as binary XML into PropertyStore.forms in the data folder.
            using (FileStream fs = File.Create(Path.Combine(m_szFolder, "PropertyStore.forms")))
            using (XmlDictionaryWriter writer = XmlDictionaryWriter.CreateBinaryWriter(fs))
                new DataContractSerializer(typeof(Dictionary<string, object>)).WriteObject(writer, properties);
        }

        [Fact]
        public void Job1_FreshStartOpensImportOverHome()
        {
            string szScreen = Start();
            Assert.StartsWith("[*Home | About] import", szScreen);
            // Before any import the company shows the default name.
            Assert.Contains("lblCompany: sytaVan Ltd", szScreen);
            Assert.StartsWith("[*Home | About] home", Run("tap btnCancel"));
        }

        [Fact]
        public void Job1_TakesOver137SettingsOnlyWhileNoServerIsSaved()
        {
            // The folder must exist before the store file is written, and here that happens before
            // Start.
            Directory.CreateDirectory(m_szFolder);
            WriteLegacyStore(new Dictionary<string, object> { ["IPAddress"] = "127.0.0.1:8090", ["Name"] = "Old Co", ["Unit"] = "42", ["PIN"] = "1234", ["Method"] = "1" });
            string szScreen = Start();
            Assert.StartsWith("[*Home | About] home", szScreen);
            Assert.Contains("lblCompany: Old Co", szScreen);
            Assert.Contains("tbUnit: 42", szScreen);
            // The old Method "1" is carried over as QR Code.
            Assert.Contains("cbMethod: QR Code", OpenSettings("1234"));

            // From then on 1.40 keeps its own Preferences: a later 1.37 store is not read.
            WriteLegacyStore(new Dictionary<string, object> { ["IPAddress"] = "127.0.0.1:1", ["Name"] = "Newer Co" });
            // Start is run again on the same folder: the newer store is ignored because a server
            // is now saved in Preferences.
            Assert.Contains("lblCompany: Old Co", Start());
        }

        [Fact]
        public void Job2_ImportsByCustomerId()
        {
            Start();
            // Start is called again afterwards so that the import page is back on top for the
            // unknown-ID check.
            WithServerStopped(() => Assert.Contains("ALERT Communications Problem: Customer server not found", Run("type tbID 2002", "tap btnSave")));
            Start();
            string szOut = Run("type tbID 9999", "tap btnSave");
            Assert.Contains("ALERT Customer ID: This customer ID is not recognised [Close]", szOut);
            // After the unknown-ID alert, Home is shown.
            Assert.Contains("] home", szOut);

            szOut = Run("tab About", "tap btnImport", "type tbID 2002", "enter tbID");
            Assert.Contains("ALERT Customer ID: Customer settings imported successfully [Close]", szOut);
            Assert.Contains("lblCompany: Acme Cleaning", szOut);
            Assert.Equal(Color.FromArgb("#336699"), m_screen.Tabs().BarBackgroundColor);
            Assert.Contains("lblText: Scan the QR code at your site", Run("tab Home"));
            // Customer 2002's PIN is 4321, and its settings show the server address the import
            // saved.
            Assert.Contains("tbIP: 127.0.0.1:8090", OpenSettings("4321"));
            // Cancel on settings and then on the import page both lead back to the About page.
            Assert.Contains("] AboutPage", Run("tap btnCancel", "tap btnImport", "tap btnCancel"));
        }

        [Fact]
        public void Job3_BothSendsCodeAndFixOrBlankLocation()
        {
            StartImported("1001");
            // Both a code picture and a fix are set, so the Both method has everything to send.
            Run("camera " + Wand, "gps 51.5 -0.12");
            Assert.Contains("Clocked In successfully", Run("tap btnClockIn"));
            Run("gps off", "tap btnClockOut");
            string[] sent = Clockings();
            Assert.Equal(2, sent.Length);
            Assert.Contains("wandID=WAND-0042 buttonID=42 direction=In latitude=51.5 longitude=-0.12", sent[0]);
            Assert.Contains("appid=1.40 - ", sent[0]);
            // With GPS off, Both still sends the code with a blank location instead of alerting,
            // unlike Geolocation in Job5.
            Assert.Contains("wandID=WAND-0042 buttonID=42 direction=Out latitude=  longitude=  geotime=  ", sent[1]);

            // An ID typed with a space keeps its identifier from one clocking to the next.
            Run("type tbUnit  42", "tap btnClockIn");
            // Taken after the first clocking with the spaced ID, so the next one must reuse it
            // rather than make a new identifier.
            string szUnique = LocationClock.App.m_szUnique;
            Run("tap btnClockIn");
            Assert.Equal(szUnique, LocationClock.App.m_szUnique);

            // A reply that isn't OK (a server on 1.37's key) reports nothing but frees the buttons.
            string szOut = "";
            int port = s_server.Port;
            WithServerStopped(() =>
            {
                // The other-key server takes the same port; stopping it in the finally leaves the
                // port free for WithServerStopped to restart the default server.
                GpsServer other = StartServer(port, "REPLACE_WITH_32_CHAR_SHARED_KEY_");
                try { szOut = Run("tap btnClockIn"); }
                finally { other.Stop(); }
            });
            Assert.DoesNotContain("Clocked In successfully", szOut);
            Assert.DoesNotContain("(disabled)", szOut);
        }

        [Fact]
        public void Job4_QrCodeSendsBlankLocationAndBackSendsNothing()
        {
            StartImported("2002");
            // The blank picture gives no code, so the QR reader stays open and nothing is sent.
            Assert.Contains("] QRReader", Run("camera " + Blank, "gps 51.5 -0.12", "tap btnClockIn"));
            // Back from the reader returns home without sending and without leaving the clock
            // buttons disabled.
            string szOut = Run("tap btnBack");
            Assert.Contains("] home", szOut);
            Assert.DoesNotContain("(disabled)", szOut);
            Assert.Empty(Clockings());

            Run("camera " + Wand, "tap btnClockOut");
            // The QR Code method sends the code with a blank location even though a fix is set.
            Assert.Contains("wandID=WAND-0042 buttonID=42 direction=Out latitude=  longitude=  geotime=  ", Assert.Single(Clockings()));
        }

        [Fact]
        public void Job5_GeolocationSendsFixWithoutCode()
        {
            StartImported("1001");
            OpenSettings("1234");
            // The camera holds a code, but Geolocation sends only the fix.
            Run("pick cbMethod Geolocation", "tap btnBack", "tab Home", "camera " + Wand, "gps 51.5 -0.12", "tap btnClockIn");
            Assert.Contains("wandID=  buttonID=42 direction=In latitude=51.5 longitude=-0.12", Assert.Single(Clockings()));
            Assert.Contains("ALERT Clock In / Out: Failed to get location [Close]", Run("gps off", "tap btnClockIn"));
            Assert.Single(Clockings());
        }

        [Fact]
        public void Job6_EmptyStaffIdIsRefused()
        {
            StartImported("1001");
            // "type tbUnit" with no text empties the Staff ID.
            string szOut = Run("type tbUnit", "tap btnClockIn");
            Assert.Contains("ALERT Clock In / Out: Please fill in your Staff ID before using this feature [Close]", szOut);
            Assert.DoesNotContain("(disabled)", szOut);
            Assert.Empty(Clockings());
        }

        [Fact]
        public void Job7_UnsentClockingIsQueuedAndSentAfterTheNextOne()
        {
            StartImported("2002");
            Run("camera " + Wand);
            // The failed clocking stays only in App.fds; nothing reaches the record.
            WithServerStopped(() => Assert.Contains("ALERT Send Failure: ", Run("tap btnClockIn")));
            Assert.Single(LocationClock.App.fds);
            Assert.Empty(Clockings());

            // Restarting reloads the queue from Preferences. CameraPicture is set after Start
            // because Start clears it.
            Start();
            PhoneSettings.CameraPicture = Wand;
            Run("tap btnClockOut");
            string[] sent = Clockings();
            Assert.Equal(2, sent.Length);
            // The new clocking is sent first and the queued one after it.
            Assert.Contains("direction=Out", sent[0]);
            Assert.Contains("direction=In", sent[1]);
            Assert.Contains("rotaid=01", sent[1]);
            Assert.Empty(LocationClock.App.fds);
            // The "?" default tells a missing key apart from the empty string saved when the queue
            // has been emptied.
            Assert.Equal("", Preferences.Default.Get("FailData", "?"));
        }

        [Fact]
        public void Job8_AboutShowsVersionAndLeadsToPinAndImport()
        {
            Start();
            string szOut = Run("tab About");
            Assert.Contains("lblVer: 1.40", szOut);
            Assert.Contains("lblCompany: sytaVan Ltd", szOut);
            Assert.Contains("Image img: shown", szOut);
            Assert.Contains("] PIN", Run("tap btnSetting"));
            Assert.Contains("] import", Run("tap btnBack", "tap btnImport"));
        }

        [Fact]
        public void Job9_PinOpensSettingsOrClosesWhenWrong()
        {
            StartImported("1001");
            string szOut = OpenSettings("4321");
            Assert.Contains("ALERT PIN Authority: PIN incorrect [OK]", szOut);
            // Checks the last screen line, the one starting with "[", since the alert text comes
            // before it.
            Assert.EndsWith("] AboutPage", szOut.Split('\n').Last(l => l.StartsWith("[")).Trim());
            Assert.Contains("] settings", OpenSettings("1234"));
        }

        [Fact]
        public void Job10_SettingsSaveOrBackLeavesThem()
        {
            StartImported("1001");
            string szOut = OpenSettings("1234");
            // Unlike 1.37, the saved PIN is shown masked.
            foreach (string szShown in new[] { "tbIP: 127.0.0.1:8090", "tbProduct: 1", "tbTimeOut: 300", "cbMethod: Both", "tbPIN: ****" })
                Assert.Contains(szShown, szOut);
            // Back saves these values.
            Run("type tbProduct 9", "type tbTimeOut 60", "pick cbMethod QR Code", "type tbPIN 5555", "tap btnBack");
            // 77 is typed and then cancelled, so the reopened page must still show 9.
            Run("type tbProduct 77", "tap btnCancel");
            szOut = OpenSettings("5555");
            foreach (string szShown in new[] { "tbProduct: 9", "tbTimeOut: 60", "cbMethod: QR Code" })
                Assert.Contains(szShown, szOut);
            // The saved project is also checked directly in Preferences.
            Assert.Equal("9", Preferences.Default.Get("Project", ""));
        }

        [Fact]
        public void Job11_SettingsSurviveRestart()
        {
            StartImported("2002", "77");
            // "quit" ends the app; Start then relaunches it on the same m_szFolder.
            Run("camera " + Wand, "tap btnClockIn", "quit");
            string szScreen = Start();
            Assert.StartsWith("[*Home | About] home", szScreen);
            Assert.Contains("lblCompany: Acme Cleaning", szScreen);
            Assert.Contains("tbUnit: 77", szScreen);
            // Customer 2002's QR Code method survives the restart.
            Assert.Contains("cbMethod: QR Code", OpenSettings("4321"));
        }

        [Fact]
        public void QrReaderHandsBackOneResultPerVisit()
        {
            StartImported("2002");
            Run("tap btnClockIn");
            // With no picture set, the clock-in leaves the QR reader on top.
            QRReader reader = (QRReader)m_screen.Top();
            CameraView camera = reader.FindByName<CameraView>("cameraView");
            PhoneSettings.CameraPicture = Wand;
            // The camera reports the code twice before the page closes, then Back is tapped late.
            camera.StartCameraAsync();
            camera.StartCameraAsync();
            // RunPending runs the queued work for up to 10 seconds, so both scan results are
            // handled before Back is tapped.
            m_screen.Loop.RunPending(TimeSpan.FromSeconds(10));
            ((IButtonController)reader.FindByName<Button>("btnBack")).SendClicked();
            m_screen.Loop.RunPending(TimeSpan.FromSeconds(10));
            // Two scans and a late Back still give exactly one clocking, and the phone ends on
            // home.
            Assert.Single(Clockings());
            Assert.Contains("] home", Run("show"));
        }
    }
}

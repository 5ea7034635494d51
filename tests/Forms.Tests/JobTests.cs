/*
 * Drives the 1.37 app through Phone37, whose Do carries out typed commands (tab, tap, type, pick,
 * gps, camera, quit) and returns what they printed. Each job checks up to three things: the screen
 * and alert text, the values saved in Application.Current.Properties, and the clocking lines the
 * server recorded, read back through Phone37.Clockings. StopServer and RestartServer are static,
 * so every test that stops the server restarts it in a finally block; otherwise a failed assertion
 * would leave later tests with no server, or with one on the wrong key.
 */
using System.Linq;
using LocationClock;
using Xamarin.Forms;
using Xunit;

namespace Forms.Tests
{
    /// <summary>PLAN.md's jobs, one test each, as a user types them on 1.37.</summary>
    public class JobTests
    {
        /// <summary>
        /// Reads the saved value, not the shown one, so a wrong key throws KeyNotFoundException
        /// rather than returning null.
        /// </summary>
        static object Stored(string szKey) => Application.Current.Properties[szKey];

        [Fact]
        public void Job1_FreshStartOpensImportOverHome()
        {
            Phone37 phone = new Phone37();
            // On a fresh start the import page sits over Home, and cancelling it leaves Home
            // showing.
            Assert.StartsWith("[*Home | About] import", phone.Out.ToString());
            Assert.StartsWith("[*Home | About] home", phone.Do("tap btnCancel"));
        }

        [Fact]
        public void Job2_ImportByCustomerId()
        {
            Phone37 phone = new Phone37();
            // An unknown ID gives an alert and stores nothing, so the later import through About
            // starts clean.
            Assert.Contains("ALERT Customer ID: This customer ID is not recognised", phone.Do("type tbID 9999", "tap btnSave"));
            string szOut = phone.Do("tab About", "tap btnImport", "type tbID 2002", "tap btnSave");
            Assert.Contains("ALERT Customer ID: Customer settings imported successfully", szOut);
            Assert.Contains("Span lblCompany: Acme Cleaning", szOut);
            szOut = phone.Do("tab Home");
            Assert.Contains("Label lblCompany: Acme Cleaning", szOut);
            Assert.Contains("Label lblText: Scan the QR code at your site", szOut);
            Assert.Equal(Color.FromHex("#336699"), ((TabbedPage)Application.Current.MainPage).BarBackgroundColor);
            // Select(Stored) keeps the order of the key array, so each expected value lines up
            // with its key; for example "Method" is stored as "1", the number RuleTests shows for
            // "QR Code".
            Assert.Equal(new object[] { "127.0.0.1:8090", "7", "120", "1", "4321", "#B22222" }, new[] { "IPAddress", "Project", "TimeOut", "Method", "PIN", "OutColour" }.Select(Stored));

            // No ID is typed for this import; the assertion needs only the server to be down, and
            // the finally restores it even if that fails.
            Phone37.StopServer();
            try
            {
                Assert.Contains("ALERT Communications Problem: Customer server not found", phone.Do("tab About", "tap btnImport", "tap btnSave"));
            }
            finally { Phone37.RestartServer(); }
        }

        [Fact]
        public void Job3_BothSendsCodeAndFix()
        {
            Phone37 phone = new Phone37().Imported();
            // With the Both method, the In clocking carries the code and the fix, and the success
            // text repeats both.
            Assert.Contains("Scanned Barcode: WAND-0042 / Latitude: 51.5, Longitude: -0.12 / Sent successfully", phone.Do("type tbUnit 42", "tap btnClockIn"));
            phone.Do("gps off", "tap btnClockOut");
            string[] clockings = Phone37.Clockings();
            Assert.Contains("wandID=WAND-0042 buttonID=42 direction=In latitude=51.5 longitude=-0.12", clockings[0]);
            // After "gps off" the Out clocking still carries the code, with latitude, longitude
            // and geotime left blank.
            Assert.Contains("wandID=WAND-0042 buttonID=42 direction=Out latitude=  longitude=  geotime=  appid=1.37 - ", clockings[1]);

            // A reply that isn't OK (a server on 1.40's key) reports nothing but frees the buttons.
            Phone37.StopServer();
            // The finally swaps back to a default-key server so later tests are not left talking
            // to this one.
            Phone37.RestartServer("REPLACE_WITH_32_BYTE_SECRET_KEY!");
            string szOut;
            try { szOut = phone.Do("tap btnClockIn"); }
            finally { Phone37.StopServer(); Phone37.RestartServer(); }
            Assert.DoesNotContain("Sent successfully", szOut);
            // No "(disabled)" in the output shows the clock buttons were re-enabled after the
            // reply was refused.
            Assert.DoesNotContain("(disabled)", szOut);
        }

        [Fact]
        public void Job4_QrCodeSendsCodeWithoutFix()
        {
            Phone37 phone = new Phone37().Imported("2002");
            phone.Do("type tbUnit 42", "tap btnClockIn");
            // Customer 2002 imports the QR Code method, so the location fields are sent blank.
            Assert.Contains("wandID=WAND-0042 buttonID=42 direction=In latitude=  longitude=  geotime=  appid=1.37 - ", Phone37.Clockings().Single());
            // With no code read, clocking out sends nothing and still frees the buttons, as the
            // Single count confirms.
            Assert.DoesNotContain("(disabled)", phone.Do("camera none", "tap btnClockOut"));
            Assert.Single(Phone37.Clockings());
        }

        [Fact]
        public void Job5_GeolocationSendsFixWithoutCode()
        {
            Phone37 phone = new Phone37().Imported();
            // Settings sit behind PIN 1234 for this customer, and switching to Geolocation takes
            // effect for the next clocking.
            phone.Do("tab About", "tap btnSetting", "type tbPIN 1234", "tap btnLogin", "pick cbMethod Geolocation", "tap btnBack", "tab Home", "type tbUnit 42", "tap btnClockIn");
            // Geolocation sends the fix without a code, so wandID is blank.
            Assert.Contains("wandID=  buttonID=42 direction=In latitude=51.5 longitude=-0.12", Phone37.Clockings().Single());
            // With GPS off, Geolocation alerts instead of sending a blank location, unlike Both in
            // Job3.
            Assert.Contains("ALERT Clock In / Out: Failed to get location [Close]", phone.Do("gps off", "tap btnClockOut"));
            Assert.Single(Phone37.Clockings());
        }

        [Fact]
        public void Job6_EmptyStaffIdIsRefused()
        {
            Phone37 phone = new Phone37().Imported();
            // tbUnit is never typed, so the Staff ID check refuses the clocking before anything is
            // sent.
            Assert.Contains("ALERT Clock In / Out: Please fill in your Staff ID before using this feature [Close]", phone.Do("tap btnClockIn"));
            Assert.Empty(Phone37.Clockings());
        }

        [Fact]
        public void Job7_FailedClockingIsQueuedAndSentLater()
        {
            Phone37 phone = new Phone37().Imported();
            Phone37.StopServer();
            string szOut;
            // With the server down the clocking fails; the finally restarts the server before the
            // queue is checked.
            try { szOut = phone.Do("type tbUnit 42", "tap btnClockIn"); }
            finally { Phone37.RestartServer(); }
            Assert.Contains("ALERT Send Failure: ", szOut);
            // The queue is saved as entries each ending in "+++", the format RuleTests loads and
            // saves.
            Assert.EndsWith("+++", (string)Stored("FailData"));

            // The next clocking is sent first and the queued one after it, so Out is at index 0
            // and In at 1, and the saved queue ends empty.
            phone.Do("tap btnClockOut");
            string[] clockings = Phone37.Clockings();
            Assert.Contains("direction=Out", clockings[0]);
            Assert.Contains("direction=In", clockings[1]);
            Assert.EndsWith("rotaid=01 nProject=1", clockings[1]);
            Assert.Equal("", Stored("FailData"));
        }

        [Fact]
        public void Job8_AboutShowsVersionAndLeadsOn()
        {
            Phone37 phone = new Phone37().Imported("2002");
            string szOut = phone.Do("tab About");
            Assert.Contains("Image img: shown", szOut);
            Assert.Contains("Span lblVer: 1.37", szOut);
            Assert.Contains("Span lblCompany: Acme Cleaning", szOut);
            // btnSetting leads to the PIN page, not straight to settings.
            Assert.StartsWith("[Home | *About] PIN", phone.Do("tap btnSetting"));
            // Back from the PIN page returns to About, from which btnImport opens the import page.
            Assert.Contains("[Home | *About] import", phone.Do("tap btnBack", "tap btnImport"));
        }

        [Fact]
        public void Job9_PinGuardsSettings()
        {
            Phone37 phone = new Phone37().Imported();
            string szOut = phone.Do("tab About", "tap btnSetting", "type tbPIN 0000", "tap btnLogin");
            // A wrong PIN alerts and returns to the About page without opening settings.
            Assert.Contains("ALERT PIN Authority: PIN incorrect [OK]\n[Home | *About] AboutPage", szOut);
            Assert.Contains("[Home | *About] settings", phone.Do("tap btnSetting", "type tbPIN 1234", "tap btnLogin"));
        }

        [Fact]
        public void Job10_SettingsSaveOrGoBack()
        {
            Phone37 phone = new Phone37().Imported();
            string[] open = { "tab About", "tap btnSetting", "type tbPIN 1234", "tap btnLogin" };
            string szOut = phone.Do(open);
            // 1.37 shows the saved PIN in plain text in tbPIN.
            Assert.Contains("Entry tbIP: 127.0.0.1:8090\n  Entry tbProduct: 1\n  Entry tbTimeOut: 300\n  Picker cbMethod: Both [Geolocation|QR Code|Both]\n  Entry tbPIN: 1234", szOut);

            // Cancel throws the typed product and method away, so reopening still shows the saved
            // values.
            phone.Do("type tbProduct 9", "pick cbMethod QR Code", "tap btnCancel");
            // Skip(1) drops "tab About", because the About tab is already showing after the
            // cancel.
            Assert.Contains("Entry tbProduct: 1\n  Entry tbTimeOut: 300\n  Picker cbMethod: Both", phone.Do(open.Skip(1).ToArray()));

            // Back saves every field; picking "QR Code" is stored as Method "1".
            phone.Do("type tbIP 127.0.0.1:1", "type tbProduct 9", "type tbTimeOut 60", "pick cbMethod QR Code", "type tbPIN 5555", "tap btnBack");
            Assert.Equal(new object[] { "127.0.0.1:1", "9", "60", "1", "5555" }, new[] { "IPAddress", "Project", "TimeOut", "Method", "PIN" }.Select(Stored));
            // Saving also updates the in-memory project number, not just the stored property.
            Assert.Equal(9, App.mp.m_nProject);
        }

        [Fact]
        public void Job11_SettingsAndQueueSurviveRestart()
        {
            Phone37 phone = new Phone37().Imported("2002");
            Phone37.StopServer();
            try { phone.Do("type tbUnit 42", "tap btnClockIn", "quit"); }
            finally { Phone37.RestartServer(); }

            // A new Phone37 on the same data folder stands for a restart, so it must find the
            // settings and the queue saved by the quit.
            string szOut = new Phone37(Phone.PhoneSettings.DataFolder).Out.ToString();
            // After a restart with settings imported, Home opens directly, with no import page on
            // top, and the Staff ID is kept.
            Assert.StartsWith("[*Home | About] home\n  Label lblCompany: Acme Cleaning\n  Entry tbUnit: 42", szOut);
            // The unsent clocking from before the quit is reloaded into App.fds.
            Assert.Single(App.fds);
        }
    }
}

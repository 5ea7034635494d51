/*
 * Loads the app's saved settings at start-up, copying legacy properties into Preferences once, and
 * builds the tabbed main page. It also talks to a web service over HTTP POST.
 * CallServerFunctionRetry posts a function name and its query to the service, takes the text
 * between the first two ";;;" markers, optionally decrypts it with the AES routines here, and
 * passes it to a success or failure callback. Requests saved in the static fds queue are stored as
 * "+++"-terminated text. SendFailData resends the head entry, and HandleClock removes it and sends
 * the next, so the queue drains one request at a time. getReturnedRows splits response text into
 * rows and cells.
 */
using LocationClock.Views;
using Microsoft.Maui.Controls;
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace LocationClock
{
    public partial class App : Application
    {
        /// <summary>
        /// Single instance, set in the constructor before any settings are parsed. The
        /// constructor's own mp.Int32Parse calls and the static SetMainPage rely on it already
        /// being assigned.
        /// </summary>
        public static App mp = null;
        public static string m_szServiceVer = "";
        public static LocationClock.Views.home ip;
        public static List<string> szAreaRows;
        /// <summary>
        /// Queue of saved requests, created in the constructor and filled by LoadFailData. Index 0
        /// is always the next entry to resend.
        /// </summary>
        public static List<FailData> fds;
        /// <summary>
        /// Set from the "Unique" preference, or by CreateUniqueIdentifier, which also saves it.
        /// </summary>
        public static string m_szUnique = "";
        /// <summary>
        /// The default values below stay in force when the matching preference key is absent.
        /// </summary>
        public int m_nMaximised = 0;
        public string m_szName = "sytaVan Ltd";
        public string m_szColour = "#CCCCCC";
        public string m_szImage = "";
        public string m_szface = "";
        public string m_szvoice = "";
        public string m_szspeech = "";
        public string m_szfront = "";
        public string m_szincolour = "";
        public string m_szoutcolour = "";
        public string m_szfrontimage = "";
        public string m_szfronttext = "";
        public string m_szServer = "";
        public string m_szLastUser = "";
        public string m_szID = "1.40";
        /// <summary>
        /// Sent to the server as nProject on every call made through CallServerFunctionRetry.
        /// </summary>
        public int m_nProject = 1;
        public string m_szUnit = "";
        public int m_nMethod = 2;
        /// <summary>
        /// Becomes 0 if the stored "TimeOut" text is not a valid integer, because Int32Parse
        /// returns 0 on failure.
        /// </summary>
        public int m_nTimeOut = 300;
        public string m_szPIN = "0000";
        /// <summary>
        /// Filled from the ";;;"-terminated "Areas" preference, with empty entries skipped.
        /// </summary>
        public List<string> selectedAreas = new List<string>();
        public string szLogID = "0";
        public string m_szPanic = "False";
        public int m_nDefaultWidth = 1024;
        public int m_nDefaultHeight = 800;
        /// <summary>
        /// Work here runs in a fixed order. mp is set first, then legacy settings are migrated,
        /// preferences are read, the fail queue is loaded, and finally the main page is built from
        /// the loaded colour.
        /// </summary>
        public App()
        {
            InitializeComponent();
            // Replaces any list from an earlier instance, because fds is static.
            fds = new List<FailData>();
            mp = this;
            // Migrate from Xamarin.Forms.Application.Current.Properties to MAUI Preferences
            if (!Preferences.Default.ContainsKey("IPAddress"))
            {
                // The copy runs only while Preferences lacks "IPAddress". Once that key exists,
                // later starts skip the migration even if other legacy keys were never copied.
                // Each key is copied only when present, and the values are cast to string.
                if (LegacyApplication.Current.Properties.ContainsKey("Ver"))
                    Preferences.Set("Ver", (string)LegacyApplication.Current.Properties["Ver"]);
                if (LegacyApplication.Current.Properties.ContainsKey("Areas"))
                    Preferences.Set("Areas", (string)LegacyApplication.Current.Properties["Areas"]);
                if (LegacyApplication.Current.Properties.ContainsKey("IPAddress"))
                    Preferences.Set("IPAddress", (string)LegacyApplication.Current.Properties["IPAddress"]);
                if (LegacyApplication.Current.Properties.ContainsKey("User"))
                    Preferences.Set("User", (string)LegacyApplication.Current.Properties["User"]);
                if (LegacyApplication.Current.Properties.ContainsKey("Project"))
                    Preferences.Set("Project", (string)LegacyApplication.Current.Properties["Project"]);
                if (LegacyApplication.Current.Properties.ContainsKey("Unit"))
                    Preferences.Set("Unit", (string)LegacyApplication.Current.Properties["Unit"]);
                if (LegacyApplication.Current.Properties.ContainsKey("TimeOut"))
                    Preferences.Set("TimeOut", (string)LegacyApplication.Current.Properties["TimeOut"]);
                if (LegacyApplication.Current.Properties.ContainsKey("Method"))
                    Preferences.Set("Method", (string)LegacyApplication.Current.Properties["Method"]);
                if (LegacyApplication.Current.Properties.ContainsKey("PIN"))
                    Preferences.Set("PIN", (string)LegacyApplication.Current.Properties["PIN"]);
                if (LegacyApplication.Current.Properties.ContainsKey("Name"))
                    Preferences.Set("Name", (string)LegacyApplication.Current.Properties["Name"]);
                if (LegacyApplication.Current.Properties.ContainsKey("Colour"))
                    Preferences.Set("Colour", (string)LegacyApplication.Current.Properties["Colour"]);
                if (LegacyApplication.Current.Properties.ContainsKey("Unique"))
                    Preferences.Set("Unique", (string)LegacyApplication.Current.Properties["Unique"]);
                if (LegacyApplication.Current.Properties.ContainsKey("Panic"))
                    Preferences.Set("Panic", (string)LegacyApplication.Current.Properties["Panic"]);
                if (LegacyApplication.Current.Properties.ContainsKey("FaceRecognition"))
                    Preferences.Set("FaceRecognition", (string)LegacyApplication.Current.Properties["FaceRecognition"]);
                if (LegacyApplication.Current.Properties.ContainsKey("VoiceRecognition"))
                    Preferences.Set("VoiceRecognition", (string)LegacyApplication.Current.Properties["VoiceRecognition"]);
                if (LegacyApplication.Current.Properties.ContainsKey("SpeechInterpretation"))
                    Preferences.Set("SpeechInterpretation", (string)LegacyApplication.Current.Properties["SpeechInterpretation"]);
                if (LegacyApplication.Current.Properties.ContainsKey("FrontBackCamera"))
                    Preferences.Set("FrontBackCamera", (string)LegacyApplication.Current.Properties["FrontBackCamera"]);
                if (LegacyApplication.Current.Properties.ContainsKey("InColour"))
                    Preferences.Set("InColour", (string)LegacyApplication.Current.Properties["InColour"]);
                if (LegacyApplication.Current.Properties.ContainsKey("OutColour"))
                    Preferences.Set("OutColour", (string)LegacyApplication.Current.Properties["OutColour"]);
                if (LegacyApplication.Current.Properties.ContainsKey("FrontText"))
                    Preferences.Set("FrontText", (string)LegacyApplication.Current.Properties["FrontText"]);
                if (LegacyApplication.Current.Properties.ContainsKey("Image"))
                    Preferences.Set("Image", (string)LegacyApplication.Current.Properties["Image"]);
                if (LegacyApplication.Current.Properties.ContainsKey("FrontImage"))
                    Preferences.Set("FrontImage", (string)LegacyApplication.Current.Properties["FrontImage"]);
            }

            // Each field is overwritten only when its key exists, so fields whose key is missing
            // keep the defaults declared above.
            if (Preferences.Default.ContainsKey("Ver"))
                m_szServiceVer = Preferences.Default.Get("Ver", "");
            if (Preferences.Default.ContainsKey("Areas"))
            {
                // Each area is terminated by ";;;". For example, "A;;;;;;B;;;" yields A and B,
                // because the empty piece between the two markers is skipped. Text after the last
                // marker is ignored.
                String szAreas = Preferences.Default.Get("Areas", "");
                int front = 0, end = 0;
                while ((end = szAreas.IndexOf(";;;", front)) != -1)
                {
                    if (szAreas.Substring(front, end - front) != null && szAreas.Substring(front, end - front) != "")
                        selectedAreas.Add(szAreas.Substring(front, end - front));
                    // Moves past the three-character marker, so the next search starts at the
                    // following entry.
                    front = end + 3;
                }
            }
            if (Preferences.Default.ContainsKey("IPAddress"))
                m_szServer = Preferences.Default.Get("IPAddress", "");
            if (Preferences.Default.ContainsKey("User"))
                m_szLastUser = Preferences.Default.Get("User", "");
            if (Preferences.Default.ContainsKey("Project"))
                m_nProject = mp.Int32Parse(Preferences.Default.Get("Project", ""));
            if (Preferences.Default.ContainsKey("Unit"))
                m_szUnit = Preferences.Default.Get("Unit", "");
            if (Preferences.Default.ContainsKey("TimeOut"))
                m_nTimeOut = mp.Int32Parse(Preferences.Default.Get("TimeOut", ""));
            if (Preferences.Default.ContainsKey("Method"))
                m_nMethod = mp.Int32Parse(Preferences.Default.Get("Method", ""));
            if (Preferences.Default.ContainsKey("PIN"))
                m_szPIN = Preferences.Default.Get("PIN", "");
            if (Preferences.Default.ContainsKey("Name"))
                m_szName = Preferences.Default.Get("Name", "");
            if (Preferences.Default.ContainsKey("Colour"))
                m_szColour = Preferences.Default.Get("Colour", "");
            if (Preferences.Default.ContainsKey("Unique"))
                m_szUnique = Preferences.Default.Get("Unique", "");
            if (Preferences.Default.ContainsKey("Panic"))
                m_szPanic = Preferences.Default.Get("Panic", "");
            if (Preferences.Default.ContainsKey("FaceRecognition"))
                m_szface = Preferences.Default.Get("FaceRecognition", "");
            if (Preferences.Default.ContainsKey("VoiceRecognition"))
                m_szvoice = Preferences.Default.Get("VoiceRecognition", "");
            if (Preferences.Default.ContainsKey("SpeechInterpretation"))
                m_szspeech = Preferences.Default.Get("SpeechInterpretation", "");
            if (Preferences.Default.ContainsKey("FrontBackCamera"))
                m_szfront = Preferences.Default.Get("FrontBackCamera", "");
            if (Preferences.Default.ContainsKey("InColour"))
                m_szincolour = Preferences.Default.Get("InColour", "");
            if (Preferences.Default.ContainsKey("OutColour"))
                m_szoutcolour = Preferences.Default.Get("OutColour", "");
            if (Preferences.Default.ContainsKey("FrontText"))
                m_szfronttext = Preferences.Default.Get("FrontText", "");
            if (Preferences.Default.ContainsKey("Image"))
                m_szImage = Preferences.Default.Get("Image", "");
            if (Preferences.Default.ContainsKey("FrontImage"))
                m_szfrontimage = Preferences.Default.Get("FrontImage", "");
            // Must run before any call to SendFailData, because it rebuilds fds from the saved
            // "FailData" text.
            LoadFailData();
            // Runs last, so the tab bar uses the colour read from preferences.
            SetMainPage();
        }

        /// <summary>
        /// Hooks Window_Activated onto every window the base class creates.
        /// </summary>
        protected override Window CreateWindow(IActivationState activationState)
        {
            Window window = base.CreateWindow(activationState);
            window.Activated += Window_Activated;
            return window;
        }

        private async void Window_Activated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Returns 0 for any text int.Parse rejects, including null or empty input, so callers
        /// cannot tell a stored 0 from bad data.
        /// </summary>
        public int Int32Parse(string szIn)
        {
            try { return int.Parse(szIn); }
            catch { return 0; }
        }

        /// <summary>
        /// Success callback for a resent request. It assumes the just-finished request is fds[0]
        /// and removes it. With an empty queue, RemoveAt throws. The shortened queue is saved
        /// before the next entry is sent, so a restart resumes from the right place.
        /// </summary>
        public bool HandleClock(string szIn)
        {
            fds.RemoveAt(0);
            SaveFailData();
            if (fds.Count > 0)
            {
                FailData fd = fds[0];
                // Chains to itself as the success handler, so entries are sent strictly one after
                // another rather than all at once.
                CallServerFunctionRetry(fd.function, false, HandleClock, HandleClockFail, true, null);
            }
            return true;
        }

        /// <summary>
        /// Failure callback for queued resends. It leaves fds unchanged, so the failed entry stays
        /// at the head and draining stops until SendFailData is called again.
        /// </summary>
        public bool HandleClockFail(FailData fd)
        {
            return true;
        }

        /// <summary>
        /// Starts draining the queue by sending only the head entry. HandleClock then continues
        /// with the rest as each send succeeds. An empty queue does nothing.
        /// </summary>
        public bool SendFailData()
        {
            if (fds.Count > 0)
            {
                FailData fd = fds[0];
                CallServerFunctionRetry(fd.function, false, HandleClock, HandleClockFail, true, null);
            }
            return true;
        }

        /// <summary>
        /// Stores only each entry's function text, each followed by "+++". Error messages are not
        /// saved. For example, two entries "A" and "B" become "A+++B+++".
        /// </summary>
        public void SaveFailData()
        {
            String szOut = "";
            foreach (FailData fd in fds)
            {
                szOut += fd.function + "+++";
            }
            Preferences.Default.Set("FailData", szOut);
        }

        /// <summary>
        /// Uses the tick count of the local clock as a decimal string, then saves it straight to
        /// the "Unique" preference.
        /// </summary>
        public void CreateUniqueIdentifier()
        {
            m_szUnique = DateTime.Now.Ticks + "";
            Preferences.Default.Set("Unique", m_szUnique);
        }

        /// <summary>
        /// Reverses SaveFailData. Each piece ending in "+++" becomes one FailData holding only its
        /// function text. Any function text that contains "+++" itself is split into several
        /// entries.
        /// </summary>
        public void LoadFailData()
        {
            if (Preferences.Default.ContainsKey("FailData"))
            {
                String szOut = Preferences.Default.Get("FailData", "");
                int front = 0, end = 0;
                // Clears the list so that loading twice does not duplicate entries. When the key
                // is absent, fds is left as it was.
                fds.Clear();
                while ((end = szOut.IndexOf("+++", front)) != -1)
                {
                    String szFunction = szOut.Substring(front, end - front);
                    FailData fd = new FailData();
                    fd.function = szFunction;
                    fds.Add(fd);
                    front = end + 3;
                }
            }
        }

        /// <summary>
        /// Both platforms get the same Home and About tabs, each inside a NavigationPage. Only the
        /// bar styling differs.
        /// </summary>
        public static void SetMainPage()
        {
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                var window = LocationClock.App.Current;
                var tp = new TabbedPage();
                tp.Children.Add(new NavigationPage(new home() { }) { Title = "Home", IconImageSource = "tab_feed.png" });
                tp.Children.Add(new NavigationPage(new AboutPage()) { Title = "About", IconImageSource = "tab_about.png" });
                tp.BarBackgroundColor = Colors.White;
                window.MainPage = tp;
            }
            else
            {
                var window = LocationClock.App.Current;
                var tp = new TabbedPage();
                tp.Children.Add(new NavigationPage(new home() { }) { Title = "Home", IconImageSource = "tab_feed.png" });
                tp.Children.Add(new NavigationPage(new AboutPage()) { Title = "About", IconImageSource = "tab_about.png" });
                // Parses the stored colour text, such as the default "#CCCCCC". It reads mp, so mp
                // must already be set.
                tp.BarBackgroundColor = Color.FromArgb(mp.m_szColour);
                tp.BarTextColor = Colors.White;
                window.MainPage = tp;
            }
        }

        /// <summary>
        /// Turns a hex string into bytes, then AES-decrypts them in ECB mode with the same key
        /// Encrypt uses.
        /// </summary>
        public string Decrypt(string szInput)
        {
            string szKey = "REPLACE_WITH_32_BYTE_SECRET_KEY!";
            int i;
            byte[] Input = new byte[szInput.Length / 2];
            // Reads two characters per byte, so an odd final character is ignored. Only uppercase
            // A–F and 0–9 are read as digits. For example, "4F" gives (79−65+10)·16 + 0... more
            // precisely 4·16 + 15 = 79.
            for (i = 0; i < szInput.Length / 2; i++)
            {
                uint uVal = szInput[i * 2];
                uint uVal1 = szInput[i * 2 + 1];
                uint uVal2 = 0;
                if ((65 <= uVal) && (70 >= uVal)) uVal2 = (uVal - 65 + 10) * 16;
                else if ((48 <= uVal) && (57 >= uVal)) uVal2 = (uVal - 48) * 16;
                else uVal2 = 0;
                if ((65 <= uVal1) && (70 >= uVal1)) uVal2 += (uVal1 - 65 + 10);
                else if ((48 <= uVal1) && (57 >= uVal1)) uVal2 += (uVal1 - 48);
                else uVal2 = 0;
                Input[i] = (byte)(uVal2);
            }
            byte[] output;
            using (Aes myAes = Aes.Create())
            {
                myAes.Mode = CipherMode.ECB;
                myAes.Padding = PaddingMode.Zeros;
                myAes.Key = Encoding.UTF8.GetBytes(szKey);
                // ECB does not use an IV, so this all-zero vector only fills the CreateDecryptor
                // parameter.
                byte[] vector = new byte[16];
                // Get a decryptor that uses the same key and IV as the encryptor.
                MemoryStream msInput = new MemoryStream(Input);
                ICryptoTransform dec = myAes.CreateDecryptor(myAes.Key, vector);
                using (msInput)
                {
                    using (CryptoStream csInput = new CryptoStream(msInput, dec, CryptoStreamMode.Read))
                    {
                        // Ciphertext and plaintext have the same length here, so a buffer the size
                        // of the input is enough. It is then trimmed to the bytes actually read.
                        output = new byte[Input.Length];
                        int readBytes = csInput.ReadAtLeast(output, output.Length, false);

                        output = output.Take(readBytes).ToArray();
                    }
                }
            }
            // PaddingMode.Zeros does not strip padding when decrypting. Trailing zero bytes from
            // the sender therefore come back as NUL characters at the end of the string.
            return Encoding.UTF8.GetString(output);
        }

        /// <summary>
        /// Produces uppercase hex of the AES-ECB ciphertext, two characters per byte. If anything
        /// throws, the exception is swallowed and the result is an empty string.
        /// </summary>
        public static string Encrypt(String Data)
        {
            string szOut = "";
            try
            {
                // pad the data to a multiple of 32, NB: pad with NUL to match server!
                int dataSize = ((Data.Length / 32) * 32) + 32;
                byte[] plainData = new byte[dataSize];
                int i;
                for (i = 0; i < Data.Length; i++)
                {
                    // Keeps only the low 8 bits of each character, so non-Latin-1 text does not
                    // survive the round trip.
                    plainData[i] = (byte)Data[i];
                }
                for (i = Data.Length; i < dataSize; i++) { plainData[i] = 0; }
                string szKey = "REPLACE_WITH_32_BYTE_SECRET_KEY!";
                byte[] encrypted;
                // Create an Aes object
                // with the specified key and IV.
                using (Aes myAes = Aes.Create())
                {
                    myAes.Mode = CipherMode.ECB;
                    myAes.Padding = PaddingMode.Zeros;
                    myAes.Key = Encoding.UTF8.GetBytes(szKey);
                    // Create an encryptor to perform the stream transform.
                    // Create the streams used for encryption.
                    ICryptoTransform encryptor = myAes.CreateEncryptor(myAes.Key, myAes.IV);
                    using (MemoryStream msEncrypt = new MemoryStream())
                    {
                        using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor,    CryptoStreamMode.Write))
                        {
                            csEncrypt.Write(plainData, 0, plainData.Length);
                        }
                        encrypted = msEncrypt.ToArray();
                    }
                }
                // Builds the hex one byte at a time. For example, 64 ciphertext bytes give 128
                // characters.
                for (i = 0; i < encrypted.Length; i++)
                {
                    szOut += encrypted[i].ToString("X2");
                }
            }
            catch (Exception e)
            {
            }
            return szOut;
        }

        /// <summary>
        /// Maps each character to one byte, replacing anything above 0x7F with '?', so the POST
        /// body length equals the string length.
        /// </summary>
        public byte[] StringToAscii(string s)
        {
            byte[] retval = new byte[s.Length];
            for (int ix = 0; ix < s.Length; ++ix)
            {
                char ch = s[ix];
                if (ch <= 0x7f) retval[ix] = (byte)ch;
                else retval[ix] = (byte)'?';
            }
            return retval;
        }
        
        /// <summary>
        /// Parses text in which rows end with ";;;" and cells are separated by ":::". The first
        /// pass counts the rows and the separators in the first row. The second pass fills arrays
        /// of that width plus one. For example, "a:::b;;;c:::d;;;" gives [["a","b"],["c","d"]].
        /// Empty input or input without ";;;" gives an empty array.
        /// </summary>
        public string[][] getReturnedRows(string szResponse)
        {
            int c = 0, j = 0, front = 0, i = 0, end;
            while ((end = szResponse.IndexOf(";;;", front)) != -1)
            {
                String szRow1 = szResponse.Substring(front, end - front);
                // The column count comes from the first row only. Later rows with fewer cells
                // leave null entries at the end.
                if (i == 0)
                {
                    int cell1 = 0, icell1 = 0;
                    while ((cell1 = szRow1.IndexOf(":::", icell1)) != -1)
                    {
                        icell1 = cell1 + 3;
                        c++;
                    }
                }
                front = end + 3;
                i++;
            }
            String[][] rows = new String[i][];
            front = 0; j = 0;
            while ((end = szResponse.IndexOf(";;;", front)) != -1)
            {
                String szRow1 = szResponse.Substring(front, end - front);

                int cell1 = 0, icell1 = 0, j1 = 0;
                String[] szPstr = new String[c + 1];
                while ((cell1 = szRow1.IndexOf(":::", icell1)) != -1)
                {
                    String szCell = szRow1.Substring(icell1, cell1 - icell1);
                    szPstr[j1] = szCell;
                    icell1 = cell1 + 3;
                    j1++;
                }
                // The text after the last ":::" is the row's final cell. A row with no separators
                // becomes a single cell.
                String szCell1 = szRow1.Substring(icell1, szRow1.Length - icell1);
                if (j1 < szPstr.Length)
                    szPstr[j1] = szCell1;
                if (j < rows.Length)
                    rows[j] = szPstr;
                front = end + 3;
                j++;
            }
            return rows;
        }

        /// <summary>
        /// Posts one service call and reports the result through a callback. It is async void, so
        /// callers cannot await it. Every outcome, including an exception thrown by HandleOutput,
        /// ends in exactly one of HandleOutput or HandleFail. When szFunctionFail is given, it
        /// replaces szFunction in the FailData passed to HandleFail.
        /// </summary>
        public async void CallServerFunctionRetry(String szFunction, bool bSend, Func<string, bool> HandleOutput, Func<FailData, bool> HandleFail, bool bDecrypt, string szFunctionFail)
        {
            System.Net.WebResponse response = null;
            System.IO.Stream dataStream = null;
            System.IO.StreamReader reader = null;
            try
            {
                string szCompleteAddress = "http://" + m_szServer + "/GPSService/Service1.asmx/" + szFunction;
                int i = szCompleteAddress.IndexOf('?');
                string szPreAddress = szCompleteAddress, szPostAddress = "";
                // Splits at '?'. The path gets "IncludeProject" appended, and the query becomes
                // the POST body with nProject added. For example, "Clock?a=1" with project 1 posts
                // "a=1&nProject=1" to ".../ClockIncludeProject".
                if (i != -1)
                {
                    szPreAddress = szCompleteAddress.Substring(0, i) + "IncludeProject";
                    szPostAddress = szCompleteAddress.Substring(i + 1, szCompleteAddress.Length - i - 1) + "&nProject=" + m_nProject.ToString();
                }
                else
                {
                    szPreAddress = szCompleteAddress + "IncludeProject";
                    szPostAddress = "nProject=" + m_nProject.ToString();
                }
                System.Net.WebRequest request = System.Net.WebRequest.Create(szPreAddress);
                request.ContentType = "application/x-www-form-urlencoded";
                // Set the Method property of the request to POST.
                request.Method = "POST";

                // Create POST data and convert it to a byte array.
                byte[] bytes = StringToAscii(szPostAddress);
                System.IO.Stream os = null;
                try
                {
                    os = await request.GetRequestStreamAsync();
                    if (bytes.Length > 0)
                        os.Write(bytes, 0, bytes.Length);
                }
                catch (WebException we)
                {
                    FailData fdSend = new FailData();
                    fdSend.function = szFunction;
                    if (szFunctionFail != null)
                        fdSend.function = szFunctionFail;
                    fdSend.error = we.Message;
                    HandleFail(fdSend);
                    return;
                }
                finally
                {
                    // Disposing the request stream completes the body before the response is
                    // requested.
                    if (os != null) os.Dispose();
                }
                response = await request.GetResponseAsync();
                // Open the stream using a StreamReader for easy access.
                dataStream = response.GetResponseStream();
                reader = new System.IO.StreamReader(dataStream);
                // Read the content.
                string ResponseFromServer = reader.ReadToEnd();
                string result = "";
                // The payload is the text between the first and second ";;;". For example,
                // "x;;;data;;;y" yields "data". With fewer than two markers, the call fails with
                // "No return data".
                int i1 = ResponseFromServer.IndexOf(";;;", 0);
                if (i1 != -1)
                {
                    int i2 = ResponseFromServer.IndexOf(";;;", i1 + 3);
                    if (i2 != -1)
                        result = ResponseFromServer.Substring(i1 + 3, i2 - i1 - 3);
                    else
                    {
                        // The early-return paths dispose the reader and response themselves,
                        // because the cleanup at the end of the try block is skipped on return.
                        if (dataStream != null) dataStream.Dispose();
                        if (reader != null) reader.Dispose();
                        if (response != null) response.Dispose();
                        FailData fd1 = new FailData();
                        fd1.function = szFunction;
                        if (szFunctionFail != null)
                            fd1.function = szFunctionFail;
                        fd1.error = "No return data";
                        HandleFail(fd1);
                        return;
                    }
                }
                else
                {
                    if (dataStream != null) dataStream.Dispose();
                    if (reader != null) reader.Dispose();
                    if (response != null) response.Dispose();
                    FailData fd1 = new FailData();
                    fd1.function = szFunction;
                    if (szFunctionFail != null)
                        fd1.function = szFunctionFail;
                    fd1.error = "No return data";
                    HandleFail(fd1);
                    return;
                }
                string output = result;
                if (bDecrypt == true)
                    output = Decrypt(result);
                HandleOutput(output);
                if (dataStream != null) dataStream.Dispose();
                if (reader != null) reader.Dispose();
                if (response != null) response.Dispose();
            }
            catch (Exception e)
            {
                // The reader and streams are disposed before HandleFail runs, so the callback is
                // free to start another call.
                if (dataStream != null) dataStream.Dispose();
                if (reader != null) reader.Dispose();
                if (response != null) response.Dispose();
                FailData fd1 = new FailData();
                fd1.function = szFunction;
                if (szFunctionFail != null) fd1.function = szFunctionFail;
                fd1.error = e.Message;
                HandleFail(fd1);
            }
        }
    }
}

/*
 * Holds the app's shared state and its server plumbing: the constructor restores settings from the
 * persisted Application.Current.Properties dictionary, rebuilds the queue of failed server calls
 * and builds the tabbed main page. CallServerFunctionRetry posts a request to the web service,
 * cuts the payload out from between ';;;' markers, optionally decrypts it with Decrypt and hands
 * it to a success or a failure callback. Encrypt and Decrypt share one AES-ECB key and one
 * uppercase hex text form. Failed calls are kept in the static fds list, stored as '+++'-separated
 * text, and replayed one at a time through SendFailData and HandleClock, while getReturnedRows
 * splits reply text into a table.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using System.IO;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using LocationClock.Views;

using PCLCrypto;

namespace LocationClock
{
    /// <summary>
    /// Record of one server call that failed. function holds the exact function string (name plus
    /// any query) that was passed to CallServerFunctionRetry, so it can be sent again unchanged,
    /// and error holds the failure message. Only function survives SaveFailData and LoadFailData;
    /// error is lost on reload.
    /// </summary>
    public class FailData
    {
        public string function = "";
        public string error = "";
        public FailData()
        { }
    }
    public partial class App : Application
    {
        /// <summary>
        /// Set to the running instance in the constructor. Static members such as SetMainPage reach
        /// instance settings through it, so they must not run before the constructor.
        /// </summary>
        public static App mp = null;
        public static home ip = null;
        public static List<string> szAreaRows;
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
        public string m_szID = "1.37";
        /// <summary>
        /// Filled from the persisted 'Ver' key; it stays empty if that key was never stored.
        /// </summary>
        public static string m_szServiceVer = "";
        public int m_nProject = 1;
        public string m_szUnit = "";
        public int m_nMethod = 2;
        public int m_nTimeOut = 300;
        public string m_szPIN = "0000";       
        /// <summary>
        /// Areas restored from the 'Areas' property, which stores them as text with each entry
        /// followed by ';;;'.
        /// </summary>
        public List<string> selectedAreas = new List<string>();
        public string szLogID = "0";
        public string m_szPanic = "False";
        /// <summary>
        /// Created by CreateUniqueIdentifier and restored from the 'Unique' property at start-up.
        /// </summary>
        public static string m_szUnique = "";
        /// <summary>
        /// Queue of failed calls awaiting resend. The head (index 0) is the call in flight, because
        /// HandleClock removes index 0 after each success. It is static, so it is shared by every
        /// use of App.
        /// </summary>
        public static List<FailData> fds;

        public App ()
        {
            // fds and mp are assigned before anything reads them: LoadFailData fills fds, and the
            // Int32Parse calls and SetMainPage go through mp.
            InitializeComponent();
            fds = new List<FailData>();
            mp = this;

            // Each setting below is overwritten only when its key exists, so a first run keeps the
            // field defaults declared above.
            if (Application.Current.Properties.ContainsKey("Ver"))
                m_szServiceVer = Application.Current.Properties["Ver"] as string;
            if (Application.Current.Properties.ContainsKey("Areas"))
            {
                {
                    // Splits on ';;;': each segment that ends in the separator becomes an area,
                    // empty segments are skipped and text after the last separator is ignored. For
                    // example 'North;;;;;;South;;;X' yields North and South.
                    String szAreas = Application.Current.Properties["Areas"] as string;
                    int pos = 0;
                    int pos1;
                    while ((pos1 = szAreas.IndexOf(";;;", pos)) != -1)
                    {
                        if ((szAreas.Substring(pos, (pos1 - pos)) != null) && (szAreas.Substring(pos, (pos1 - pos)) != ""))
                        {
                            selectedAreas.Add(szAreas.Substring(pos, (pos1 - pos)));
                                
                        }
                        pos = pos1 + 3;
                    }
                }
            }
            if (Application.Current.Properties.ContainsKey("IPAddress"))
            {
                    m_szServer = Application.Current.Properties["IPAddress"] as string;
            }
            if (Application.Current.Properties.ContainsKey("User"))
            {
                    m_szLastUser = Application.Current.Properties["User"] as string;
            }
            if (Application.Current.Properties.ContainsKey("Project"))
            {
                    // Int32Parse maps a stored value that is not a number to 0, so a bad project,
                    // timeout or method setting becomes 0 instead of throwing.
                    m_nProject = mp.Int32Parse(Application.Current.Properties["Project"] as string);
            }
            if (Application.Current.Properties.ContainsKey("Unit"))
            {
                    m_szUnit = Application.Current.Properties["Unit"] as string;
            }
            if (Application.Current.Properties.ContainsKey("TimeOut"))
            {
                    m_nTimeOut = mp.Int32Parse(Application.Current.Properties["TimeOut"] as string);
            }
            if (Application.Current.Properties.ContainsKey("Method"))
            {
                    m_nMethod = mp.Int32Parse(Application.Current.Properties["Method"] as string);
            }
            if (Application.Current.Properties.ContainsKey("PIN"))
            {
                    m_szPIN = Application.Current.Properties["PIN"] as string;
            }
            if (Application.Current.Properties.ContainsKey("Name"))
                    m_szName = Application.Current.Properties["Name"] as string;
            if (Application.Current.Properties.ContainsKey("Colour"))
                    m_szColour = Application.Current.Properties["Colour"] as string;
            if (Application.Current.Properties.ContainsKey("Image"))
                    m_szImage = Application.Current.Properties["Image"] as string;
            if (Application.Current.Properties.ContainsKey("Unique"))
                m_szUnique = Application.Current.Properties["Unique"] as string;
            if (Application.Current.Properties.ContainsKey("Panic"))
                m_szPanic = Application.Current.Properties["Panic"] as string;

            if (Application.Current.Properties.ContainsKey("FaceRecognition"))
                m_szface = Application.Current.Properties["FaceRecognition"] as string;
            if (Application.Current.Properties.ContainsKey("VoiceRecognition"))
                m_szvoice = Application.Current.Properties["VoiceRecognition"] as string;
            if (Application.Current.Properties.ContainsKey("SpeechInterpretation"))
                m_szspeech = Application.Current.Properties["SpeechInterpretation"] as string;
            if (Application.Current.Properties.ContainsKey("FrontBackCamera"))
                m_szfront = Application.Current.Properties["FrontBackCamera"] as string;
            if (Application.Current.Properties.ContainsKey("InColour"))
                m_szincolour = Application.Current.Properties["InColour"] as string;
            if (Application.Current.Properties.ContainsKey("OutColour"))
                m_szoutcolour = Application.Current.Properties["OutColour"] as string;
            if (Application.Current.Properties.ContainsKey("FrontImage"))
                m_szfrontimage = Application.Current.Properties["FrontImage"] as string;
            if (Application.Current.Properties.ContainsKey("FrontText"))
                m_szfronttext = Application.Current.Properties["FrontText"] as string;

            // Rebuilds fds from the persisted 'FailData' text. Nothing is resent here; that waits
            // for SendFailData.
            LoadFailData();

            // Runs last because SetMainPage reads m_szColour, which has just been restored.
            SetMainPage();
        }

        /// <summary>
        /// Wraps int.Parse and maps any failure (null, non-numeric or out of Int32 range) to 0. For
        /// example '300' gives 300 and 'abc' gives 0, so callers cannot tell a stored 0 from a bad
        /// value.
        /// </summary>
        public int Int32Parse(string szIn)
        {
            try
            {
                return int.Parse(szIn);
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Success callback for replaying the queue. The call that just succeeded is the head, so
        /// it is removed and the shortened queue is persisted before the next head is sent with
        /// this same pair of callbacks. The result is a serial chain that empties fds one call per
        /// round trip.
        /// </summary>
        public bool HandleClock(string szIn)
        {
            fds.RemoveAt(0);
            SaveFailData();
            if (fds.Count > 0)
            {
                FailData fd = fds[0];
                CallServerFunctionRetry(fd.function, false, HandleClock, HandleClockFail);
            }
            return true;
        }
        /// <summary>
        /// Failure callback for the replay chain. It does nothing, so the chain stops and the
        /// failed head stays at index 0 of fds, and in storage, for the next SendFailData.
        /// </summary>
        public bool HandleClockFail(FailData fd)
        {
            return true;
        }
        /// <summary>
        /// Starts replaying queued calls from the head and does nothing when the queue is empty.
        /// Only one call is sent here; HandleClock sends the rest one after another. The return
        /// value is always true.
        /// </summary>
        public bool SendFailData()
        {
            if (fds.Count > 0)
            {
                FailData fd = fds[0];
                CallServerFunctionRetry(fd.function, false, HandleClock, HandleClockFail);
            }
            return true;
        }

        /// <summary>
        /// Stores the queue as each function string followed by '+++'. For example, entries 'A' and
        /// 'B?x=1' become 'A+++B?x=1+++'. Error texts are not stored, and an empty queue stores the
        /// empty string.
        /// </summary>
        public void SaveFailData()
        {
            string szIn = "";
            foreach (FailData fd in fds)
            {
                szIn += fd.function + "+++";
            }

            Application.Current.Properties["FailData"] = szIn;
        }

        /// <summary>
        /// Uses the current local time in ticks as the identifier and stores it under 'Unique'. Two
        /// calls within the same tick give the same value.
        /// </summary>
        public void CreateUniqueIdentifier()
        {
            m_szUnique = System.DateTime.Now.Ticks.ToString();
            Application.Current.Properties["Unique"] = m_szUnique;
        }

        /// <summary>
        /// Reverses SaveFailData: it clears fds, then turns each segment ending in '+++' into a
        /// FailData with only function set. Text after the last '+++' is dropped, and without a
        /// stored 'FailData' key the queue is left as it is.
        /// </summary>
        public void LoadFailData()
        {
            if (Application.Current.Properties.ContainsKey("FailData"))
            {
                String szIn = Application.Current.Properties["FailData"] as string;
                int pos = 0;
                int pos1;
                fds.Clear();
                while ((pos1 = szIn.IndexOf("+++", pos)) != -1)
                {
                    String szTemp = szIn.Substring(pos, (pos1 - pos));
                    FailData fd = new FailData();
                    fd.function = szTemp;
                    fds.Add(fd);
                    pos = pos1 + 3;
                }
            }
        }

        /// <summary>
        /// Replaces the main page with a two-tab page, Home and About, each wrapped in a
        /// NavigationPage so pages can be pushed within a tab. Tab icons are set only on iOS
        /// through Device.OnPlatform. The bar colour comes from mp.m_szColour, so this needs a
        /// constructed App and a colour string that Color.FromHex accepts, such as the default
        /// '#CCCCCC'.
        /// </summary>
        public static void SetMainPage()
        {
            Application current = Application.Current;
            TabbedPage mainpage = new TabbedPage();
            mainpage.Children.Add(new NavigationPage(new home())
            {
                Title = "Home",
                Icon = Device.OnPlatform("tab_feed.png", null, null),

            });
            mainpage.Children.Add(new NavigationPage(new AboutPage())
            {
                Title = "About",
                Icon = Device.OnPlatform("tab_about.png", null, null),

            });
            mainpage.BarBackgroundColor = Color.FromHex(mp.m_szColour);
            current.MainPage = mainpage;
        }

        /// <summary>
        /// Decrypts with the given algorithm, using derivedKeyBuffer as the key and no IV. Any
        /// exception is swallowed and null is returned, which Decrypt turns into an empty string.
        /// </summary>
        private static byte[] decryptDataBuffer(byte[] derivedKeyBuffer, byte[] bufferToDecrypt, SymmetricAlgorithm algorithm,
                    int keysize, byte[] ivBuffer)
        {
            byte[] decryptedBytes = null;

            try
            {
                byte[] dataBuffer = PCLCrypto.WinRTCrypto.CryptographicBuffer.CreateFromByteArray(bufferToDecrypt);
                PCLCrypto.ISymmetricKeyAlgorithmProvider objAlg = WinRTCrypto.SymmetricKeyAlgorithmProvider.OpenAlgorithm(algorithm);

                // symmetric key Creation  
                PCLCrypto.ICryptographicKey objKey = objAlg.CreateSymmetricKey(derivedKeyBuffer);

                decryptedBytes = PCLCrypto.WinRTCrypto.CryptographicEngine.Decrypt(objKey, dataBuffer, null);

            }
            catch (Exception) //ignore
            {

            }

            return decryptedBytes;
        }

        /// <summary>
        /// Reverses Encrypt: it reads szInput as pairs of hex digits into bytes, AES-ECB decrypts
        /// them with the shared key and reads the result as UTF-8. An odd final character is
        /// ignored.
        /// </summary>
        public string Decrypt(string szInput)
        {
            var algorithmName = SymmetricAlgorithm.AesEcb;
            string sharedSecret = "REPLACE_WITH_32_CHAR_SHARED_KEY_";
            int i;
            byte[] byData = new byte[szInput.Length / 2];
            for (i = 0; i < (szInput.Length/2); i++)
            {
                // Each pair forms one byte, with the first digit as the high nibble and the second
                // as the low. For example '4F' gives 4*16 + 15 = 79. Only digits and uppercase A-F
                // are recognised, matching the uppercase output of Encrypt.
                uint c = szInput[i*2];
                uint d = szInput[i*2+1];
                uint e, f = 0;


                if (c >= 'A' && c <= 'F')
                {
                    e = (c - 'A' + 10) * 16;
                }
                else if (c >= '0' && c <= '9')
                {
                    e = (c - '0') * 16;
                }
                else
                {
                    e = 0;
                }
                if (d >= 'A' && d <= 'F')
                {
                    f = (d - 'A' + 10);
                }
                else if (d >= '0' && d <= '9')
                {
                    f = (d - '0');
                }
                else
                {
                    e = 0;
                    f = 0;
                }

                byData[i] = (byte)(e + f);
            }
            // The key is the UTF-8 bytes of sharedSecret, so the text's length sets the AES key
            // size, and it must equal the text in Encrypt for values to round-trip.
            byte[] keyBytes = PCLCrypto.WinRTCrypto.CryptographicBuffer.ConvertStringToBinary(sharedSecret, System.Text.Encoding.UTF8);
            byte[] ivBuffer = PCLCrypto.WinRTCrypto.CryptographicBuffer.ConvertStringToBinary("", System.Text.Encoding.UTF8);
            byte[] plainBytes = decryptDataBuffer(keyBytes, byData, algorithmName, keyBytes.Length, ivBuffer);
            if (plainBytes == null)
            {
                return "";
            }
            // Zero bytes that Encrypt padded onto the plaintext remain in the string as '\0'
            // characters. getReturnedRows ignores text after the last ';;;', so that padding never
            // forms a row.
            return PCLCrypto.WinRTCrypto.CryptographicBuffer.ConvertBinaryToString(System.Text.Encoding.UTF8, plainBytes);
        }

        /// <summary>
        /// Mirror of decryptDataBuffer: it encrypts with the key and no IV, copies the result into
        /// a byte array and returns null if anything throws.
        /// </summary>
        private static byte[] encryptDataBuffer(byte[] derivedKeyBuffer, byte[] bufferToEncrypt, SymmetricAlgorithm algorithm,
                                    int keysize, byte[] ivBuffer)
        {
            byte[] encryptedBytes = null;  // encrypted buffer  

            try
            {
                // initialize AES encryption  
                PCLCrypto.ISymmetricKeyAlgorithmProvider objAlg = WinRTCrypto.SymmetricKeyAlgorithmProvider.OpenAlgorithm(algorithm);

                // symmetric key Creation  
                PCLCrypto.ICryptographicKey objKey = objAlg.CreateSymmetricKey(derivedKeyBuffer);

                byte[] dataBuffer = PCLCrypto.WinRTCrypto.CryptographicBuffer.CreateFromByteArray(bufferToEncrypt);

                // encryption method.. buffer + Formatter  
                var encryptedIBuffer = PCLCrypto.WinRTCrypto.CryptographicEngine.Encrypt(objKey, dataBuffer, null);

                // encrypted buffer   
                PCLCrypto.WinRTCrypto.CryptographicBuffer.CopyToByteArray(encryptedIBuffer, out encryptedBytes);
            }
            catch (Exception) //ignore
            {

            }

            return encryptedBytes;
        }

        /// <summary>
        /// Pads the text with zero bytes, AES-ECB encrypts it with the shared key and returns the
        /// ciphertext as uppercase hex, two characters per byte. Any failure returns an empty
        /// string.
        /// </summary>
        static public string Encrypt(string Data)
        {
            string szOut = "";
            try
            {
                // Always adds a full 32-byte step, so at least one zero byte follows the text: 10
                // characters give 32 bytes and 32 characters give 64. 32 is a multiple of the
                // 16-byte AES block, so no further padding is needed.
                int len = ((Data.Length / 32) * 32) + 32;
                byte[] data = new byte[len];
                int i;

                for (i = 0; i < Data.Length; i++)
                {
                    // Each char is cast to one byte, keeping only its low 8 bits.
                    data[i] = (byte)Data[i];
                }
                for (i = Data.Length; i < len; i++)
                {
                    data[i] = 0;
                }
                var algorithmName = SymmetricAlgorithm.AesEcb;
                string sharedSecret = "REPLACE_WITH_32_CHAR_SHARED_KEY_";

                byte[] keyBytes = PCLCrypto.WinRTCrypto.CryptographicBuffer.ConvertStringToBinary(sharedSecret, System.Text.Encoding.UTF8);
                byte[] ivBuffer = PCLCrypto.WinRTCrypto.CryptographicBuffer.ConvertStringToBinary("", System.Text.Encoding.UTF8);

                byte[] cipherBytes = encryptDataBuffer(keyBytes, data, algorithmName, keyBytes.Length, ivBuffer);
                // If encryptDataBuffer returned null, this loop throws and the catch below yields
                // an empty result. X2 writes each byte as two uppercase digits, e.g. 10 becomes
                // '0A'.
                foreach (int b in cipherBytes)
                {
                    szOut = szOut + b.ToString("X2");
                }
            }
            catch(Exception)
            {
            }
            return szOut;
        }

    /// <summary>
    /// Makes one byte per char for the request body. Characters above 0x7F become '?', so the
    /// length always equals s.Length.
    /// </summary>
    public Byte[] StringToAscii(String s)
        {
            byte[] retval = new byte[s.Length];
            for (int ix = 0; ix < s.Length; ++ix)
            {
                char ch = s[ix];
                if (ch <= 0x7f)
                    retval[ix] = (byte)ch;
                else
                    retval[ix] = (byte)'?';
            }
            return retval;
        }

        /// <summary>
        /// Parses reply text into a table: rows end with ';;;' and columns are separated by ':::'.
        /// The column count is fixed by the first row (its separators plus one), and shorter later
        /// rows leave trailing entries null. For example 'a:::b;;;c;;;' gives [[a,b],[c,null]], and
        /// input without ';;;' gives an empty array.
        /// </summary>
        public string[][] getReturnedRows(string szResponse)
        {
            int pos;
            int pos1;
            pos = 0;
            int j;
            int rowNumber = 0;
            int colNumber = 1;
            // The first pass counts rows, and counts columns from the first row only, so the
            // arrays can be sized before the second pass fills them.
            while ((pos1 = szResponse.IndexOf(";;;", pos)) != -1)
            {
                string szRow = szResponse.Substring(pos, (pos1 - pos));
                if (rowNumber == 0)
                {
                    int p, p1;
                    p = 0;
                    while ((p1 = szRow.IndexOf(":::", p)) != -1)
                    {
                        p = p1 + 3;
                        colNumber++;
                    }
                }

                pos = pos1 + 3;
                rowNumber++;
            }

            string[][] rows = new string[rowNumber][];

            pos = 0;
            j = 0;
            while ((pos1 = szResponse.IndexOf(";;;", pos)) != -1)
            {
                string szRow = szResponse.Substring(pos, (pos1 - pos));

                int p, p1;
                p = 0;

                int k = 0;
                string[] cols = new string[colNumber];
                while ((p1 = szRow.IndexOf(":::", p)) != -1)
                {
                    string szCol = szRow.Substring(p, (p1 - p));
                    cols[k] = szCol;

                    p = p1 + 3;
                    k++;
                }

                string szLast;
                // Text after the last ':::' is the final column; it is stored only while the row
                // array has room for it.
                szLast = szRow.Substring(p, szRow.Length - p);
                if (k < cols.Length)
                    cols[k] = szLast;

                if (j < rows.Length)
                    rows[j] = cols;
                pos = pos1 + 3;
                j++;
            }

            return rows;
        }

        /// <summary>
        /// Calls a web service function by POST and reports through callbacks: HandleOutput gets
        /// the payload on success and HandleFail gets a FailData on any failure. It is async void,
        /// so callers cannot await it and the callbacks run later. Every exception is caught and
        /// passed to HandleFail, including one thrown by HandleOutput, and szFunctionFail, when
        /// given, replaces szFunction as the call recorded for a failure.
        /// </summary>
        public async void CallServerFunctionRetry(string szFunction, bool bSend, Func<string, bool> HandleOutput, Func<FailData, bool> HandleFail, bool bDecrypt = true, string szFunctionFail = null)
        {
            System.Net.WebResponse response = null;
            Stream dataStream = null;
            StreamReader reader = null;

            try
            {
                // Any query string in szFunction is split off into the POST body, and
                // 'IncludeProject' is appended to the function name. For example, 'Clock?user=5'
                // with project 1 posts 'user=5&nProject=1' to
                // .../Service1.asmx/ClockIncludeProject, and 'Ping' posts 'nProject=1' to
                // .../PingIncludeProject.
                string url = "http://" + m_szServer + "/GPSService/Service1.asmx/" + szFunction;

                int fp = url.IndexOf('?');
                string szFunction1 = url;
                string urldata = "";
                if (fp != -1)
                {
                    szFunction1 = url.Substring(0, fp) + "IncludeProject";
                    urldata = url.Substring(fp + 1, url.Length - fp - 1) + "&nProject=" + m_nProject.ToString();
                }
                else
                {
                    szFunction1 = url + "IncludeProject";
                    urldata = "nProject=" + m_nProject.ToString();
                }

                System.Net.WebRequest request = System.Net.WebRequest.Create(szFunction1);
                request.ContentType = "application/x-www-form-urlencoded";
                //Set the Method property of the request to POST.
                request.Method = "POST";
                
                // The body is sent as ASCII bytes, so non-ASCII characters arrive as '?'.
                byte[] bytes = StringToAscii(urldata);
                
                // Only a WebException while writing is handled here; other errors fall through to
                // the outer catch, which reports them the same way.
                using (Stream os = await request.GetRequestStreamAsync())
                {
                    try
                    {
                        if (bytes.Length > 0)
                            os.Write(bytes, 0, bytes.Length);
                    }
                    catch (System.Net.WebException ex)
                    {
                        FailData fd = new FailData();
                        fd.function = szFunction;
                        if (szFunctionFail != null)
                            fd.function = szFunctionFail;
                        fd.error = ex.Message;
                        HandleFail(fd);
                        return;
                    }
                }

                response = await request.GetResponseAsync();

                dataStream = response.GetResponseStream();
                reader = new StreamReader(dataStream);
                string responseFromServer = reader.ReadToEnd();

                {
                    string szOut = "";
                    // The payload is the text between the first two ';;;' markers, e.g.
                    // 'xx;;;4F2A;;;yy' gives '4F2A'. With fewer than two markers the call is
                    // reported as failed with 'No return data'.
                    int posStart = responseFromServer.IndexOf(";;;", 0);
                    if (posStart != -1)
                    {
                        int posEnd = responseFromServer.IndexOf(";;;", posStart + 3);
                        if(posEnd != -1)
                            szOut = responseFromServer.Substring(posStart + 3, posEnd - (posStart + 3));
                        else
                        {
                            dataStream.Dispose();
                            reader.Dispose();
                            response.Dispose();
                            FailData fd = new FailData();
                            fd.function = szFunction;
                            if (szFunctionFail != null)
                                fd.function = szFunctionFail;
                            fd.error = "No return data";
                            HandleFail(fd);
                            return;
                        }
                    }
                    else
                    {
                        dataStream.Dispose();
                        reader.Dispose();
                        response.Dispose();
                        FailData fd = new FailData();
                        fd.function = szFunction;
                        if (szFunctionFail != null)
                            fd.function = szFunctionFail;
                        fd.error = "No return data";
                        HandleFail(fd);
                        return;
                    }

                    string szDecrypt = szOut;
                    // With bDecrypt false the payload is passed on as received. A payload that
                    // fails to decrypt reaches HandleOutput as an empty string rather than as a
                    // failure.
                    if (bDecrypt)
                        szDecrypt = Decrypt(szOut);

                    HandleOutput(szDecrypt);
                }

                // Clean up the streams and the response.
                dataStream.Dispose();
                reader.Dispose();
                response.Dispose();
            }
            catch (Exception ex)
            {
                // The ?. calls cover failures that happen before the response or the reader was
                // created.
                dataStream?.Dispose();
                reader?.Dispose();
                response?.Dispose();
                FailData fd = new FailData();
                fd.function = szFunction;
                if (szFunctionFail != null)
                    fd.function = szFunctionFail;
                fd.error = ex.Message;
                HandleFail(fd);
                return;
            }
        }


    }
}

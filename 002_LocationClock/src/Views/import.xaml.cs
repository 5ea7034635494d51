/*
 * Imports customer settings from a typed ID. Pressing Completed on the entry, or tapping save,
 * posts the code to a web service and takes the reply text between the first two ";;;" markers.
 * The fields from that reply go into the shared App.mp state and into
 * Application.Current.Properties. A failed request shows an alert and re-enables the entry so the
 * user can retry. A finished lookup, recognised or not, shows an alert, pops the page, and on
 * success rebrands this page, the home and about pages, and the tab bar.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LocationClock.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class import : ContentPage
    {
        public import()
        {
            InitializeComponent();
            BrandPage();
            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);
            // The entry is disabled while the request runs and is re-enabled only by HandleFail,
            // since a finished lookup pops the page instead.
            tbID.Completed += delegate
            {
                App.mp.CreateUniqueIdentifier();
                tbID.IsEnabled = false;
                // A null entry text becomes an empty string, so the request is still sent with an
                // empty ID.
                var szCode = ((tbID.Text != null) ? tbID.Text.Trim() : "");
                CallServerFunctionRetry(szCode);
            };
        }
        /// <summary>
        /// Color.FromHex gets App.mp.m_szColour, which ForceSettings sets to "#CCCCCC" when the
        /// server sends an empty colour.
        /// </summary>
        public void BrandPage()
        {
            lblCompany.Text = App.mp.m_szName;
            btnSave.BackgroundColor = Color.FromHex(App.mp.m_szColour);
            btnCancel.BackgroundColor = Color.FromHex(App.mp.m_szColour);
        }
        void Save_Tapped (object sender, System.EventArgs e)
        {
            App.mp.CreateUniqueIdentifier();
            var szCode = ((tbID.Text != null) ? tbID.Text.Trim() : "");
            CallServerFunctionRetry(szCode);
        }
        void Cancel_Tapped (object sender, System.EventArgs e)
        {
            Navigation.PopAsync();
        }
        /// <summary>
        /// The alert is not awaited, and the method always returns true.
        /// </summary>
        public bool HandleFail()
        {
            DisplayAlert("Communications Problem", "Customer server not found", "Close");
            tbID.IsEnabled = true;
            return true;
        }
        /// <summary>
        /// A null reply skips both alerts but the page is still popped.
        /// </summary>
        public bool HandleReturn(string szIn)
        {
            if (szIn != null)
            {
                // The reply is passed on with a ";;;" terminator appended.
                string[][] rows = App.mp.getReturnedRows(szIn + ";;;");
                // An empty reply is reported as unrecognised, whatever getReturnedRows returns for
                // it.
                if (rows.Length > 0 && szIn != "")
                {
                    // The first row must hold at least 16 fields, in the parameter order of
                    // ForceSettings, or indexing throws IndexOutOfRangeException.
                    ForceSettings(rows[0][0], rows[0][1], rows[0][2], rows[0][3], rows[0][4], rows[0][5], rows[0][6], rows[0][7], rows[0][8], rows[0][9], rows[0][10], rows[0][11], rows[0][12], rows[0][13], rows[0][14], rows[0][15]);
                    DisplayAlert("Customer ID", "Customer settings imported successfully", "Close");
                }
                else
                {
                    DisplayAlert("Customer ID", "This customer ID is not recognised", "Close");
                }
            }
            Navigation.PopAsync();
            return true;
        }
        /// <summary>
        /// Every setting is written both to the in-memory App.mp field and to the persisted
        /// properties, so the two stay in step.
        /// </summary>
        public void ForceSettings(string szIP, string szProject, string szTimeout, string szMethod, string szName, string szColour, string szImage, string face, string voice, string speech, string pin, string front, string incolour, string outcolour, string frontimage, string fronttext)
        {
            App.mp.m_szServer = szIP;
            App.mp.m_nProject = App.mp.Int32Parse(szProject);
            App.mp.m_nTimeOut = App.mp.Int32Parse(szTimeout);
            Application.Current.Properties["IPAddress"] = App.mp.m_szServer;
            Application.Current.Properties["Project"] = szProject;
            Application.Current.Properties["TimeOut"] = szTimeout;
            // Only these three exact texts change the method. Any other text leaves both m_nMethod
            // and the stored "Method" as they were.
            if(szMethod == "Both") { App.mp.m_nMethod = 2; Application.Current.Properties["Method"] = "2"; }
            if(szMethod == "QR Code") { App.mp.m_nMethod = 1; Application.Current.Properties["Method"] = "1"; }
            if(szMethod == "Geolocation") { App.mp.m_nMethod = 0; Application.Current.Properties["Method"] = "0"; }
            // An empty name is replaced by a default before it is stored, so the stored value is
            // never empty.
            if(szName == "") { szName = "sytaVan Ltd"; }
            App.mp.m_szName = szName; Application.Current.Properties["Name"] = szName;
            if(szColour == "") { szColour = "#CCCCCC"; }
            App.mp.m_szColour = szColour; Application.Current.Properties["Colour"] = szColour;
            App.mp.m_szImage = szImage; Application.Current.Properties["Image"] = szImage;
            Application.Current.Properties["FaceRecognition"] = face; App.mp.m_szface = face;
            Application.Current.Properties["VoiceRecognition"] = voice; App.mp.m_szvoice = voice;
            Application.Current.Properties["SpeechInterpretation"] = speech; App.mp.m_szspeech = speech;
            Application.Current.Properties["PIN"] = pin; App.mp.m_szPIN = pin;
            Application.Current.Properties["FrontBackCamera"] = front; App.mp.m_szfront = front;
            Application.Current.Properties["InColour"] = incolour; App.mp.m_szincolour = incolour;
            Application.Current.Properties["OutColour"] = outcolour; App.mp.m_szoutcolour = outcolour;
            Application.Current.Properties["FrontImage"] = frontimage; App.mp.m_szfrontimage = frontimage;
            Application.Current.Properties["FrontText"] = fronttext; App.mp.m_szfronttext = fronttext;
            // Other pages are refreshed through their static instances, which must already exist.
            // MainPage must be a TabbedPage for the cast that follows.
            home.ip.BrandPage();
            AboutPage.ap.BrandPage();
            this.BrandPage();
            ((TabbedPage)Application.Current.MainPage).BarBackgroundColor = Color.FromHex(App.mp.m_szColour);
        }
        /// <summary>
        /// The method is async void, so callers cannot await it, and all outcomes are reported
        /// through HandleFail or HandleReturn.
        /// </summary>
        public async void CallServerFunctionRetry(string szCode)
        {
            System.Net.WebResponse response = null;
            System.IO.Stream dataStream = null;
            System.IO.StreamReader reader = null;
            try
            {
                string Url = "http://ftp1.sytavan.example/RegistrationService/Customer.asmx/GetTabletSetupEx?ID=" + szCode;
                // The query part after '?' becomes the POST body, for example "ID=ABC", and the
                // part before it is the request address.
                int nP = Url.IndexOf('?');
                string BaseURL = Url;
                string szParams = "";
                if (nP != -1)
                {
                    BaseURL = Url.Substring(0, nP);
                    szParams = Url.Substring(nP + 1, Url.Length - nP - 1);
                }
                System.Net.WebRequest request = System.Net.WebRequest.Create(BaseURL);
                request.ContentType = "application/x-www-form-urlencoded";
                request.Method = "POST";
                byte[] bytes = App.mp.StringToAscii(szParams);
                System.IO.Stream os = null;
                try // send the Post
                {
                    os = await request.GetRequestStreamAsync();
                    // An empty body is not written, but the request stream is still opened.
                    if (bytes.Length > 0) { os.Write(bytes, 0, bytes.Length); }
                }
                catch (System.Net.WebException)
                {
                    // Only a WebException while sending is handled here. Any other exception
                    // reaches the outer catch, which also calls HandleFail.
                    HandleFail();
                    return;
                }
                finally { if (os != null) { os.Dispose(); } }
                response = await request.GetResponseAsync();
                dataStream = response.GetResponseStream();
                reader = new System.IO.StreamReader(dataStream);
                string responseFromServer = reader.ReadToEnd();
                string szReply = "";
                // For "xx;;;a;b;;;yy" the first marker is at 2 and the second at 8, so szReply is
                // Substring(5, 3), which is "a;b".
                int nPos = responseFromServer.IndexOf(";;;", 0);
                if (nPos != -1)
                {
                    int nEnd = responseFromServer.IndexOf(";;;", nPos + 3);
                    // With only one marker, HandleReturn receives an empty string, which is
                    // reported as an unrecognised ID.
                    if (nEnd != -1) { szReply = responseFromServer.Substring(nPos + 3, nEnd - nPos - 3); }
                    else { HandleReturn(szReply); if (dataStream != null) { dataStream.Dispose(); } if (reader != null) { reader.Dispose(); } if (response != null) { response.Dispose(); } return; }
                }
                else
                {
                    // With no marker at all, the reply counts as a failure and the page stays open
                    // for another try.
                    if (dataStream != null) { dataStream.Dispose(); }
                    if (reader != null) { reader.Dispose(); }
                    if (response != null) { response.Dispose(); }
                    HandleFail(); return;
                }
                HandleReturn(szReply);
                if (dataStream != null) { dataStream.Dispose(); }
                if (reader != null) { reader.Dispose(); }
                if (response != null) { response.Dispose(); }
            }
            catch (System.Exception)
            {
                // Any exception while getting or reading the response disposes whatever was opened
                // and reports a failure.
                if (dataStream != null) { dataStream.Dispose(); }
                if (reader != null) { reader.Dispose(); }
                if (response != null) { response.Dispose(); }
                HandleFail(); return;
            }
        }
    }
}

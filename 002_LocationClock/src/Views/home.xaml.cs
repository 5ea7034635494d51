/*
 * Runs a clock-in/clock-out page: it brands the screen from settings held on App.mp, and each tap
 * sends one encrypted MultiQRAndLocate request to the server. ClockIn_Tapped and ClockOut_Tapped
 * disable both buttons and call Clock with a direction. Depending on App.mp.m_nMethod, Clock
 * either gets a GPS fix itself or scans a barcode and hands the result to ScanResult. Every send
 * goes through App.mp.CallServerFunctionRetry with HandleClock and HandleClockFail as callbacks,
 * and those callbacks re-enable the buttons. Staff ID changes are written to App.mp.m_szUnit and
 * to Application.Current.Properties["Unit"].
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LocationClock.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class home
    {
        /// <summary>
        /// Static handle to the page; the constructor sets it to the most recently constructed
        /// instance.
        /// </summary>
        public static home ip;
        public home()
        {
            InitializeComponent();
            ip = this;

            // The page hides the navigation bar and back button, so leaving it depends on
            // Back_Tapped.
            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);
            BrandPage();

            // The Staff ID box starts from the stored unit, so Clock and Back_Tapped only
            // regenerate the identifier when the user edits it.
            tbUnit.Text = App.mp.m_szUnit;

            // With no server configured, the import page is pushed on top straight away; the push
            // is not awaited inside the constructor.
            if (App.mp.m_szServer == "")
            {
                Navigation.PushAsync(new import());

            }
        }
        /// <summary>
        /// Returns null when the stored image string is 3 characters or shorter, so a short
        /// placeholder value counts as no image; otherwise the string is decoded as base64, and
        /// Convert.FromBase64String throws FormatException if it is not valid base64.
        /// </summary>
        public ImageSource LoadImage()
        {
            if (App.mp.m_szfrontimage.Length > 3)
            {
                byte[] bytes = Convert.FromBase64String(App.mp.m_szfrontimage);
                // The factory builds a fresh MemoryStream over the same bytes on each call, so the
                // source can be read more than once.
                return ImageSource.FromStream(() => new MemoryStream(bytes));
            }
            else return null;
        }
        /// <summary>
        /// Applies the branding from App.mp to the labels, buttons and image; an entry of 3
        /// characters or fewer counts as unset.
        /// </summary>
        public void BrandPage()
        {
            lblCompany.Text = App.mp.m_szName;
            lblCompany.HorizontalOptions = LayoutOptions.End;
            // A custom clock-in colour gets white text; otherwise the shared m_szColour is used
            // with black text. Color.FromHex parses either value as a hex colour string.
            if (App.mp.m_szincolour.Length > 3)
            {
                btnClockIn.BackgroundColor = Color.FromHex(App.mp.m_szincolour);
                btnClockIn.TextColor = Color.White;
            }
            else
            {
                btnClockIn.BackgroundColor = Color.FromHex(App.mp.m_szColour);
                btnClockIn.TextColor = Color.Black;
            }
            // Same fallback rule as the clock-in button, using the out colour.
            if (App.mp.m_szoutcolour.Length > 3)
            {
                btnClockOut.BackgroundColor = Color.FromHex(App.mp.m_szoutcolour);
                btnClockOut.TextColor = Color.White;
            }
            else
            {
                btnClockOut.BackgroundColor = Color.FromHex(App.mp.m_szColour);
                btnClockOut.TextColor = Color.Black;
            }

            // A null result hides the image so that no empty frame takes up layout space.
            var image = LoadImage();
            if (image != null)
            {
                img.Source = LoadImage();
                img.IsVisible = true;
            }
            else img.IsVisible = false;

            // The front text is shown only when it is longer than 3 characters; otherwise the
            // label is hidden.
            if (App.mp.m_szfronttext.Length > 3)
            {
                lblText.Text = App.mp.m_szfronttext;
                lblText.IsVisible = true;
            }
            else lblText.IsVisible = false;

        }

        /// <summary>
        /// Pops the page first and then saves the edited Staff ID.
        /// </summary>
        private void Back_Tapped(object sender, EventArgs e)
        {
            Navigation.PopAsync();
            // This comparison must run before the assignment below, or the two values would always
            // match and a changed ID would never get a new identifier.
            if (App.mp.m_szUnit != tbUnit.Text)
            {
                App.mp.CreateUniqueIdentifier();
            }

            App.mp.m_szUnit = tbUnit.Text;
            // Writing to Application.Current.Properties keeps the ID available under the "Unit"
            // key alongside the in-memory copy.
            Application.Current.Properties["Unit"] = tbUnit.Text;
        }
        /// <summary>
        /// Any reply re-enables the buttons; only a reply starting with "OK" reports success and
        /// replays any stored failed sends.
        /// </summary>
        public bool HandleClock(string szIn)
        {
            btnClockIn.IsEnabled = true;
            btnClockOut.IsEnabled = true;
            // The length check keeps Substring(0, 2) from throwing on replies of 0 or 1
            // characters, for example an empty reply; such replies still re-enable the buttons and
            // return true.
            if (szIn.Length >= 2)
            {
                if (szIn.Substring(0, 2) == "OK")
                {
                    lblMessage.Text += "Sent successfully\r\n";
                    // After a success, stored failures are loaded and re-sent; LoadFailData runs
                    // first so SendFailData works from the saved list.
                    App.mp.LoadFailData();
                    App.mp.SendFailData();
                }
            }
            return true;
        }
        /// <summary>
        /// Adds the failed request to App.fds and saves it before showing the alert, so the failure
        /// is already stored when the user sees the message.
        /// </summary>
        public bool HandleClockFail(FailData fd)
        {
            App.fds.Add(fd);
            App.mp.SaveFailData();

            // DisplayAlert is not awaited, so the buttons are re-enabled while the alert is still
            // showing.
            DisplayAlert("Send Failure", fd.error, "OK");
            btnClockIn.IsEnabled = true;
            btnClockOut.IsEnabled = true;
            return true;
        }

        /// <summary>
        /// Pushes a full-page ZXing scanner and returns a completed null result at once; the
        /// scanned barcode reaches ScanResult through the OnScanResult handler, not through the
        /// returned task.
        /// </summary>
        public async Task<ZXing.Result> MyScan(int mode, string dirn)
        {
            
            // Camera options with custom overlay
            var overlay = new ZXing.Net.Mobile.Forms.ZXingDefaultOverlay
            {
                ShowFlashButton = true,
                TopText = "Please scan the barcode...",
                BottomText = string.Empty
            };
            // Binding the overlay to itself lets its XAML bindings such as TopText and
            // ShowFlashButton resolve against its own properties.
            overlay.BindingContext = overlay;
            // Initialize the page with overlay
            var scan = new ZXing.Net.Mobile.Forms.ZXingScannerPage(null, overlay);
            NavigationPage.SetHasNavigationBar(scan, false);
            NavigationPage.SetHasBackButton(scan, false);
            await Navigation.PushAsync(scan);
            bool scanned = false;
            // The overlay's flash button toggles the camera torch on the scanner page.
            overlay.FlashButtonClicked += (s, ed) =>
            {
                scan.ToggleTorch();
            };
            // Handle the scanning result
            scan.OnScanResult += (result) =>
            {
                // The handler is marshalled to the main thread because it changes navigation and
                // UI.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    // OnScanResult can fire for several frames; the scanned flag, checked on the
                    // main thread, lets only the first result pop the page and send.
                    if (scanned)
                        return;
                    scanned = true;
                    // Pops back to the root page before the result is processed.
                    await Navigation.PopToRootAsync();
                    ScanResult(result, mode, dirn);
                });
            };
            return null;
        }

        /// <summary>
        /// Mode 1 sends the barcode together with a GPS fix and falls back to blank coordinates if
        /// getting the location throws; mode 2 sends the barcode with blank coordinates only. A
        /// null result (no barcode) sends nothing and re-enables the buttons.
        /// </summary>
        private async void ScanResult(ZXing.Result result, int mode, string dirn)
        {
            DateTime now = DateTime.Now;

            // The url carries rotaid and the failurl carries rotaidfail; the pair starts as
            // "00"/"01".
            string rotaid = "00";
            string rotaidfail = "01";
            if (mode == 1)
            {
                if (result != null)
                {
                    lblMessage.Text += "Scanned Barcode: " + result.Text + "\r\n";
                    try
                    {
                        // Asks for the best accuracy with a 10-second timeout.
                        var request = new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(10));
                        Location location = await Geolocation.GetLocationAsync(request);
                        if (location != null)
                        {
                            // A mock-provider fix switches the pair to "10"/"11", so both URLs
                            // mark it the same way.
                            if (location.IsFromMockProvider)
                            {
                                rotaid = "10";
                                rotaidfail = "11";
                            }
                            // geotime is the fix's own timestamp converted to local time, while
                            // wandtime below is the device clock when the request is built.
                            var geotime = location.Timestamp.DateTime.ToLocalTime();

                            // now is read again after the location wait, so wandtime reflects when
                            // the fix arrived, not when the scan ended.
                            now = DateTime.Now;
                            lblMessage.Text += "Latitude: " + location.Latitude.ToString() + ", Longitude: " + location.Longitude.ToString() + "\r\n";

                            // Every query value goes through App.Encrypt separately; field names
                            // stay readable and only the values change.
                            var url = @"MultiQRAndLocate?wandtime=" + App.Encrypt(now.ToString("yyyy-MM-dd HH:mm:ss")) +
                                         @"&wandID=" + App.Encrypt(result.Text) +
                                         @"&buttonID=" + App.Encrypt(App.mp.m_szUnit) +
                                         @"&direction=" + App.Encrypt(dirn) +
                                         @"&latitude=" + App.Encrypt(location.Latitude.ToString()) +
                                         @"&longitude=" + App.Encrypt(location.Longitude.ToString()) +
                                         @"&geotime=" + App.Encrypt(geotime.ToString("yyyy-MM-dd HH:mm:ss")) +
                                         @"&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) +
                                         @"&rotaid=" + App.Encrypt(rotaid);

                            // Identical to url except for the rotaid value.
                            var failurl = @"MultiQRAndLocate?wandtime=" + App.Encrypt(now.ToString("yyyy-MM-dd HH:mm:ss")) +
                                         @"&wandID=" + App.Encrypt(result.Text) +
                                         @"&buttonID=" + App.Encrypt(App.mp.m_szUnit) +
                                         @"&direction=" + App.Encrypt(dirn) +
                                         @"&latitude=" + App.Encrypt(location.Latitude.ToString()) +
                                         @"&longitude=" + App.Encrypt(location.Longitude.ToString()) +
                                         @"&geotime=" + App.Encrypt(geotime.ToString("yyyy-MM-dd HH:mm:ss")) +
                                         @"&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) +
                                         @"&rotaid=" + App.Encrypt(rotaidfail);
                            // HandleClock and HandleClockFail are passed as callbacks, and they
                            // re-enable the buttons once the call reports back.
                            App.mp.CallServerFunctionRetry(url, false, HandleClock, HandleClockFail, true, failurl);
                        }
                        else
                        {
                            // A null location sends nothing in this mode; the buttons are simply
                            // re-enabled.
                            btnClockIn.IsEnabled = true;
                            btnClockOut.IsEnabled = true;
                        }

                    }
                    catch
                    {
                        // Any exception in the try block ends up here, and the same scan is sent
                        // with " " in place of latitude, longitude and geotime.
                        now = DateTime.Now;
                        string url2 = @"MultiQRAndLocate?wandtime=" + App.Encrypt(now.ToString("yyyy-MM-dd HH:mm:ss")) +
                                         @"&wandID=" + App.Encrypt(result.Text) +
                                         @"&buttonID=" + App.Encrypt(App.mp.m_szUnit) +
                                         @"&direction=" + App.Encrypt(dirn) +
                                         @"&latitude=" + App.Encrypt(" ") +
                                         @"&longitude=" + App.Encrypt(" ") +
                                         @"&geotime=" + App.Encrypt(" ") +
                                         @"&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) +
                                         @"&rotaid=" + App.Encrypt(rotaid);
                        var failurl2 = @"MultiQRAndLocate?wandtime=" + App.Encrypt(now.ToString("yyyy-MM-dd HH:mm:ss")) +
                                         @"&wandID=" + App.Encrypt(result.Text) +
                                         @"&buttonID=" + App.Encrypt(App.mp.m_szUnit) +
                                         @"&direction=" + App.Encrypt(dirn) +
                                         @"&latitude=" + App.Encrypt(" ") +
                                         @"&longitude=" + App.Encrypt(" ") +
                                         @"&geotime=" + App.Encrypt(" ") +
                                         @"&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) +
                                         @"&rotaid=" + App.Encrypt(rotaidfail);
                        // This fallback send uses the default rotaid pair, because the
                        // mock-provider check is only reached when a location came back.
                        App.mp.CallServerFunctionRetry(url2, false, HandleClock, HandleClockFail, true, failurl2);
                    }

                }
                else
                {
                    btnClockIn.IsEnabled = true;
                    btnClockOut.IsEnabled = true;
                }
            }
            else if (mode == 2)
            {
                if (result != null)
                {
                    lblMessage.Text += "Scanned Barcode: " + result.Text + "\r\n";
                    now = DateTime.Now;
                    // Mode 2 never asks for location, so the three location fields are always the
                    // encrypted single space.
                    string url = @"MultiQRAndLocate?wandtime=" + App.Encrypt(now.ToString("yyyy-MM-dd HH:mm:ss")) +
                                         @"&wandID=" + App.Encrypt(result.Text) +
                                         @"&buttonID=" + App.Encrypt(App.mp.m_szUnit) +
                                         @"&direction=" + App.Encrypt(dirn) +
                                         @"&latitude=" + App.Encrypt(" ") +
                                         @"&longitude=" + App.Encrypt(" ") +
                                         @"&geotime=" + App.Encrypt(" ") +
                                         @"&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) +
                                         @"&rotaid=" + App.Encrypt(rotaid);
                    var failurl = @"MultiQRAndLocate?wandtime=" + App.Encrypt(now.ToString("yyyy-MM-dd HH:mm:ss")) +
                                         @"&wandID=" + App.Encrypt(result.Text) +
                                         @"&buttonID=" + App.Encrypt(App.mp.m_szUnit) +
                                         @"&direction=" + App.Encrypt(dirn) +
                                         @"&latitude=" + App.Encrypt(" ") +
                                         @"&longitude=" + App.Encrypt(" ") +
                                         @"&geotime=" + App.Encrypt(" ") +
                                         @"&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) +
                                         @"&rotaid=" + App.Encrypt(rotaidfail);
                    App.mp.CallServerFunctionRetry(url, false, HandleClock, HandleClockFail, true, failurl);
                }
                else
                {
                    btnClockIn.IsEnabled = true;
                    btnClockOut.IsEnabled = true;
                }
            }
        }
        /// <summary>
        /// Button-driven entry point. Each early exit re-enables both buttons, because the tap
        /// handlers disabled them before calling here.
        /// </summary>
        private async void Clock(string dirn)
        {
            // Only the empty string is refused; an ID made of whitespace passes through.
            if (tbUnit.Text == "")
            {
                await DisplayAlert("Clock In / Out", "Please fill in your Staff ID before using this feature", "Close");
                btnClockIn.IsEnabled = true;
                btnClockOut.IsEnabled = true;
                return;
            }
            // Clears the previous message log so that each clocking attempt starts a fresh log.
            lblMessage.Text = "";
            DateTime now = DateTime.Now;
            
            // The typed text is compared with the stored copy as it stands, so only a changed ID
            // creates a new identifier.
            if (App.mp.m_szUnit != tbUnit.Text)
            {
                App.mp.CreateUniqueIdentifier();
            }
            App.mp.m_szUnit = tbUnit.Text;
            Application.Current.Properties["Unit"] = tbUnit.Text;

            
            try
            {
                string rotaid = "00";
                string rotaidfail = "01";
                
                // m_nMethod 2 means scan with location (ScanResult mode 1), 1 means scan only
                // (mode 2), and any other value means location only, carried out below.
                if (App.mp.m_nMethod == 2)
                {
                    
                    ZXing.Mobile.MobileBarcodeScanner scanner = new ZXing.Mobile.MobileBarcodeScanner();
                    // The awaited Scan result is passed on even when it is null (for example when
                    // the scan is cancelled); ScanResult handles null by re-enabling the buttons.
                    ZXing.Result result = await scanner.Scan();
                    ScanResult(result, 1, dirn);
                    return;
                }
                else if (App.mp.m_nMethod == 1)
                {
                    ZXing.Mobile.MobileBarcodeScanner scanner = new ZXing.Mobile.MobileBarcodeScanner();
                    ZXing.Result result = await scanner.Scan();
                    ScanResult(result, 2, dirn);
                    return;
                }
                // Location-only path: unlike ScanResult mode 1, a location failure here shows an
                // alert and sends nothing.
                try
                {

                    var request = new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(10));
                    Location location = await Geolocation.GetLocationAsync(request);

                    if (location != null)
                    {

                        if (location.IsFromMockProvider)
                        {
                            rotaid = "10";
                            rotaidfail = "11";
                        }
                        var geotime = location.Timestamp.DateTime.ToLocalTime();

                        now = DateTime.Now;
                        lblMessage.Text += "Latitude: " + location.Latitude.ToString() + ", Longitude: " + location.Longitude.ToString() + "\r\n";

                        // With no barcode, wandID is the encrypted single space and the ID typed
                        // by the user identifies the sender through buttonID.
                        var url = @"MultiQRAndLocate?wandtime=" + App.Encrypt(now.ToString("yyyy-MM-dd HH:mm:ss")) +
                                     @"&wandID=" + App.Encrypt(" ") +
                                     @"&buttonID=" + App.Encrypt(App.mp.m_szUnit) +
                                     @"&direction=" + App.Encrypt(dirn) +
                                     @"&latitude=" + App.Encrypt(location.Latitude.ToString()) +
                                     @"&longitude=" + App.Encrypt(location.Longitude.ToString()) +
                                     @"&geotime=" + App.Encrypt(geotime.ToString("yyyy-MM-dd HH:mm:ss")) +
                                     @"&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) +
                                     @"&rotaid=" + App.Encrypt(rotaid);

                        var failurl = @"MultiQRAndLocate?wandtime=" + App.Encrypt(now.ToString("yyyy-MM-dd HH:mm:ss")) +
                                    @"&wandID=" + App.Encrypt(" ") +
                                    @"&buttonID=" + App.Encrypt(App.mp.m_szUnit) +
                                    @"&direction=" + App.Encrypt(dirn) +
                                    @"&latitude=" + App.Encrypt(location.Latitude.ToString()) +
                                    @"&longitude=" + App.Encrypt(location.Longitude.ToString()) +
                                    @"&geotime=" + App.Encrypt(geotime.ToString("yyyy-MM-dd HH:mm:ss")) +
                                    @"&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) +
                                    @"&rotaid=" + App.Encrypt(rotaidfail);
                        App.mp.CallServerFunctionRetry(url, false, HandleClock, HandleClockFail, true, failurl);

                    }
                    else
                    {
                        // A null fix (no location returned) sends nothing and just restores the
                        // buttons.
                        btnClockIn.IsEnabled = true;
                        btnClockOut.IsEnabled = true;
                    }

                }
                catch
                {
                    await DisplayAlert("Clock In / Out", "Failed to get location", "Close");
                    btnClockIn.IsEnabled = true;
                    btnClockOut.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                // Outer catch for failures outside the location block, such as errors raised by
                // the barcode scanner; it shows the exception message.
                await DisplayAlert("Clock In / Out", "Clocking error - " + ex.Message, "Close");
                btnClockIn.IsEnabled = true;
                btnClockOut.IsEnabled = true;
                return;
            }
        }

        /// <summary>
        /// Disabling both buttons before Clock runs stops a second tap from starting a parallel
        /// clocking; Clock, ScanResult or the server callbacks turn them back on.
        /// </summary>
        private void ClockIn_Tapped(object sender, EventArgs e)
        {
            btnClockIn.IsEnabled = false;
            btnClockOut.IsEnabled = false;
            Clock("In");
        }
        private void ClockOut_Tapped(object sender, EventArgs e)
        {
            btnClockIn.IsEnabled = false;
            btnClockOut.IsEnabled = false;
            // Same flow as ClockIn_Tapped, with "Out" sent as the direction.
            Clock("Out");
        }


    }
}

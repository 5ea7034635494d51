/*
 * The page clocks a staff member in or out and brands itself from the settings held in App.mp. A
 * tap on either button disables both buttons and calls Clock with "In" or "Out". Depending on
 * App.mp.m_nMethod, Clock either opens a QRReader page or reads GPS itself and sends the clocking.
 * ScanResult takes a scanned code and builds the same MultiQRAndLocate request, with or without
 * coordinates. Every request goes to App.mp.CallServerFunctionRetry together with HandleClock and
 * HandleClockFail, and the buttons are enabled again in those handlers or on any early exit.
 */
using System;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using System.IO;
using Microsoft.Maui.Storage;
using Camera.MAUI.ZXingHelper;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using Microsoft.Maui.Devices.Sensors;

namespace LocationClock.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class home : ContentPage
    {
        /// <summary>
        /// Static reference to the most recently built page, also stored in App.ip, so code outside
        /// this page can reach it.
        /// </summary>
        public static home? ip;
        /// <summary>
        /// The direction of the clocking in progress, "In" or "Out". Clock and ScanResult set it,
        /// and HandleClock reads it to word its success message.
        /// </summary>
        private string m_dirn = "";

        public home()
        {
            InitializeComponent();
            // Both static references are set before anything else runs, so a handler that fires
            // later always finds this instance.
            ip = this;
            App.ip = this;
            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);
            BrandPage();
            tbUnit.Text = App.mp.m_szUnit;
            // With no server configured, the import page is pushed over this one. The push is not
            // awaited, so the constructor carries on.
            if (App.mp.m_szServer == "")
            {
                Navigation.PushAsync(new import());
            }
        }
        /// <summary>
        /// Decodes App.mp.m_szfrontimage from base64 into an image source. A value of three
        /// characters or fewer, for example "abc", counts as no image and gives null. A longer
        /// string that is not valid base64 makes Convert.FromBase64String throw.
        /// </summary>
        public ImageSource? LoadImage()
        {
            if (App.mp.m_szfrontimage.Length > 3)
            {
                //get bytes from base64
                byte[] bytes = Convert.FromBase64String(App.mp.m_szfrontimage);
                //Make it a MemoryStream
                return ImageSource.FromStream(() => new MemoryStream(bytes));
            }
            // Null tells BrandPage to hide the image.
            return null;
        }

        /// <summary>
        /// Applies company name, button colours, image and text from App.mp. Each value must be
        /// longer than three characters to be used, so "#FFF" (four characters) passes while "" and
        /// "red" do not.
        /// </summary>
        public void BrandPage()
        {
            lblCompany.Text = App.mp.m_szName;
            lblCompany.HorizontalOptions = LayoutOptions.End;

            // A dedicated clock-in colour gets white text. Otherwise the general m_szColour is
            // used with black text, and Color.FromHex is given that value whatever its length.
            if (App.mp.m_szincolour.Length > 3)
            {
                btnClockIn.BackgroundColor = Color.FromHex(App.mp.m_szincolour);
                btnClockIn.TextColor = Colors.White;
            }
            else
            {
                btnClockIn.BackgroundColor = Color.FromHex(App.mp.m_szColour);
                btnClockIn.TextColor = Colors.Black;
            }
            // Same rule as for the clock-in button, using the clock-out colour.
            if (App.mp.m_szoutcolour.Length > 3)
            {
                btnClockOut.BackgroundColor = Color.FromHex(App.mp.m_szoutcolour);
                btnClockOut.TextColor = Colors.White;
            }
            else
            {
                btnClockOut.BackgroundColor = Color.FromHex(App.mp.m_szColour);
                btnClockOut.TextColor = Colors.Black;
            }
            // LoadImage decodes the base64 again on each call, so it runs twice when an image
            // exists.
            if (LoadImage() != null)
            {
                img.Source = LoadImage();
                img.IsVisible = true;
            }
            else
            {
                img.IsVisible = false;
            }

            // Shorter front text hides the label rather than showing an empty one.
            if (App.mp.m_szfronttext.Length > 3)
            {
                lblText.Text = App.mp.m_szfronttext;
                lblText.IsVisible = true;
            }
            else
            {
                lblText.IsVisible = false;
            }
        }

        /// <summary>
        /// Leaves the page and saves the staff ID that was typed.
        /// </summary>
        private void Back_Tapped(object sender, EventArgs e)
        {
            // Handle the tap event here
            Navigation.PopAsync();

            // The old unit must be compared before m_szUnit is overwritten, or a change would
            // never produce a new identifier.
            if (App.mp.m_szUnit != tbUnit.Text)
            {
                App.mp.CreateUniqueIdentifier();
            }
            App.mp.m_szUnit = tbUnit.Text;
            // Persisted under "Unit" so the value survives a restart.
            Preferences.Set("Unit", tbUnit.Text);
        }

        /// <summary>
        /// Any reply re-enables the buttons; only a reply that starts with "OK" reports success and
        /// triggers reloading and resending of stored failures.
        /// </summary>
        public bool HandleClock(string szIn)
        {
            btnClockIn.IsEnabled = true;
            btnClockOut.IsEnabled = true;
            // The length check keeps Substring(0, 2) from throwing on a reply of zero or one
            // character. Any reply still re-enables the buttons.
            if (szIn.Length >= 2)
            {
                if (szIn.Substring(0, 2) == "OK")
                {
                    lblMessage.Text += "Clocked " + m_dirn + " successfully\r\n";
                    App.mp.LoadFailData();
                    App.mp.SendFailData();
                }
            }
            return true;
        }

        /// <summary>
        /// Handler for a failed send. The FailData is added to App.fds and the list is saved, so
        /// the clocking can be sent again later. The alert is not awaited, so the buttons are
        /// enabled at once.
        /// </summary>
        public bool HandleClockFail(FailData fd)
        {
            App.fds.Add(fd);
            App.mp.SaveFailData();
            DisplayAlert("Send Failure", fd.error, "OK");
            btnClockIn.IsEnabled = true;
            btnClockOut.IsEnabled = true;
            return true;
        }

        /// <summary>
        /// Sends a clocking for a scanned code. Mode 1 reads GPS first and mode 2 does not; these
        /// are the values Clock passes to QRReader. A null result sends nothing and only re-enables
        /// the buttons.
        /// </summary>
        public async void ScanResult(string result, int mode, string dirn)
        {
            m_dirn = dirn;
            DateTime local = DateTime.Now;
            // Each send builds two URLs, szurl and szfail, that differ only in rotaid. szurl
            // carries rotaid and szfail carries rotaidfail, so "00"/"01" by default and "10"/"11"
            // for a mock location.
            string rotaid = "00";
            string rotaidfail = "01";
            if (mode == 1)//get GPS and send both
            {
                if (result != null)
                {
                    lblMessage.Text += "Scanned Barcode: " + result + "\r\n";

                    try
                    {
                        // Waits up to 10 seconds for a high-accuracy fix. A timeout or exception
                        // goes to the catch below.
                        Location location = await Geolocation.Default.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.High, TimeSpan.FromSeconds(10)));
                        if (location != null)
                        {
                            if (location.IsFromMockProvider)
                            {
                                rotaid = "10";
                                rotaidfail = "11";

                            }
                            // The fix's timestamp is sent as geotime, converted to local time and
                            // in the same format as wandtime. wandtime is read again after the
                            // wait so that it reflects when the fix arrived.
                            DateTime geotime = location.Timestamp.DateTime.ToLocalTime();
                            local = DateTime.Now;
                            lblMessage.Text += "Latitude: " + location.Latitude.ToString() + ", Longitude: " + location.Longitude.ToString() + "\r\n";
                            // Each parameter value goes through App.Encrypt on its own; the
                            // parameter names stay plain. appid joins m_szID and m_szUnique with "
                            // - ".
                            string szurl = "MultiQRAndLocate?wandtime=" + App.Encrypt(local.ToString("yyyy-MM-dd HH:mm:ss")) + "&wandID=" + App.Encrypt(result) + "&buttonID=" + App.Encrypt(App.mp.m_szUnit) + "&direction=" + App.Encrypt(dirn) + "&latitude=" + App.Encrypt(location.Latitude.ToString()) + "&longitude=" + App.Encrypt(location.Longitude.ToString()) + "&geotime=" + App.Encrypt(geotime.ToString("yyyy-MM-dd HH:mm:ss")) + "&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) + "&rotaid=" + App.Encrypt(rotaid);
                            string szfail = "MultiQRAndLocate?wandtime=" + App.Encrypt(local.ToString("yyyy-MM-dd HH:mm:ss")) + "&wandID=" + App.Encrypt(result) + "&buttonID=" + App.Encrypt(App.mp.m_szUnit) + "&direction=" + App.Encrypt(dirn) + "&latitude=" + App.Encrypt(location.Latitude.ToString()) + "&longitude=" + App.Encrypt(location.Longitude.ToString()) + "&geotime=" + App.Encrypt(geotime.ToString("yyyy-MM-dd HH:mm:ss")) + "&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) + "&rotaid=" + App.Encrypt(rotaidfail);
                            App.mp.CallServerFunctionRetry(szurl, false, HandleClock, HandleClockFail, true, szfail);
                        }
                        else
                        {
                            // A null location sends nothing; only the buttons are re-enabled.
                            btnClockIn.IsEnabled = true;
                            btnClockOut.IsEnabled = true;
                        }
                    }
                    catch
                    {
                        // If the location cannot be read, the scan is still sent, with a single
                        // space as latitude, longitude and geotime. This differs from Clock's
                        // GPS-only path, which shows an alert and sends nothing.
                        local = DateTime.Now;
                        string szurl = "MultiQRAndLocate?wandtime=" + App.Encrypt(local.ToString("yyyy-MM-dd HH:mm:ss")) + "&wandID=" + App.Encrypt(result) + "&buttonID=" + App.Encrypt(App.mp.m_szUnit) + "&direction=" + App.Encrypt(dirn) + "&latitude=" + App.Encrypt(" ") + "&longitude=" + App.Encrypt(" ") + "&geotime=" + App.Encrypt(" ") + "&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) + "&rotaid=" + App.Encrypt(rotaid);
                        string szfail = "MultiQRAndLocate?wandtime=" + App.Encrypt(local.ToString("yyyy-MM-dd HH:mm:ss")) + "&wandID=" + App.Encrypt(result) + "&buttonID=" + App.Encrypt(App.mp.m_szUnit) + "&direction=" + App.Encrypt(dirn) + "&latitude=" + App.Encrypt(" ") + "&longitude=" + App.Encrypt(" ") + "&geotime=" + App.Encrypt(" ") + "&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) + "&rotaid=" + App.Encrypt(rotaidfail);
                        App.mp.CallServerFunctionRetry(szurl, false, HandleClock, HandleClockFail, true, szfail);

                    }
                }
                else
                {
                    btnClockIn.IsEnabled = true;
                    btnClockOut.IsEnabled = true;
                }
            }
            else if (mode == 2)//no gps and send once
            {
                if (result != null)
                {
                    lblMessage.Text += "Scanned Barcode: " + result + "\r\n";

                    local = DateTime.Now;
                    // Mode 2 always sends the blank-coordinate form, so rotaid stays "00" and
                    // rotaidfail stays "01".
                    string szurl = "MultiQRAndLocate?wandtime=" + App.Encrypt(local.ToString("yyyy-MM-dd HH:mm:ss")) + "&wandID=" + App.Encrypt(result) + "&buttonID=" + App.Encrypt(App.mp.m_szUnit) + "&direction=" + App.Encrypt(dirn) + "&latitude=" + App.Encrypt(" ") + "&longitude=" + App.Encrypt(" ") + "&geotime=" + App.Encrypt(" ") + "&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) + "&rotaid=" + App.Encrypt(rotaid);
                    string szfail = "MultiQRAndLocate?wandtime=" + App.Encrypt(local.ToString("yyyy-MM-dd HH:mm:ss")) + "&wandID=" + App.Encrypt(result) + "&buttonID=" + App.Encrypt(App.mp.m_szUnit) + "&direction=" + App.Encrypt(dirn) + "&latitude=" + App.Encrypt(" ") + "&longitude=" + App.Encrypt(" ") + "&geotime=" + App.Encrypt(" ") + "&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) + "&rotaid=" + App.Encrypt(rotaidfail);
                    App.mp.CallServerFunctionRetry(szurl, false, HandleClock, HandleClockFail, true, szfail);
                }
                else
                {
                    btnClockIn.IsEnabled = true;
                    btnClockOut.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Validates the staff ID, saves it, then goes one of three ways. m_nMethod 2 opens
        /// QRReader in mode 1 and m_nMethod 1 opens it in mode 2. Any other value reads GPS here
        /// and sends with a blank wandID.
        /// </summary>
        private async void Clock(string dirn)
        {
            m_dirn = dirn;
            // An empty staff ID stops the clocking. The buttons the tap handler disabled must be
            // enabled here, or they would stay disabled.
            if (tbUnit.Text == "")
            {
                await DisplayAlert("Clock In / Out", "Please fill in your Staff ID before using this feature", "Close");
                btnClockIn.IsEnabled = true;
                btnClockOut.IsEnabled = true;
                return;
            }
            // The message log is cleared only once a clocking actually starts. Later lines from
            // this method, ScanResult and HandleClock are appended to it.
            lblMessage.Text = "";
            DateTime local = DateTime.Now;

            // Same order as in Back_Tapped: compare the old unit, then overwrite it, then persist
            // it.
            if (App.mp.m_szUnit != tbUnit.Text)
            {
                App.mp.CreateUniqueIdentifier();
            }
            App.mp.m_szUnit = tbUnit.Text;
            Preferences.Set("Unit", tbUnit.Text);
            try
            {
                string rotaid = "00";
                string rotaidfail = "01";
                if (App.mp.m_nMethod == 2)//get QR then GPS then send
                {
                    // Once the reader page is shown, nothing else happens here. Any send then
                    // comes through ScanResult.
                    await Navigation.PushAsync(new QRReader(1, dirn));
                }
                else if (App.mp.m_nMethod == 1) //get QR then send without GPS
                {
                    await Navigation.PushAsync(new QRReader(2, dirn));
                }
                else
                {
                    try
                    {
                        // Same 10-second high-accuracy request as in ScanResult.
                        Location location = await Geolocation.Default.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.High, TimeSpan.FromSeconds(10)));
                        if (location != null)
                        {
                            if (location.IsFromMockProvider)
                            {
                                rotaid = "10";
                                rotaidfail = "11";

                            }
                            DateTime geotime = location.Timestamp.DateTime.ToLocalTime();
                            local = DateTime.Now;
                            lblMessage.Text += "Latitude: " + location.Latitude.ToString() + ", Longitude: " + location.Longitude.ToString() + "\r\n";
                            string szurl = "MultiQRAndLocate?wandtime=" + App.Encrypt(local.ToString("yyyy-MM-dd HH:mm:ss")) + "&wandID=" + App.Encrypt(" ") + "&buttonID=" + App.Encrypt(App.mp.m_szUnit) + "&direction=" + App.Encrypt(dirn) + "&latitude=" + App.Encrypt(location.Latitude.ToString()) + "&longitude=" + App.Encrypt(location.Longitude.ToString()) + "&geotime=" + App.Encrypt(geotime.ToString("yyyy-MM-dd HH:mm:ss")) + "&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) + "&rotaid=" + App.Encrypt(rotaid);
                            string szfail = "MultiQRAndLocate?wandtime=" + App.Encrypt(local.ToString("yyyy-MM-dd HH:mm:ss")) + "&wandID=" + App.Encrypt(" ") + "&buttonID=" + App.Encrypt(App.mp.m_szUnit) + "&direction=" + App.Encrypt(dirn) + "&latitude=" + App.Encrypt(location.Latitude.ToString()) + "&longitude=" + App.Encrypt(location.Longitude.ToString()) + "&geotime=" + App.Encrypt(geotime.ToString("yyyy-MM-dd HH:mm:ss")) + "&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) + "&rotaid=" + App.Encrypt(rotaidfail);
                            App.mp.CallServerFunctionRetry(szurl, false, HandleClock, HandleClockFail, true, szfail);
                        }
                        else
                        {
                            btnClockIn.IsEnabled = true;
                            btnClockOut.IsEnabled = true;
                        }
                    }
                    catch
                    {
                        // Here a failed location read shows an alert and sends nothing.
                        await DisplayAlert("Clock In / Out", "Failed to get location", "Close");
                        btnClockIn.IsEnabled = true;
                        btnClockOut.IsEnabled = true;
                    }
                }

            }
            catch (Exception ex)
            {
                // The outer catch covers failures outside the inner location try, such as
                // navigation to the reader page.
                await DisplayAlert("Clock In / Out", "Clocking error - " + ex.Message, "Close");
                btnClockIn.IsEnabled = true;
                btnClockOut.IsEnabled = true;
            }
        }

        /// <summary>
        /// Both buttons are disabled before Clock starts, so a second tap cannot start another
        /// clocking while the first one is running. Clock is async void and is not awaited.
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
            Clock("Out");
        }
    }
}

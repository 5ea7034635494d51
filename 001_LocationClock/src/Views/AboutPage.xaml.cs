/*
 * Shows the about screen, branded from the settings on App.mp: company name, button colours, a
 * logo and the ID text. Its Settings button leads to the PIN check before the settings page, while
 * Import opens the import page with no PIN.
 */
using System;
using System.IO;
using Microsoft.Maui.Controls;

namespace LocationClock.Views
{
    public partial class AboutPage : ContentPage
    {
        /// <summary>
        /// Set to each new AboutPage in its constructor, so it points at the latest one built.
        /// </summary>
        public static AboutPage ap;
        public AboutPage()
        {
            InitializeComponent();
            ap = this;
            BrandPage();
            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);
            lblVer.Text = App.mp.m_szID;

        }

        public ImageSource LoadImage()
        {
            // m_szImage holds the logo as base64 text; text that is not valid base64 makes this
            // throw FormatException.
            var imageBytes = Convert.FromBase64String(App.mp.m_szImage);

            // The bytes are decoded once, and the factory returns a fresh stream each time MAUI
            // asks for one.
            return ImageSource.FromStream(() => new MemoryStream(imageBytes));
        }
        public void BrandPage()
        {
            lblCompany.Text = App.mp.m_szName;
            btnSetting.BackgroundColor = Color.FromHex(App.mp.m_szColour);
            btnImport.BackgroundColor = Color.FromHex(App.mp.m_szColour);
            // An empty m_szImage means there is no custom logo, so the bundled picture is shown
            // instead.
            if (App.mp.m_szImage != "")
            {
                img.Source = LoadImage();
            }
            else
            {
                img.Source = "SytaVan_transp160x80.png";
            }
        }
        void Web_Tapped(object sender, EventArgs e)
        {
            Launcher.OpenAsync(new Uri("http://sytavan.example"));
        }
        void Settings_Tapped(object sender, EventArgs e)
        {
            Navigation.PushAsync(new PIN());
        }

        void Import_Tapped(object sender, EventArgs e)
        {
            Navigation.PushAsync(new import());
        }
    }
}

/*
 * Edits the app's connection and clocking settings. The constructor fills the fields from App.mp,
 * and Back copies them to App.mp and stores them in Preferences. Cancel leaves without saving, and
 * values put in by ForceSettings only count once Back is tapped.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Storage;


namespace LocationClock.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class settings : ContentPage
    {
        /// <summary>
        /// Set to each new settings page in its constructor.
        /// </summary>
        public static settings m_this;
        public settings()
        {
            InitializeComponent();
            m_this = this;
            BrandPage();
            tbIP.Text = App.mp.m_szServer;
            tbProduct.Text = App.mp.m_nProject.ToString();
            tbPIN.Text = App.mp.m_szPIN;
            tbTimeOut.Text = App.mp.m_nTimeOut.ToString();
            // Items are added in this order so that indexes 0, 1 and 2 stand for Geolocation, QR
            // Code and Both, matching the index kept in m_nMethod.
            cbMethod.Items.Add("Geolocation");
            cbMethod.Items.Add("QR Code");
            cbMethod.Items.Add("Both");
            cbMethod.SelectedIndex = App.mp.m_nMethod;
            NavigationPage.SetHasNavigationBar(this, false);            // hide Title banner at top of page
            NavigationPage.SetHasBackButton(this, false);               // Suppress back button on title bar
        }
        public void BrandPage()
        {
            lblCompany.Text = App.mp.m_szName;
            btnCancel.BackgroundColor = Color.FromHex(App.mp.m_szColour);
            btnBack.BackgroundColor = Color.FromHex(App.mp.m_szColour);
        }
        void Back_Tapped(object sender, System.EventArgs e)
        {
            // Force creation of unique identifier
            App.mp.CreateUniqueIdentifier();

            // The pop is not awaited, so the lines below still read this page's controls while
            // navigation runs.
            Navigation.PopToRootAsync();
            App.mp.m_szServer = tbIP.Text;
            App.mp.m_nProject = App.mp.Int32Parse(tbProduct.Text);
            App.mp.m_nTimeOut = App.mp.Int32Parse(tbTimeOut.Text);
            App.mp.m_szPIN = tbPIN.Text;
            Preferences.Set("IPAddress", App.mp.m_szServer);
            // Project, PIN and TimeOut are stored as the typed text, and Method as its index in
            // text form, not as the parsed numbers kept on App.mp.
            Preferences.Set("Project", tbProduct.Text);
            Preferences.Set("PIN", tbPIN.Text);
            Preferences.Set("TimeOut", tbTimeOut.Text);
            App.mp.m_nMethod = cbMethod.SelectedIndex;
            Preferences.Set("Method", cbMethod.SelectedIndex.ToString());
        }
        public void ForceSettings(String szIP, String szProject, String szTimeout, String szMethod)
        {
            tbIP.Text = szIP;
            tbProduct.Text = szProject;
            tbTimeOut.Text = szTimeout;
            int i = 0;
            // Selects the item whose text equals szMethod exactly; for example "Both" gives index
            // 2. A name that matches no item leaves the selection unchanged.
            foreach (String szSel in cbMethod.Items)
            {
                if(szSel == szMethod)
                {
                    cbMethod.SelectedIndex = i;
                }
                i++;
            }
        }
        void Cancel_Tapped(object sender, System.EventArgs e)
        {
            Navigation.PopToRootAsync();
        }
    }
}

/*
 * Guards the settings page behind a PIN. The entered text is compared with App.mp.m_szPIN: a match
 * pushes the settings page on top, and a mismatch shows an alert and pops this page.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace LocationClock.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PIN : ContentPage
	{
		public PIN()
		{
			InitializeComponent();

            BrandPage();

            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);

        }

        public void BrandPage()
        {
            lblCompany.Text = App.mp.m_szName;
            btnLogin.BackgroundColor = Color.FromHex(App.mp.m_szColour);
            btnBack.BackgroundColor = Color.FromHex(App.mp.m_szColour);

        }

        private void Back_Tapped(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }


        private void Login_Tapped(object sender, EventArgs e)
        {
            LoginTapped();
        }

        async Task LoginTapped()
        {
            string Value;

            // A box that was never filled in can give null Text. Mapping it to an empty string
            // lets a blank entry match an empty stored PIN.
            if (tbPIN.Text == null)
            {
                Value = "";
            }
            else
            {
                Value = tbPIN.Text;
            }

            // The comparison is exact and case-sensitive. After a wrong PIN the page is popped, so
            // each try starts again from the previous page.
            if (App.mp.m_szPIN == Value)
            {
               await Navigation.PushAsync(new settings());
            }
            else
            {
                await DisplayAlert("PIN Authority", "PIN incorrect", "OK");
                await Navigation.PopAsync();

            }

        }


    }
}

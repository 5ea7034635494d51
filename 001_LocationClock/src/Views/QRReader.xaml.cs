using System;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Camera.MAUI.ZXingHelper;
using ZXing;

namespace LocationClock.Views
{
    /// <summary>
    /// Replaces 1.37's scanner page. Mode and direction are handed back unchanged to
    /// home.ScanResult, which runs once: with the first code read, or with null after Back.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QRReader : ContentPage
    {
        private int m_nMode;
        private string m_dirn;
        // The camera can report the same code more than once; the flag makes only the first
        // result (or Back) close the page and reach ScanResult.
        private bool m_bScanned = false;

        public QRReader(int mode, string dirn)
        {
            InitializeComponent();
            m_nMode = mode;
            m_dirn = dirn;
            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);
            cameraView.BarCodeOptions = new BarcodeDecodeOptions
            {
                PossibleFormats = { BarcodeFormat.QR_CODE }
            };
        }

        private async void CameraView_CamerasLoaded(object sender, EventArgs e)
        {
            if (cameraView.Cameras.Count > 0)
            {
                cameraView.Camera = cameraView.Cameras.First();
                await cameraView.StartCameraAsync();
            }
        }

        private void CameraView_BarcodeDetected(object sender, BarcodeEventArgs args)
        {
            string code = args.Result[0].Text;
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                if (m_bScanned)
                    return;
                m_bScanned = true;
                await cameraView.StopCameraAsync();
                await Navigation.PopAsync();
                home.ip.ScanResult(code, m_nMode, m_dirn);
            });
        }

        private async void Back_Tapped(object sender, EventArgs e)
        {
            // Leaving without a code still calls ScanResult, so home's buttons come back.
            if (m_bScanned)
                return;
            m_bScanned = true;
            await cameraView.StopCameraAsync();
            await Navigation.PopAsync();
            home.ip.ScanResult(null, m_nMode, m_dirn);
        }
    }
}

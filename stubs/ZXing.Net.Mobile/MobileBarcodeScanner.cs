// Stand-in for the camera scanner of 1.37 (ZXing.Net.Mobile and ZXing.Net.Mobile.Forms, not
// served): only the members home uses. A scan decodes the picture the phone's camera sees.
using System;
using System.Threading.Tasks;
using Phone;
using Xamarin.Forms;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
    }

    public class MobileBarcodeScanner
    {
        /// <summary>The code in the camera's picture, or null when nothing readable is seen.</summary>
        public Task<Result> Scan()
        {
            return Task.FromResult(PhoneSettings.ReadQrCode());
        }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingDefaultOverlay : Grid
    {
        public bool ShowFlashButton { get; set; }
        public string TopText { get; set; }
        public string BottomText { get; set; }
        public event EventHandler FlashButtonClicked;
    }

    public class ZXingScannerPage : ContentPage
    {
        public delegate void ScanResultDelegate(Result result);
        public event ScanResultDelegate OnScanResult;
        public bool IsTorchOn { get; private set; }

        public ZXingScannerPage(ZXing.Mobile.MobileBarcodeScanningOptions options = null, View customOverlay = null)
        {
            Content = customOverlay;
        }

        public void ToggleTorch()
        {
            IsTorchOn = !IsTorchOn;
        }

        // Scanning starts when the page is shown; each code read is reported.
        protected override void OnAppearing()
        {
            base.OnAppearing();
            Result result = PhoneSettings.ReadQrCode();
            if (result != null)
                OnScanResult?.Invoke(result);
        }
    }
}

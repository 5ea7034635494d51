// Stand-in for Camera.MAUI's CameraView (package not served): one camera, and barcode detection
// that decodes the picture the phone's camera sees (Phone.PhoneSettings) with ZXing.Net.
using System.Collections.ObjectModel;
using Camera.MAUI.ZXingHelper;

namespace Camera.MAUI
{
    public enum CameraResult { Success, NoCameraSelected }

    public class CameraInfo
    {
    }

    public delegate void BarcodeResultHandler(object sender, BarcodeEventArgs args);

    public class CameraView : View
    {
        public ObservableCollection<CameraInfo> Cameras { get; } = new ObservableCollection<CameraInfo>();
        public CameraInfo Camera { get; set; }
        public bool BarCodeDetectionEnabled { get; set; }
        public BarcodeDecodeOptions BarCodeOptions { get; set; }
        public event EventHandler CamerasLoaded;
        public event BarcodeResultHandler BarcodeDetected;

        public CameraView()
        {
            Cameras.Add(new CameraInfo());
            // Raised later through the dispatcher, as on a phone, so the page's handlers are
            // attached by then.
            Dispatcher.Dispatch(() => CamerasLoaded?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// Decodes what the camera sees once; a code read with detection on raises BarcodeDetected,
        /// nothing readable raises nothing.
        /// </summary>
        public Task<CameraResult> StartCameraAsync()
        {
            if (Camera == null)
                return Task.FromResult(CameraResult.NoCameraSelected);
            ZXing.Result result = Phone.PhoneSettings.ReadQrCode();
            if (result != null && BarCodeDetectionEnabled)
                BarcodeDetected?.Invoke(this, new BarcodeEventArgs { Result = new ZXing.Result[] { result } });
            return Task.FromResult(CameraResult.Success);
        }

        public Task<CameraResult> StopCameraAsync()
        {
            return Task.FromResult(CameraResult.Success);
        }
    }
}

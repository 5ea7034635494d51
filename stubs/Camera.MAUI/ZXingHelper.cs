// Stand-in for Camera.MAUI's ZXingHelper types (package not served).
using ZXing;

namespace Camera.MAUI.ZXingHelper
{
    public class BarcodeDecodeOptions
    {
        public IList<BarcodeFormat> PossibleFormats { get; set; } = new List<BarcodeFormat>();
    }

    public class BarcodeEventArgs : EventArgs
    {
        public Result[] Result { get; set; }
    }
}

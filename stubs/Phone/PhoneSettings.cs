// Stand-in for the phone's own hardware and storage, shared by both phone stand-ins and the
// camera and GPS stand-ins: the data folder, the picture the camera sees and the GPS position.
// Each starts from an environment setting; the hosts' `camera` and `gps` commands change them.
using System;
using System.IO;
using SkiaSharp;
using ZXing;

namespace Phone
{
    public static class PhoneSettings
    {
        // PHONE_DATA: the phone's data folder (1.37's PropertyStore.forms, 1.40's Preferences).
        public static string DataFolder = Environment.GetEnvironmentVariable("PHONE_DATA") ?? Path.Combine(Environment.CurrentDirectory, "phone-data");
        // PHONE_CAMERA: the PNG the camera sees; empty when it sees nothing.
        public static string CameraPicture = Environment.GetEnvironmentVariable("PHONE_CAMERA") ?? "";
        // PHONE_GPS: "LAT LON", or "off" when location is switched off.
        public static string Gps = Environment.GetEnvironmentVariable("PHONE_GPS") ?? "off";

        /// <summary>The GPS fix as (latitude, longitude), or null when location is off.</summary>
        public static double[] GetPosition()
        {
            string[] parts = Gps.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                return null;
            return new double[] { double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) };
        }

        /// <summary>Decodes the QR code in the camera's picture; null when there is none or nothing readable.</summary>
        public static Result ReadQrCode()
        {
            if (CameraPicture == "" || !File.Exists(CameraPicture))
                return null;
            using (SKBitmap bmp = SKBitmap.Decode(CameraPicture))
            {
                if (bmp == null)
                    return null;
                using (SKBitmap bgra = bmp.Copy(SKColorType.Bgra8888))
                {
                    var source = new RGBLuminanceSource(bgra.Bytes, bgra.Width, bgra.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
                    var reader = new BarcodeReaderGeneric();
                    reader.Options.TryHarder = true;
                    return reader.Decode(source);
                }
            }
        }
    }
}

// Stands in for ZXing.Net.Maui (+ .Controls): the camera scanner view, whose scans the phone feeds in
// through Detect(code), and the QR generator view, whose code is encoded with the real ZXing.Net.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace ZXing.Net.Maui
{
    [Flags]
    public enum BarcodeFormat
    {
        QrCode = 1 << 0,
        DataMatrix = 1 << 1,
        Aztec = 1 << 2,
        Pdf417 = 1 << 3,
        Code128 = 1 << 4,
        Code39 = 1 << 5,
        Ean13 = 1 << 6,
        Ean8 = 1 << 7,
    }

    public static class BarcodeFormats
    {
        public const BarcodeFormat All = BarcodeFormat.QrCode | BarcodeFormat.DataMatrix | BarcodeFormat.Aztec
            | BarcodeFormat.Pdf417 | BarcodeFormat.Code128 | BarcodeFormat.Code39 | BarcodeFormat.Ean13 | BarcodeFormat.Ean8;
    }

    public enum CameraLocation
    {
        Rear,
        Front,
    }

    public class BarcodeReaderOptions
    {
        public bool AutoRotate { get; set; }
        public BarcodeFormat Formats { get; set; }
    }

    public class BarcodeResult
    {
        public string Value { get; init; }
        public BarcodeFormat Format { get; init; }
    }

    public class BarcodeDetectionEventArgs : EventArgs
    {
        public BarcodeDetectionEventArgs(BarcodeResult[] results) => Results = results;

        public BarcodeResult[] Results { get; }
    }
}

namespace ZXing.Net.Maui.Controls
{
    public class CameraBarcodeReaderView : View
    {
        public BarcodeReaderOptions Options { get; set; } = new();
        public CameraLocation CameraLocation { get; set; }

        public event EventHandler<BarcodeDetectionEventArgs> BarcodesDetected;

        /// <summary>The camera saw a QR code with this text.</summary>
        public void Detect(string code) =>
            BarcodesDetected?.Invoke(this, new BarcodeDetectionEventArgs(new[] { new BarcodeResult { Value = code, Format = BarcodeFormat.QrCode } }));
    }

    public class BarcodeGeneratorView : View
    {
        public BarcodeFormat Format { get; set; } = BarcodeFormat.QrCode;
        public string Value { get; set; }

        /// <summary>The modules of the code (one cell each, with ZXing's quiet zone); null without a value.</summary>
        public global::ZXing.Common.BitMatrix Encode()
        {
            if (string.IsNullOrEmpty(Value))
                return null;
            if (Format != BarcodeFormat.QrCode)
                throw new NotSupportedException("Barcode format " + Format);
            return new global::ZXing.MultiFormatWriter().encode(Value, global::ZXing.BarcodeFormat.QR_CODE, 0, 0);
        }
    }

    public static class BarcodeReaderAppBuilderExtensions
    {
        public static MauiAppBuilder UseBarcodeReader(this MauiAppBuilder builder) => builder;
    }
}

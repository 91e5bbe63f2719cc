// Stand-in for ZXing.Net.Mobile's MobileBarcodeScanner. It is the phone's camera: Scan decodes the
// picture (PNG) that the phone shows it next, with the served ZXing.Net; no picture is a cancel.
using System.Collections.Generic;
using System.Threading.Tasks;
using SkiaSharp;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public List<BarcodeFormat> PossibleFormats { get; set; }

        public bool AutoRotate { get; set; }
    }

    public class MobileBarcodeScanner
    {
        /// <summary>The picture the camera sees at the next scan; a scan uses it up.</summary>
        public static string NextPicture { get; set; }

        public string TopText { get; set; }

        public static void Initialize(object application)
        {
        }

        public Task<Result> Scan(MobileBarcodeScanningOptions options)
        {
            string picture = NextPicture;
            NextPicture = null;
            if (picture == null)
            {
                return Task.FromResult<Result>(null);
            }

            using (var bitmap = SKBitmap.Decode(picture).Copy(SKColorType.Bgra8888))
            {
                var source = new RGBLuminanceSource(bitmap.Bytes, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
                var reader = new BarcodeReaderGeneric();
                reader.Options.PossibleFormats = options?.PossibleFormats;
                reader.AutoRotate = options?.AutoRotate ?? false;
                // One still picture is one frame. Where the finder patterns are not found in it
                // (ZXing.Net misses them in about one code in fifty), the camera reads it again as
                // a phone held close reads it: the code filling the frame.
                var result = reader.Decode(source);
                if (result == null)
                {
                    reader.Options.PureBarcode = true;
                    result = reader.Decode(source);
                }
                return Task.FromResult(result);
            }
        }
    }
}

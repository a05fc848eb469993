// Stand-in for ZXing.Mobile's MobileBarcodeScanner, MobileBarcodeScanningOptions and CameraResolution: the phone's
// camera scanner, a device these machines lack. The camera is the static resolutions and frames a test or the
// example sets; Scan lets the options choose a resolution and decodes the frames with ZXing.Net.
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;

namespace ZXing.Mobile
{
    public class CameraResolution
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public delegate CameraResolution CameraResolutionSelectorDelegate(List<CameraResolution> availableResolutions);

    public class MobileBarcodeScanningOptions
    {
        public List<BarcodeFormat> PossibleFormats { get; set; }
        public CameraResolutionSelectorDelegate CameraResolutionSelector { get; set; }
    }

    public class MobileBarcodeScanner
    {
        // The camera: the resolutions it offers and the frames it delivers, each 32-bit BGRA pixels at the chosen resolution.
        public static List<CameraResolution> CameraResolutions { get; } = new List<CameraResolution>();
        public static List<byte[]> CameraFrames { get; } = new List<byte[]>();
        public static CameraResolution ChosenResolution { get; private set; }
        public static Application Context { get; private set; }

        public static void Initialize(Application app)
        {
            Context = app;
        }

        // Gives the first code found in the frames, or null (as when the user leaves the scanner) when none holds one.
        public Task<Result> Scan(MobileBarcodeScanningOptions options)
        {
            return Task.Run(() =>
            {
                var available = new List<CameraResolution>(CameraResolutions);
                var selector = options.CameraResolutionSelector;
                var res = ChosenResolution = selector != null ? selector(available) : (available.Count > 0 ? available[0] : null);
                if (res == null)
                    return null;

                var reader = new BarcodeReaderGeneric();
                reader.Options.PossibleFormats = options.PossibleFormats;
                foreach (var frame in CameraFrames.ToArray())
                {
                    var result = reader.Decode(new RGBLuminanceSource(frame, res.Width, res.Height, RGBLuminanceSource.BitmapFormat.BGRA32));
                    if (result != null)
                        return result;
                }
                return null;
            });
        }
    }
}

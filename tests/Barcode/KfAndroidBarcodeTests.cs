/*
 * Drives KfAndroidBarcode through ZXing's MobileBarcodeScanner, whose static lists supply the
 * camera resolutions and frames. A frame that holds a QR code must complete the scan with its
 * text. Frames without a code must end as a canceled error, and a camera that cannot be used must
 * end in an error. The last test checks which resolution is chosen.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Keysight.MobileX.Viewer.KfAndroid;
using Xunit;
using ZXing;
using ZXing.Common;
using ZXing.Mobile;

namespace Tests.Barcode
{
    public class KfAndroidBarcodeTests
    {
        // Scans with the camera as given and returns ("complete"|"error", text).
        static (string, string) Scan(CameraResolution[] resolutions, params byte[][] frames)
        {
            // The lists are static, so each scan clears whatever an earlier test left in them.
            MobileBarcodeScanner.CameraResolutions.Clear();
            MobileBarcodeScanner.CameraResolutions.AddRange(resolutions);
            MobileBarcodeScanner.CameraFrames.Clear();
            MobileBarcodeScanner.CameraFrames.AddRange(frames);
            var done = new TaskCompletionSource<(string, string)>();
            var barcode = new KfAndroidBarcode();
            barcode.Initialize(new Application());
            // Both callbacks use TrySetResult, so the first answer wins and any later ones are
            // ignored.
            barcode.ScanBarcode(text => done.TrySetResult(("complete", text)), text => done.TrySetResult(("error", text)));
            // A scan that never calls back fails here after ten seconds instead of hanging the
            // test.
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(10)));
            return done.Task.Result;
        }

        static CameraResolution Res(int width, int height) => new CameraResolution { Width = width, Height = height };

        [Fact]
        public void FrameWithQrCodeCompletesWithItsText()
        {
            var writer = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new EncodingOptions { Width = 1280, Height = 720 }
            };
            var pixels = writer.Write("kf://node/plugin").Pixels;

            // The blank first frame has the coded frame's size at 4 bytes per pixel, so the scan
            // has to move past it to reach the code.
            Assert.Equal(("complete", "kf://node/plugin"), Scan(new[] { Res(1280, 720) }, new byte[1280 * 720 * 4], pixels));
        }

        [Fact]
        public void ScanWithoutCodeIsCanceled_FailedScanIsAnError()
        {
            Assert.Equal(("error", "Canceled."), Scan(new[] { Res(1280, 720) }, new byte[1280 * 720 * 4]));
            // A camera whose only resolution is 0x0 can't start the scan.
            Assert.Equal("error", Scan(new[] { Res(0, 0) }, new byte[0]).Item1);
        }

        [Fact]
        public void ResolutionClosestTo1280x720IsChosenFirstOfEquals()
        {
            var first = Res(1280, 960);
            // 1280x960 and 1280x480 both match the width and miss 720 by 240 rows, so the one
            // earlier in the list must be chosen. No frames are given; only the choice is checked.
            Scan(new[] { Res(1920, 1080), first, Res(1280, 480), Res(640, 480) });
            Assert.Same(first, MobileBarcodeScanner.ChosenResolution);
        }
    }
}

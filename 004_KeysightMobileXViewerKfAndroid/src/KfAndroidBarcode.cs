/*
 * Reads one QR code per ScanBarcode call through the ZXing mobile scanner, then reports either the
 * decoded text or an error message to the caller's callbacks once the asynchronous scan ends.
 */
using System;
using System.Collections.Generic;
using Android.App;
using ZXing;
using ZXing.Mobile;

namespace Keysight.MobileX.Viewer.KfAndroid
{
    public class KfAndroidBarcode
    {
        public KfAndroidBarcode()
        {
        }

        public void Initialize(Application app)
        {
            MobileBarcodeScanner.Initialize(app);
        }

        public void ScanBarcode(Action<string> onComplete, Action<string> onError)
        {
            var options = new MobileBarcodeScanningOptions();
            options.PossibleFormats = new List<BarcodeFormat>()
            { BarcodeFormat.QR_CODE };

            options.CameraResolutionSelector = delegate (List<CameraResolution> availableResolutions)
            {  // Take the resolution closest to 1280x720.
                int mindelta = int.MaxValue;
                CameraResolution bestMatch = null;
                foreach (var res in availableResolutions)
                {
                    // The score sums the absolute width and height gaps: 1920x1080 scores
                    // 640+360=1000, while 1280x960 scores 0+240=240 and wins. On a tie the earlier
                    // entry stays, because only a strictly smaller score replaces it.
                    int resolutionDelta = Math.Abs(1280 - res.Width) + Math.Abs(720 - res.Height);
                    if (resolutionDelta < mindelta)
                    {
                        mindelta = resolutionDelta;
                        bestMatch = res;
                    }
                }
                // An empty list leaves this null.
                return bestMatch;
            };

            var scanner = new ZXing.Mobile.MobileBarcodeScanner();
            scanner.Scan(options).ContinueWith(
                (antecedent) =>
                {
                    // A failed scan (no camera access, a scanner that can't start) reports its error.
                    if (antecedent.IsFaulted)
                    {
                        // GetBaseException unwraps the AggregateException to its innermost cause.
                        onError?.Invoke(antecedent.Exception.GetBaseException().Message);
                        return;
                    }
                    // A scan that ends without a result is reported through onError with a fixed
                    // message.
                    if (antecedent.Result == null)
                    {
                        onError?.Invoke("Canceled.");
                        return;
                    }

                    onComplete?.Invoke(antecedent.Result.Text);
                });
        }
    }
}

/*
 * Exercises AndroidOS against the platform stubs: asking the user to enable Bluetooth, turning
 * scan broadcasts into discovered-device events, sending SMS and decoding image bytes. The stubs'
 * state is static (the default adapter, the SMS sender, the registered receivers), so each test
 * sets the part it reads, and the class shares a collection with the other platform tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Bluetooth;
using Android.Telephony;
using Keysight.CommunicationsFabric.Protocol;
using Keysight.MobileX.AppLibrary;
using Xunit;

namespace Tests.AppLibrary
{
    class TestActivity : AndroidActivity
    {
    }

    // The phone's OS with its application directory in a folder of the test's own.
    class TestOS : AndroidOS
    {
        public TestOS(string dir, AndroidActivity activity)
        {
            ApplicationDirectory = dir;
            MainActivity = activity;
        }
    }

    /// <summary>
    /// Tests in one xUnit collection do not run in parallel, which keeps the static adapter and
    /// sender from being changed under another test.
    /// </summary>
    [Collection("Platform")]
    public class AndroidOSTests
    {
        readonly TestActivity activity = new TestActivity();
        readonly TestOS os;

        public AndroidOSTests()
        {
            os = new TestOS(Path.GetTempPath(), activity);
        }

        /// <summary>
        /// The answer comes only through the callback; it stays null unless EnableBluetooth calls
        /// back before returning.
        /// </summary>
        bool? EnableBluetooth()
        {
            bool? answer = null;
            os.EnableBluetooth(b => answer = b);
            return answer;
        }

        [Fact]
        public void EnableBluetooth_AnswersByAdapterState()
        {
            // With no radio the answer is false at once.
            BluetoothAdapter.DefaultAdapter = null;
            Assert.False(EnableBluetooth());

            BluetoothAdapter.DefaultAdapter = new BluetoothAdapter { IsEnabled = true };
            Assert.True(EnableBluetooth());

            // Disabled: the user is asked; the answer is the adapter's state afterwards.
            BluetoothAdapter.DefaultAdapter = new BluetoothAdapter();
            // UserAnswer is the result the activity reports for the enable request.
            activity.UserAnswer = Result.Canceled;
            Assert.False(EnableBluetooth());
            activity.UserAnswer = Result.Ok;
            Assert.True(EnableBluetooth());
            // Accepting the request must also switch the adapter on.
            Assert.True(BluetoothAdapter.DefaultAdapter.IsEnabled);
        }

        [Fact]
        public void Discovery_ReportsAcceptedDevicesOnce_RescanKeepsKnownDevice_CompletesScan()
        {
            var radio = new BluetoothAdapter { IsEnabled = true };
            BluetoothAdapter.DefaultAdapter = radio;
            var meter = new BluetoothDevice("Keysight U1282A", "00:11:22:33:44:55", Bond.Bonded);
            radio.DevicesInRange.Add(meter);
            radio.DevicesInRange.Add(new BluetoothDevice("Headset", "00:11:22:33:44:66", Bond.None));
            var discovery = (AndroidDeviceDiscovery)os.DeviceDiscovery;
            var found = new List<ArgMap>();
            discovery.DevicesDiscovered += (s, e) => found.Add(e.NewDevice);
            int completed = 0;

            // The stub adapter broadcasts every found device and the end of the scan before
            // StartDiscovery returns, so the scan is complete once StartScan returns.
            discovery.StartScan(() => completed++);
            Assert.Equal(1, completed);
            // Two devices are in range but only the bonded meter is reported.
            var first = Assert.Single(found);
            Assert.Equal("Keysight U1282A", first["name"]);
            Assert.Equal("00:11:22:33:44:55", first["address"]);
            Assert.Equal(true, first["bonded"]);

            // A rescan's broadcast carries a new object for the same device: a repeat, so the
            // known device is kept.
            radio.DevicesInRange[0] = new BluetoothDevice("Keysight U1282A", meter.Address, Bond.Bonded);
            // The new object equals the old one because BluetoothDevice compares addresses, so
            // nothing more is reported.
            discovery.StartScan(() => completed++);
            Assert.Equal(2, completed);
            Assert.Single(found);
        }

        [Fact]
        public void SendSms_ReachesSender_SourceIsNoServiceCentre()
        {
            // A unique text, because SmsManager.Default keeps every message sent in any test.
            string text = "hello " + Guid.NewGuid();
            os.SendSms("5551234", "5550000", text);
            // The second number is not passed on as the service centre; the sender receives null
            // there.
            Assert.Contains(Tuple.Create("5551234", (string)null, text), SmsManager.Default.Sent);
        }

        [Fact]
        public void BitmapFromBytes_Decodes()
        {
            // A 2x1 24-bit BMP: one blue pixel, one red pixel (stored BGR), rows padded to 4 bytes.
            var bmp = new MemoryStream();
            var w = new BinaryWriter(bmp);
            // File header: "BM", file size 62 (14 + 40 + 8 bytes), two reserved zero halves, and
            // pixel data at offset 54.
            w.Write((byte)'B'); w.Write((byte)'M'); w.Write(62); w.Write(0); w.Write(54);
            // Info header of 40 bytes: width 2, height 1, one plane, 24 bits per pixel.
            w.Write(40); w.Write(2); w.Write(1); w.Write((short)1); w.Write((short)24);
            // No compression, 8 bytes of pixel data, 2835 pixels per metre each way, no palette.
            w.Write(0); w.Write(8); w.Write(2835); w.Write(2835); w.Write(0); w.Write(0);
            // First pixel B=255 (blue), second R=255 (red), then two padding bytes to make a row
            // of 8.
            w.Write(new byte[] { 255, 0, 0, 0, 0, 255, 0, 0 });

            var image = ImageOf(os.BitmapFromBytes(bmp.ToArray()));
            Assert.Equal(2, image.Width);
            // Decoded as RGBA, the blue pixel gives 0,0,255,255 and the red one 255,0,0,255.
            Assert.Equal(new byte[] { 0, 0, 255, 255, 255, 0, 0, 255 }, image.Pixels);
            // Reading an instance field of a null object throws, so this needs BitmapFromBytes to
            // return an AndroidBitmap whose _image is null when decoding fails.
            Assert.Null(ImageOf(os.BitmapFromBytes(new byte[] { 1, 2, 3 })));
        }

        /// <summary>
        /// Reads the private _image of an AndroidBitmap by reflection; any other IBitmap makes
        /// GetValue throw.
        /// </summary>
        static Android.Graphics.Bitmap ImageOf(IBitmap bitmap)
        {
            return (Android.Graphics.Bitmap)typeof(AndroidBitmap)
                .GetField("_image", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(bitmap);
        }
    }
}

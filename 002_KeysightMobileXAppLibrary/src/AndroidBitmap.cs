using System.IO;
using KeysightAndroid = Android;

namespace Keysight.MobileX.AppLibrary
{
    public class AndroidBitmap : IBitmap
    {
        KeysightAndroid.Graphics.Bitmap _image;

        KeysightAndroid.Graphics.Bitmap Image
        {
            set { _image = value; }
        }

        /// <summary>
        /// Decodes the bytes at once; the stream is disposed after decoding.
        /// </summary>
        public AndroidBitmap (byte[] data)
        {
            OS.Instance.TimeLog.Stamp ("Android Bitmap Begin");
            using (var ms = new MemoryStream (data))
            {
                Image = KeysightAndroid.Graphics.BitmapFactory.DecodeStream (ms);
            }
            OS.Instance.TimeLog.Stamp ("Android Bitmap Begin");
        }
    }
}

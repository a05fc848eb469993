/*
 * Decodes an image from a byte array into an Android bitmap kept in a private field, with time-log
 * stamps around the decode.
 */
using System.IO;

namespace Keysight.MobileX.AppLibrary
{
    public class AndroidBitmap : IBitmap
    {
        Android.Graphics.Bitmap _image;

        Android.Graphics.Bitmap Image
        {
            set { _image = value; }
        }

        public AndroidBitmap (byte[] data)
        {
            OS.Instance.TimeLog.Stamp ("Android Bitmap Begin");
            using (var ms = new MemoryStream (data))
            {
                Image = Android.Graphics.BitmapFactory.DecodeStream (ms);
            }
            OS.Instance.TimeLog.Stamp ("Android Bitmap Begin");
        }
    }
}

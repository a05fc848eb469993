// Stand-in for the phone platform's Android.Graphics bitmaps (Mono.Android): decoding hands on to
// StbImageSharp, which reads PNG, JPEG, BMP, GIF and the like.
using System.IO;
using StbImageSharp;

namespace Android.Graphics
{
    public class Bitmap
    {
        internal Bitmap(int width, int height, byte[] pixels)
        {
            Width = width;
            Height = height;
            Pixels = pixels;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }

        /// <summary>
        /// RGBA bytes, row by row.
        /// </summary>
        public byte[] Pixels { get; private set; }
    }

    public static class BitmapFactory
    {
        /// <summary>
        /// Null when the stream holds no image it can decode, as on the platform.
        /// </summary>
        public static Bitmap DecodeStream(Stream stream)
        {
            try
            {
                ImageResult image = ImageResult.FromStream(stream, ColorComponents.RedGreenBlueAlpha);
                return new Bitmap(image.Width, image.Height, image.Data);
            }
            catch (System.Exception)
            {
                return null;
            }
        }
    }
}

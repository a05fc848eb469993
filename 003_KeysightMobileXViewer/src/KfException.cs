using System;

namespace Keysight.MobileX.Viewer
{
    /// <summary>
    /// A failure of the viewer that carries one of the <see cref="Keysight.MobileX.Errors"/> codes.
    /// </summary>
    public class KfException : Exception
    {
        public readonly int errCode;

        public KfException(Errors errCode, string message, Exception innerException = null)
            : base(message, innerException)
        {
            this.errCode = (int)errCode;
        }
    }
}

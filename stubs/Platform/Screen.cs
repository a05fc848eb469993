// Stand-ins for the phone platform's screen types (Mono.Android): saved state, the device
// configuration, screen orientations and URIs. Each keeps what it is given.
namespace Android.OS
{
    public class Bundle
    {
    }
}

namespace Android.Content.Res
{
    public class Configuration
    {
        public int ScreenWidthDp { get; set; }
        public int ScreenHeightDp { get; set; }
    }

    public class Resources
    {
        public Configuration Configuration { get; set; } = new Configuration();
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
        User = 2,
        Behind = 3,
        Sensor = 4,
        Nosensor = 5,
        SensorLandscape = 6,
        SensorPortrait = 7,
        ReverseLandscape = 8,
        ReversePortrait = 9,
        FullSensor = 10
    }
}

namespace Android.Net
{
    public class Uri
    {
        readonly string _text;

        Uri(string text)
        {
            _text = text;
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        public override string ToString()
        {
            return _text;
        }
    }
}

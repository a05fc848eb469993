// Stand-ins for the phone platform's Java.* types (Mono.Android) and Android.OS.Environment, a host
// that these machines lack. Shared storage is a folder of this machine, which an example may set.
namespace Java.Lang
{
    public class Object
    {
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }
}

namespace Java.Util
{
    public class UUID : Java.Lang.Object
    {
        readonly System.Guid _value;

        UUID(System.Guid value)
        {
            _value = value;
        }

        public static UUID FromString(string name)
        {
            return new UUID(System.Guid.Parse(name));
        }

        public override string ToString()
        {
            return _value.ToString();
        }
    }
}

namespace Android.OS
{
    public static class Environment
    {
        public static Java.IO.File ExternalStorageDirectory { get; set; } =
            new Java.IO.File(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile));
    }
}

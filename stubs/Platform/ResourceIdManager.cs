// Stand-in for the phone platform's Android.Runtime.ResourceIdManager (Mono.Android), a host that these machines lack.
// Resource ids here are the fixed values written in the parts' Resource classes, so there is nothing to update.
namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}

// The fabric's logging names the namespace Android.Util but uses none of its types; a namespace
// exists for other assemblies only while it holds a type.
namespace Android.Util
{
    internal static class NamespaceHolder
    {
    }
}

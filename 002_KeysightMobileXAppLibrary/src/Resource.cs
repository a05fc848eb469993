#pragma warning disable 1591 // missing XML comment

namespace Keysight.MobileX.AppLibrary
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
    public class Resource
    {
        
        static Resource()
        {
            global::Android.Runtime.ResourceIdManager.UpdateIdValues();
        }

        public class String
        {
            
            public static int ApplicationName = 2130837505;
            
            public static int Hello = 2130837504;
            
            static String()
            {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
        }
    }
}
#pragma warning restore 1591

#pragma warning disable 1591

namespace Keysight.CommunicationsFabric.Protocol
{
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
	public partial class Resource
	{
		static Resource()
		{
			Android.Runtime.ResourceIdManager.UpdateIdValues();
		}

		public partial class String
		{
			
			// aapt resource value: 0x7f010001
			public static int ApplicationName = 2130837505;
			
			// aapt resource value: 0x7f010000
			public static int Hello = 2130837504;
			
			static String()
			{
				Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
		}
	}
}
#pragma warning restore 1591

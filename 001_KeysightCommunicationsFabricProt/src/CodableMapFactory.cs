/*
 * Base for mapping objects to and from ArgMap; subclasses must implement Decode, while Encode and
 * CreateObject return null unless overridden.
 */
namespace Keysight.CommunicationsFabric.Protocol
{
	public abstract class CodableMapFactory
	{
		public string CodableName
		{
			get;
			protected set;
		}

		public virtual ArgMap Encode(object instance)
		{
			return null;
		}

		public abstract object Decode(ArgMap encodedMap);

		public virtual object CreateObject(string keyName, System.Type objectType, int size)
		{
			return null;
		}
	}
}

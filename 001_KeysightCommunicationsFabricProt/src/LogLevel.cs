using System;
using System.Collections.Generic;
using Android.Util;
using System.Globalization;

namespace Keysight.CommunicationsFabric.Protocol
{
	/// <summary>
	/// LogLevel class, it can change to whichever case out of the available cases.
	/// </summary>
	public class LogLevel
	{
		/// <summary>
		/// These lookups are filled by the constructor as each static level field is initialised.
		/// </summary>
		static Dictionary<string, LogLevel> str2Level;
		static LogLevel[] int2Level;

		internal string Name { get; private set; }
		public int Value { get; private set; }

		public static readonly LogLevel Trace = new LogLevel ("Trace", 6);
		public static readonly LogLevel Debug = new LogLevel ("Debug", 5);
		public static readonly LogLevel Info = new LogLevel ("Info", 4);
		public static readonly LogLevel Warn = new LogLevel ("Warn", 3);
		public static readonly LogLevel Error = new LogLevel ("Error", 2);
		public static readonly LogLevel Fatal = new LogLevel ("Fatal", 1);
		public static readonly LogLevel Off = new LogLevel ("Off", 0);

			/// <summary>
			/// Internal constructor for LogLevel class
			/// </summary>
			/// <remarks> Should only be used for creating default enum </remarks>
			/// <param name="name">name for the log level</param> 
			/// <param name="val">corresponding LogLevel value</param>
			/// <returns>LogLevel instance</returns>
		internal LogLevel (string name, int val)
		{
			Name = name;
			Value = val;

			if (str2Level == null)
				str2Level = new Dictionary<string, LogLevel> ();

			// Keys are lowercased with the invariant culture so lookups do not depend on the case
			// of the name.
			str2Level [name.ToLower (CultureInfo.InvariantCulture)] = this;

			if (int2Level == null)
				int2Level = new LogLevel[7];
			int2Level [val] = this;
		}
		/// <summary>
		/// Overrides the ToString() method
		/// </summary>
		/// <returns>name of the log level</returns>
		public override string ToString ()
		{
			return Name;
		}

		/// <summary>
		/// Gets log level according to the given name
		/// </summary>
		/// <remarks> If name provided is not in str2level dictionary, it returns Off level  </remarks>
		/// <param name="levelname">log level's name</param> 
		/// <returns>LogLevel</returns>
		public static LogLevel GetLevel (string levelName)
		{
			LogLevel level;
			// Unknown names return Off rather than failing; a null name throws on ToLower.
			if (!str2Level.TryGetValue (levelName.ToLower (CultureInfo.InvariantCulture), out level) || level == null)
				level = Off;
			return level;
		}
	}
}

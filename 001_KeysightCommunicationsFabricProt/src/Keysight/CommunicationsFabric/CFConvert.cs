using System;
using System.Collections.Generic;
using System.Globalization;
using System.Collections;
using Keysight.CommunicationsFabric.Protocol;

namespace Keysight.CommunicationsFabric
{
    /// <summary>
    /// Used to safely convert object data types to String, float, and double.
    /// The object is expected to be any data type that supports the IConvertible interface.
    /// To convert non-primitive data types, please deserialize to the correct data type then
    /// use these converters to convert that data.
    /// </summary>
    public static class CFConvert
    {
        /// <summary>
        /// Returns the same map instance when given one, wraps any other IDictionary, and returns
        /// null for all other types, including null.
        /// </summary>
        internal static ArgMap ToArgMap(object obj)
        {
            if(obj is ArgMap)
                return (ArgMap)obj;
            if(obj is IDictionary)
                return new ArgMap((IDictionary)obj);
            return null;
        }

        internal static ArgList ToArgList(object obj)
        {
            if(obj is ArgList)
                return (ArgList)obj;
            if(obj is ICollection)
                return new ArgList((ICollection)obj);
            return null;
        }

        /// <summary>
        /// Converts the specified value to a Boolean.
        /// </summary>
        /// <param name="value">a <see cref="System.Object"/></param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">case was null</exception>
        public static bool ToBool(object value)
        {
            return ToBool(value, false, true);
        }

        /// <summary>
        /// Converts the specified value to a Boolean.
        /// </summary>
        /// <param name="value">a <see cref="System.Object"/></param>
        /// <param name="defaultValue">a default value to return</param>
        /// <returns></returns>
        public static bool ToBool(object value, bool defaultValue)
        {
            return ToBool(value, defaultValue, false);
        }
        /// <summary>
        /// Converts the specified value to a Boolean.
        /// </summary>
        /// <param name="value">a <see cref="System.Object"/></param>
        /// <param name="defaultValue">a default value to return</param>
        /// <param name="throws">if conversion fails exception will be thrown</param>
        /// <returns>converted value</returns>
        private static bool ToBool(object value, bool defaultValue, bool throws)
        {
            // The public one-argument overloads pass throws=true and throw on null; the overloads
            // that take a default return that default instead.
            if(value == null)
            {
                if(throws)
                    throw new ArgumentNullException("value");
                return defaultValue;
            }
            if( value is Boolean)
                return (bool)value;
            // Numeric types are true when they round to a nonzero whole number, so 0.4 counts as 0
            // and gives false. NaN gives false, and values too large for Int64 give true.
            if(CommunicationUtilities.IsNumericType(value.GetType())) {
                return Math.Abs(Convert.ToDouble(value, CultureInfo.InvariantCulture)) > 0.5;
            }
            // Strings match case-insensitively: "false", "off" and the empty string are false, and
            // "true" and "on" are true. Anything else is parsed as a number, so "2" gives true and
            // "0.0" gives false.
            string s = Convert.ToString(value,CultureInfo.InvariantCulture).ToLower(CultureInfo.InvariantCulture);

            if("false".Equals(s) || "off".Equals(s) || String.IsNullOrEmpty(s))
                return false;
            else if("true".Equals(s) || "on".Equals(s))
                return true;
            double d;
            if(throws)
                d = Convert.ToDouble(s, CultureInfo.InvariantCulture);
            else if(!double.TryParse(s, System.Globalization.NumberStyles.Float|NumberStyles.AllowThousands|NumberStyles.AllowDecimalPoint|NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out d))
                return defaultValue;
            return (d > 0.0) || (d < 0.0);
        }

        /// <summary>
        /// Tick count of the Unix epoch, used to turn DateTime values into seconds since 1970 UTC.
        /// </summary>
        private static readonly Int64 UtcTicksSince1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;

        /// <summary>
        /// Converts the specified value to a <see cref="System.Single"/>.
        /// </summary>
        /// <param name="value">a <see cref="System.Object"/></param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">case was null</exception>
        public static float ToFloat32(object value)
        {
            return ToFloat32(value, 0f, true);
        }

        /// <summary>
        /// Converts the specified value to a <see cref="System.Single"/>.
        /// </summary>
        /// <param name="value">a <see cref="System.Object"/></param>
        /// <param name="defaultValue">a default value to return</param>
        /// <returns></returns>
        public static float ToFloat32(object value, float defaultValue)
        {
            return ToFloat32(value, defaultValue, false);
        }
        /// <summary>
        /// Converts the specified value to a <see cref="System.Single"/>.
        /// </summary>
        /// <param name="value">a <see cref="System.Object"/></param>
        /// <param name="defaultValue">a default value to return</param>
        /// <param name="throws">if conversion fails exception will be thrown</param>
        /// <returns>converted value</returns>
        private static float ToFloat32(object value, float defaultValue, bool throws)
        {
            if(value == null)
            {
                if(throws)
                    throw new ArgumentNullException("value");
                return defaultValue;
            }
            // A DateTime becomes seconds since the Unix epoch after conversion to UTC;
            // 1970-01-01T00:01:00Z gives 60. Float precision loses sub-second detail for
            // present-day dates.
            if (value is DateTime)
            {
                var v = (DateTime)value;
                v = v.ToUniversalTime();
                return Convert.ToSingle((v.Ticks - UtcTicksSince1970)/10000000.0);
            }
            if (value is TimeSpan)
            {
                // A TimeSpan becomes total seconds; 10,000,000 ticks make one second, so 1.5 s
                // gives 1.5.
                return Convert.ToSingle(((TimeSpan)value).Ticks)/TimeSpan.TicksPerSecond;
            }
            // In non-throwing mode only non-empty strings take this invariant-culture parse path.
            // Other types fall through to Convert, with any failure mapped to the default.
            if(!throws)
            {
                // handle unknown object in non-throwing way
                String s = value as string;
                if(!String.IsNullOrEmpty(s))
                {
                    // try to parse it
                    float f;
                    if(!float.TryParse(s,
                        System.Globalization.NumberStyles.Float|NumberStyles.AllowThousands|NumberStyles.AllowDecimalPoint|NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out f))
                        return defaultValue;
                    return f;
                }

            }
            try
            {
                return Convert.ToSingle(value, CultureInfo.InvariantCulture);
            }catch
            {
                if(throws) {
                    throw;
                }
                return defaultValue;
            }
        }
        /// <summary>
        /// Converts the specified value to a <see cref="System.Double"/>.
        /// </summary>
        /// <param name="value">a <see cref="System.Object"/></param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">case was null</exception>
        public static double ToFloat64(object value)
        {
            return ToFloat64(value, 0.0, true);
        }

        /// <summary>
        /// Converts the specified value to a <see cref="System.Double"/>.
        /// </summary>
        /// <param name="value">a <see cref="System.Object"/></param>
        /// <param name="defaultValue">a default value to return</param>
        /// <returns></returns>
        public static double ToFloat64(object value, double defaultValue)
        {
            return ToFloat64(value, defaultValue, false);
        }
        /// <summary>
        /// Converts the specified value to a <see cref="System.Double"/>.
        /// </summary>
        /// <param name="value">a <see cref="System.Object"/></param>
        /// <param name="defaultValue">a default value to return</param>
        /// <param name="throws">if conversion fails exception will be thrown</param>
        /// <returns>converted value</returns>
        private static double ToFloat64(object value, double defaultValue, bool throws)
        {
            if(value == null)
            {
                if(throws)
                    throw new ArgumentNullException("value");
                return defaultValue;
            }

            // This is needed to avoid floating point representation problems in .NET
            // when 'float' values are casted to 'double'.
            if (value is float)
            {
                var v = ((float)value).ToString(NumberFormatInfo.InvariantInfo);
                return double.Parse(v, CultureInfo.InvariantCulture);
            }
            if(value is DateTime)
            {
                var v = (DateTime)value;
                v = v.ToUniversalTime();
                return Convert.ToDouble((v.Ticks - UtcTicksSince1970)/10000000.0);
            }
            if (value is TimeSpan)
            {
                return Convert.ToDouble(((TimeSpan)value).Ticks)/TimeSpan.TicksPerSecond;
            }
            if(!throws)
            {
                // handle unknown object in non-throwing way
                String s = value as string;
                if(!String.IsNullOrEmpty(s))
                {
                    // try to parse it
                    double f;
                    if(!double.TryParse(s,
                        System.Globalization.NumberStyles.Float|NumberStyles.AllowThousands|NumberStyles.AllowDecimalPoint|NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out f))
                        return defaultValue;
                    return f;
                }

            }
            try
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }catch
            {
                if(throws) {
                    throw;
                }
                return defaultValue;
            }
        }
        /// <summary>
        /// Converts the specified value to a 16-bit integer.
        /// </summary>
        /// <param name="value">a <see cref="System.Object"/></param>
        /// <param name="defaultValue">a default value to return</param>
        /// <returns></returns>
        public static short ToShort(object value, short defaultValue)
        {
            return ToShort(value, defaultValue, false);
        }
        /// <summary>
        /// Converts the specified value to a 16-bit integer.
        /// </summary>
        /// <param name="value">a <see cref="System.Object"/></param>
        /// <param name="defaultValue">a default value to return</param>
        /// <param name="throws">if conversion fails exception will be thrown</param>
        /// <returns>converted value</returns>
        private static short ToShort(object value, short defaultValue, bool throws)
        {
            if(value == null)
            {
                if(throws)
                    throw new ArgumentNullException("value");
                return defaultValue;
            }

            // Integer strings accept thousands separators with invariant culture, so "1,000"
            // parses to 1000. Strings with a decimal point are rejected and return the default.
            if(!throws)
            {
                // handle unknown object in non-throwing way
                String s = value as string;
                if(!String.IsNullOrEmpty(s))
                {
                    // try to parse it
                    short i;
                    if(!Int16.TryParse(s, 
                        System.Globalization.NumberStyles.Integer|System.Globalization.NumberStyles.AllowThousands,
                        CultureInfo.InvariantCulture, out i))
                        return defaultValue;
                    return i;
                }

            }
            try
            {
                return Convert.ToInt16(value, CultureInfo.InvariantCulture);
            }catch
            {
                if(throws) {
                    throw;
                }
                return defaultValue;
            }

        }
        /// <summary>
        /// Converts the specified value to a 32-bit integer.
        /// </summary>
        /// <param name="value">a <see cref="System.Object"/></param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">case was null</exception>
        public static int ToInt(object value)
        {
            return ToInt(value, 0, true);
        }

        /// <summary>
        /// Converts the specified value to a 32-bit integer.
        /// </summary>
        /// <param name="value">a <see cref="System.Object"/></param>
        /// <param name="defaultValue">a default value to return</param>
        /// <returns></returns>
        public static int ToInt(object value, int defaultValue)
        {
            return ToInt(value, defaultValue, false);
        }
        /// <summary>
        /// Converts the specified value to a 32-bit integer.
        /// </summary>
        /// <param name="value">a <see cref="System.Object"/></param>
        /// <param name="defaultValue">a default value to return</param>
        /// <param name="throws">if conversion fails exception will be thrown</param>
        /// <returns>converted value</returns>
        private static int ToInt(object value, int defaultValue, bool throws)
        {
            if(value == null)
            {
                if(throws)
                    throw new ArgumentNullException("value");
                return defaultValue;
            }

            if(!throws)
            {
                // handle unknown object in non-throwing way
                String s = value as string;
                if(!String.IsNullOrEmpty(s))
                {
                    // try to parse it
                    int i;
                    if(!int.TryParse(s, 
                        System.Globalization.NumberStyles.Integer|System.Globalization.NumberStyles.AllowThousands,
                        CultureInfo.InvariantCulture, out i))
                        return defaultValue;
                    return i;
                }
            }
            try
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }catch
            {
                if(throws) {
                    throw;
                }
                return defaultValue;
            }

        }
        /// <summary>
        /// Converts the specified value to a 64-bit integer.
        /// </summary>
        /// <param name="value">a <see cref="System.Object"/></param>
        /// <param name="defaultValue">a default value to return</param>
        /// <returns></returns>
        public static long ToLong(object value, long defaultValue)
        {
            return ToLong(value, defaultValue, false);
        }
        /// <summary>
        /// Converts the specified value to a 64-bit integer.
        /// </summary>
        /// <param name="value">a <see cref="System.Object"/></param>
        /// <param name="defaultValue">a default value to return</param>
        /// <param name="throws">if conversion fails exception will be thrown</param>
        /// <returns>converted value</returns>
        private static long ToLong(object value, long defaultValue, bool throws)
        {
            if (value == null)
            {
                if(throws)
                    throw new ArgumentNullException("value");
                return defaultValue;
            }
            
            if (value is DateTime)
            {
                var v = (DateTime)value;
                v = v.ToUniversalTime();
                // The seconds are rounded by Convert.ToInt64 (banker's rounding), whereas the
                // TimeSpan case below truncates through integer division.
                return Convert.ToInt64((v.Ticks - UtcTicksSince1970)/10000000.0);
            }

            if (value is TimeSpan)
            {
                return Convert.ToInt64(((TimeSpan)value).Ticks / TimeSpan.TicksPerSecond);
            }
            if (!throws)
            {
                // handle unknown object in non-throwing way
                var s = value as string;
                if (!string.IsNullOrEmpty(s))
                {
                    // try to parse it
                    long i;
                    if (!long.TryParse(s, 
                        System.Globalization.NumberStyles.Integer | System.Globalization.NumberStyles.AllowThousands,
                        CultureInfo.InvariantCulture, out i))
                        return defaultValue;
                    return i;
                }
            }
            try {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            
            }catch{
                if(throws) {
                    throw;
                }
                return defaultValue;
            }

        }


        /// <summary>
        /// Booleans are rendered in lowercase so that ToBool reads them back. Convert.ToString
        /// would give "True".
        /// </summary>
        public static string ToString(object value)
        {
            if(value is bool)
                return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the same instance when the object already is an IList&lt;T&gt;. An ArgList is
        /// copied with a cast per element, which throws InvalidCastException on a mismatched item.
        /// Any other type gives null.
        /// </summary>
        internal static IList<T> ToList<T>(object obj)
        {
            if(obj is IList<T>)
                return (IList<T>)obj;
            if(obj is ArgList)
            {
                var l = new List<T>();
                foreach(object o in (ArgList)obj)
                    l.Add((T)o);
                return l;
            }
            if(obj is IEnumerable<T>)
                return new List<T>((IEnumerable<T>)obj);
            return null;
        }

      
    }
}

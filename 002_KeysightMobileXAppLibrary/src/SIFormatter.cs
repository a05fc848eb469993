using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Keysight.MobileX.AppLibrary
{
    /// <summary>
    /// SIFormatter is inspired by wsiformatter in LC/1.1.2.
    /// It works better for viewing high resolution values such as values from charts.
    /// </summary>
    public class SIFormatter
    {
        private String unit = "";    // unit to display, fixed strings for now
        private int _precision = 4;  // this is number of significant digits
        private bool _blankFill = true;
        private bool _doGobbleZeros = false;  // print rid of trailing zeros 
        private bool isDbUnit = false;

        private bool isNoPrefixUnit = false;

        // no space and so called SI prefix should be used when formatting these units
        public static ISet<string> NON_PREFIX_UNITS = new HashSet<string> { "%", "dB", "deg", "rad" };

        // Pad with space character as default. Pad with '0' to align all decimal digits.
        private char _metricPadChar = ' ';
        private char _padding = '0';
        private int _maxLength;

        FormatType formatType = FormatType.FtUnknown;
        private double _resolution;
        private bool unitAlignment = true;
        private String SPACES;

        public SIFormatter()
        {
            SPACES = new string(Enumerable.Repeat(' ', 256).ToArray());
        }

        /// <summary>
        /// Pads so the decimal point lands at column 4, and with alignUnits pads after the number
        /// so units line up across values.
        /// </summary>
        private string ApplyPadding(int theMaxLength, StringBuilder theNumberString, MetricValue val, int thePrecision, bool alignUnits)
        {
            // Add leading.
            int decimalWillBe = theNumberString.ToString().IndexOf(".", StringComparison.Ordinal);
            if (decimalWillBe == -1)
            {
                decimalWillBe = theNumberString.Length;

            }
            int minDigits = 4;
            // Goes negative when more than 4 digits precede the point, and Substring then throws.
            int leadingCount = minDigits - decimalWillBe;

            StringBuilder paddedValue = new StringBuilder(_maxLength);
            paddedValue.Append(SPACES.Substring(0, leadingCount));
            paddedValue.Append(theNumberString);
            if (alignUnits)
            {
                // An extra space stands in for a missing prefix so that "V" lines up with "mV".
                string separatorWhenBlank = val.SiPrefix.Equals("") ? " " : "";
                // len(1-2-2) minimal number should be 7
                string appendSub = " " + separatorWhenBlank + val.SiPrefix + val.Unit;
                // Trailing fill up to precision plus the 4 leading columns, e.g. precision 4 and
                // an 6-char number gives 2 spaces.
                int fromCurrent = thePrecision - paddedValue.Length + minDigits;
                if (fromCurrent > 0)
                {
                    paddedValue.Append(SPACES.Substring(0, fromCurrent));
                }
                paddedValue.Append(appendSub);
            }
            else
            {
                paddedValue.Append(" ").Append(val.SiPrefix).Append(val.Unit);
            }
            return paddedValue.ToString();
        }

        /// <summary>
        /// Significant digits needed to show a value down to the resolution; e.g. 12.345 at 0.01
        /// gives floor(1 + 1.09 - (-2)) = 4. Zero counts from the units digit, so 0 at 0.01 gives 3.
        /// </summary>
        public static int ComputePrecision(double numericValue, double theResolution)
        {
            int computedPrecision = 4;
            // Zero resolution keeps the default of 4 digits.
            if (theResolution != 0)
            {
                theResolution = Math.Abs(theResolution);
                // Old Java did not always compute occurence of power of x in a log of x correctly.
                double sigDigs = (numericValue == 0 ? 0 : Math.Log10(Math.Abs(numericValue))) - Math.Log10(theResolution);
                computedPrecision = (int)Math.Floor(1 + sigDigs);
                // Check if resolution is a power of 10 so floating point rounding didn't hurt, 
                // add a digit if not.
                if (Math.Abs(Math.Log10(theResolution)) % 1 > 0.01)
                {
                    computedPrecision++;
                }
            }
            return computedPrecision;
        }

        public static bool IsNoPrefixUnit(string unit)
        {
            if (string.IsNullOrEmpty(unit))
            {
                return false;
            }
            // Case-insensitive prefix match, so "dBm" and "Deg" both count.
            return NON_PREFIX_UNITS.Any((u) =>
            {
                return unit.ToLower(CultureInfo.InvariantCulture).StartsWith(u.ToLower(CultureInfo.InvariantCulture), StringComparison.Ordinal);
            });
        }

        /// <summary>
        /// dB values are always represented in short mode, so no small numbers mantisa with big prefix.
        /// </summary>
        /// <param name="val"></param>
        /// <param name="thePrecision"></param>
        /// <returns></returns>
        private static StringBuilder DBFormat(MetricValue val, int thePrecision)
        {
            // thePrecision here is decimal places, not significant digits; e.g. -3.456 with 2
            // becomes 346, then "3.46", then "-3.46".
            double f = Math.Pow(10, thePrecision);

            long t = Convert.ToInt64(Math.Abs(val.Value * f));

            StringBuilder workingString = new StringBuilder(t.ToString(CultureInfo.InvariantCulture));
            if (thePrecision >= 0)
            {
                // Leading zeros guarantee a digit before the point, so 0.05 with 2 gives "0.05"
                // rather than ".05".
                while (thePrecision >= workingString.Length)
                {
                    workingString.Insert(0, "0");
                }
            }
            if (thePrecision > 0)
            {
                workingString.Insert((workingString.Length - thePrecision), ".");
            }
            if (val.Value < 0)
            {
                workingString.Insert(0, "-");
            }
            return workingString;
        }

        public static StringBuilder gobbleZeros(StringBuilder sb)
        {
            return gobbleZeros(sb, '\0');
        }

        public static StringBuilder gobbleZeros(StringBuilder sb, char padding)
        {
            // With '0' padding trailing zeros are intended and kept.
            if (padding == '0')
            {
                
                return sb;
            }
            string ss = sb.ToString();
            if (ss.IndexOf(".", StringComparison.Ordinal) < 0)
            {
                return sb;
            }

            // The number ends at the first space, or at an exponent "e", or at the string end.
            int firstSpace = ss.IndexOf(" ", StringComparison.Ordinal);

            if (firstSpace < 0)
            {
                firstSpace = ss.IndexOf("e", StringComparison.Ordinal);
            }

            // the presence of a prefix and unit is optional
            if (firstSpace < 0)
            {
                firstSpace = ss.Length;
            }
            int removeFrom = firstSpace - 1;
            // Walks back over trailing zeros; the input holds a "." so the walk stops there at
            // latest.
            while (sb[removeFrom] == '0')
            {
                removeFrom = removeFrom - 1;
            }
            if (sb[removeFrom] == '.')
            {
                removeFrom = removeFrom - 1;
            }
            // Padding 0 removes the zeros; any other character overwrites them in place so the
            // width stays the same.
            if (padding == 0)
            {
                sb.Remove(removeFrom + 1, firstSpace - removeFrom - 1);
            }
            else
            {
                for (int i = removeFrom + 1; i < firstSpace; i++)
                {
                    sb[i] = padding;
                }
            }
            return sb;
        }

        // Format number in order to display to the user.
        public string Format(double rawNumber)
        {
            MetricValue val = new MetricValue(rawNumber, unit);
            // Deal with NaNs and Infinity
            if (val.IsNanOrInf())
            {
                return val.ToString();
            }
            StringBuilder workingString = null;
            if (formatType == FormatType.FtShortWithResolution)
            {
                // Precision is recomputed per value from the resolution, overwriting any precision
                // set earlier.
                _precision = ComputePrecision(rawNumber, _resolution);
                val.SetValue(RoundToResolution(rawNumber, _resolution));
                // Don't take log of 0.
                if (val.ScaledValue != 0)
                {
                    // Find the order of the number. 
                    int logDigits = Convert.ToInt32(
                        Math.Floor(Math.Log10(Math.Abs(val.ScaledValue))));

                    // Don't cut off digits
                    if (logDigits > _precision)
                    {
                        _precision = logDigits;
                    }
                }
                if (isDbUnit)
                {
                    // DBFormat counts decimal places rather than significant digits, hence one
                    // fewer.
                    _precision--;
                }
            }
            else
            {
                // This at least prevents us from overflowing the screen size.
                // Palm formatter seems to prefer allowing for trailing 0s rather than not using them.
                // It is also possible that digits need to be given up if the max size isn't met.
                _precision = Math.Min(_precision, _maxLength == 0 ? int.MaxValue : _maxLength - 7);
            }
            if (isDbUnit)
            {
                workingString = DBFormat(val, _precision);
            }
            else if (isNoPrefixUnit)
            {
                workingString = val.ToPrecision(_precision, false);
            }
            else
            {
                workingString = val.ToPrecision(_precision, true); // units format
            }

            if (_doGobbleZeros)
            {
                gobbleZeros(workingString);
            }
            if (formatType == FormatType.FtFixed)
            {
                // FtFixed is never set by the shown setters, so this branch is reached only if
                // formatType is changed elsewhere.
                return ApplyPadding(_maxLength, workingString, val, _precision, unitAlignment);
            }
            else
            {
                if (isNoPrefixUnit)
                {
                    return workingString.ToString() + " " + val.Unit;
                }
                String prefixUnit = val.SiPrefix + val.Unit;
                if (!String.IsNullOrEmpty(prefixUnit))
                {
                    return string.Format(CultureInfo.InvariantCulture, "{0} {1}", workingString, prefixUnit);
                }
                else
                {
                    return workingString.ToString();
                }
            }
        }

        /// <summary>Modification of value that rounds it to acceptable number of digits as indicated by
        /// resolution. Rounding is done independently of the unit. This rounding method will "round
        /// to even" - as explained
        /// <a href="http://www.merriam-webster.com/dictionary/double%20precision">here</a>.
        /// </summary>
        /// <param name="value">Input floating point number that needs to be rounded.</param>
        /// <param name="resolution">Resolution of the measurement used to compute precision of the output.
        /// If this number is 0 the function returns the value.</param>
        /// <returns>The value rounded to match resolution.</returns>
        public static double RoundToResolution(double value, double resolution)
        {
            if (resolution == 0)
            {
                return value;
            }
            // Math.Round defaults to round half to even, so 0.25 at 0.1 resolution gives 0.2.
            return Math.Round(value / resolution) * resolution;
        }

        // Blank fill is when displaying a short number.  The SI prefix is left justified to the units
        // Fixed format outputs the SI prefix as part of the string.
        public SIFormatter SetBlankFill(bool blankFill)
        {
            _blankFill = blankFill;
            return this;
        }

        // Convenience method to format a number to a specific number of digits.
        public SIFormatter SetCompactFormat(int significantFigures, double resolution, bool omitTrailingZeros)
        {
            // Non-zero significant figures selects fixed-precision formatting; zero selects
            // precision derived from resolution.
            if (significantFigures != 0)
            {
                formatType = FormatType.FtShort;

                // Doing standard SI formatting does not require blank fill, but applying zeros
                // as fill for stripped values.
                SetPrecision(significantFigures).SetBlankFill(false).SetDoGobbleZeros(omitTrailingZeros);
            }
            else
            {
                formatType = FormatType.FtShortWithResolution;
                _metricPadChar = '0';
                unitAlignment = false;
                // Adjust for SI prefix and standard use of blank fill.
                SetResolution(resolution).SetPadding('\0').SetBlankFill(false).SetDoGobbleZeros(omitTrailingZeros);
            }
            return this;
        }

        public SIFormatter SetDoGobbleZeros(bool doGobbleZeros)
        {
            _doGobbleZeros = doGobbleZeros;
            return this;
        }

        public SIFormatter SetNoPrefixUnit(bool b)
        {
            isNoPrefixUnit = b;
            return this;
        }

        public SIFormatter SetPadding(char padding)
        {
            _padding = padding;
            return this;
        }

        public SIFormatter SetPrecision(int precision)
        {
            _precision = Math.Abs(precision);
            return this;
        }

        public SIFormatter SetResolution(Double resolution)
        {
            _resolution = resolution;
            return this;
        }

        public SIFormatter SetUnit(String theUnit)
        {
            unit = theUnit;
            if (unit == null)
            {
                unit = "";
                isDbUnit = false;
                isNoPrefixUnit = false;
            }
            else
            {
                // Units starting with "db" use DBFormat unless "/" is the third character, as in
                // "dB/Hz".
                isDbUnit = unit.ToLower(CultureInfo.InvariantCulture).StartsWith("db", StringComparison.Ordinal) && !(unit.IndexOf("/", StringComparison.Ordinal) == 2);
                isNoPrefixUnit = IsNoPrefixUnit(unit);
            }
            return this;
        }

        private static Dictionary<string, string> _unitPrefixToSpeech = new Dictionary<string, string>()
        {
            {"y", "yocto"},
            {"z", "zepto"},
            {"a", "atto"},
            {"f", "femto"},
            {"p", "pico"},
            {"n", "nano"},
            {"u", "micro"},
            {"µ", "micro"},
            {"m", "milli"},
            {"k", "kilo"},
            {"M", "mega"},
            {"G", "giga"},
            {"T", "tera"},
            {"P", "peta"},
            {"E", "exa"},
            {"Z", "zetta"},
            {"Y", "yotta"},
        };

        private static Dictionary<string, string> _unitToSpeech = new Dictionary<string, string>()
        {
            {"V", "volt"},
            {"dBV", "d b v"},
            {"dBm", "d b m"},
            {"A", "amps"},
            {"Ω", "ohms"},
            {"s", "seconds"},
            {"S", "siemens"},
            {"Hz", "Hertz"},
            {"N", "newton"},
            {"Pa", "pascal"},
            {"J", "joule"},
            {"lm", "lumen"},
            {"lx", "lux"},
            {"W", "watts"},
            {"C", "celsius"},
            {"F", "farad"},
            {"H", "henry"},
            {"°c", "celsius"},
            {"°f", "fahrenheit"},
            {"%", "percent"},
            {"deg", "degrees"},
            {"°", "degrees"},
            {"rad", "radians"},
        };

        /// <summary>
        /// Overload readouts are matched both as letter O and as digit 0, with or without a point
        /// and sign.
        /// </summary>
        private static Dictionary<string, string> _speechConstants = new Dictionary<string, string>()
        {
            {"0l", "overload"},
            {"0.l", "overload"},
            {"-0l", "minus overload"},
            {"-0.l", "minus overload"},
            {"ol", "overload"},
            {"o.l", "overload"},
            {"-ol", "minus overload"},
            {"-o.l", "minus overload"},
        };

        /// <summary>
        /// Converts text such as "1.50 kHz" into words, "1.5 kilo Hertz"; null gives an empty
        /// string.
        /// </summary>
        public static string SINumberToSpeech(string siNumber)
        {
            StringBuilder workingString = new StringBuilder();

            if (siNumber == null)
            {
                return "";
            }
            siNumber = siNumber.Trim();
            foreach (string subStr in siNumber.Split(' '))
            {
                string subStrTrim = subStr.Trim();
                if (!string.IsNullOrEmpty(subStrTrim))
                {
                    string special = null;
                    if (_speechConstants.TryGetValue(subStrTrim.ToLowerInvariant(), out special))
                    {
                        if (workingString.Length > 0)
                        {
                            workingString.Append(" ");
                        }
                        workingString.Append(special);
                    }
                    else
                    {
                        int i = 0;
                        // base decimal number is first
                        for (; i < subStrTrim.Length; i++)
                        {
                            char ch = subStrTrim[i];
                            // Collects the leading numeric part including sign, separators and
                            // exponent letters.
                            if (!(char.IsDigit(ch) || ch == '-' || ch == '+' || ch == '.' || ch == ',' || ch == 'e' || ch == 'E' || ch == ' '))
                            {
                                break;
                            }
                        }
                        if (workingString.Length > 0 && i > 0)
                        {
                            workingString.Append(" ");
                        }
                        // Trailing zeros of this number alone are dropped so the speech does not
                        // read them out.
                        workingString.Append(gobbleZeros(new StringBuilder(subStrTrim.Substring(0, i))));

                        // SI prefix
                        if (i != subStrTrim.Length)
                        {
                            string spoken = null;
                            // Only the first character after the number is tried as a prefix, and
                            // not when the rest is a known unit such as "Pa"; without a prefix the
                            // whole rest is read as a unit.
                            if (!_unitToSpeech.ContainsKey(subStrTrim.Substring(i)))
                                _unitPrefixToSpeech.TryGetValue(subStrTrim.Substring(i, 1), out spoken);
                            if (spoken != null)
                            {
                                if (workingString.Length > 0)
                                {
                                    workingString.Append(" ");
                                }
                                workingString.Append(spoken);
                                i = i + 1;
                            }
                            // units
                            if (i != subStrTrim.Length)
                            {
                                if (workingString.Length > 0)
                                {
                                    workingString.Append(" ");
                                }
                                string t = subStrTrim.Substring(i).Trim();
                                _unitToSpeech.TryGetValue(t, out spoken);
                                // Unknown units are spoken as written.
                                workingString.Append(spoken ?? t);
                            }
                        }
                    }
                }
            }
            return workingString.ToString();
        }

        private enum FormatType
        {
            FtUnknown, FtFixed, FtShort, FtShortWithResolution
        }
    }
}

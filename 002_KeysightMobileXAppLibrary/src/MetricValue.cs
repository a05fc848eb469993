using System;
using System.Globalization;
using System.Text;

namespace Keysight.MobileX.AppLibrary
{
    /// <summary>
    /// A value split for display into a scaled value, an SI prefix and a unit; e.g. 0.0123 V is
    /// 12.3 mV. Units that take no prefix (SIFormatter.IsNoPrefixUnit) keep the value as it is.
    /// </summary>
    internal class MetricValue
    {
        static readonly string[] prefixes = { "y", "z", "a", "f", "p", "n", "µ", "m", "", "k", "M", "G", "T", "P", "E", "Z", "Y" };
        const int noPrefix = 8;
        int thousands;

        public double Value { get; private set; }
        public double ScaledValue { get; private set; }
        public string SiPrefix { get; private set; }
        public string Unit { get; private set; }

        public MetricValue(double value, string unit)
        {
            Unit = unit ?? "";
            SetValue(value);
        }

        public void SetValue(double value)
        {
            Value = value == 0 ? 0 : value;  // no "-0"
            Scale(value == 0 || IsNanOrInf() ? 0 : FloorDiv3((int)Math.Floor(Math.Log10(Math.Abs(value)))));
        }

        public bool IsNanOrInf()
        {
            return double.IsNaN(Value) || double.IsInfinity(Value);
        }

        /// <summary>
        /// The value to the given significant digits, e.g. "12.30" for 0.0123 V and 4 digits (prefix
        /// "m"). With unitsFormat the value is scaled to an SI prefix, otherwise it is left as it is
        /// and the prefix is dropped. Values out of range are written with an exponent, "1.234e-5".
        /// </summary>
        public StringBuilder ToPrecision(int precision, bool unitsFormat)
        {
            int digits = Math.Max(precision, 1) - 1;
            // Rounding comes first, so 999.96 at 4 digits is 1.000 k rather than 1000.0.
            string sci = Value.ToString("E" + digits, CultureInfo.InvariantCulture);
            string mantissa = sci.Substring(0, sci.IndexOf('E'));
            int exponent = int.Parse(sci.Substring(sci.IndexOf('E') + 1), CultureInfo.InvariantCulture);
            Scale(unitsFormat && Value != 0 ? FloorDiv3(exponent) : 0);
            exponent -= 3 * thousands;
            int decimals = digits - exponent;
            if (decimals < 0 || exponent < -4)
            {
                return new StringBuilder(mantissa + "e" + exponent.ToString(CultureInfo.InvariantCulture));
            }
            double rounded = double.Parse(mantissa + "E" + exponent.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            return new StringBuilder(rounded.ToString("F" + decimals, CultureInfo.InvariantCulture));
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} {1}{2}", ScaledValue, SiPrefix, Unit).TrimEnd();
        }

        static int FloorDiv3(int exponent)
        {
            return (int)Math.Floor(exponent / 3.0);
        }

        // Picks the prefix 1000^thousands (within y..Y); units without prefixes stay unscaled.
        void Scale(int power)
        {
            thousands = SIFormatter.IsNoPrefixUnit(Unit) ? 0 : Math.Max(-noPrefix, Math.Min(noPrefix, power));
            SiPrefix = prefixes[thousands + noPrefix];
            ScaledValue = thousands >= 0 ? Value / Math.Pow(1000, thousands) : Value * Math.Pow(1000, -thousands);
        }
    }
}

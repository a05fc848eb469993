/*
 * Tests SIFormatter output. By default it gives four significant digits with an SI prefix. Compact
 * formats are set by a digit count, a resolution and a flag that drops trailing zeros. Some units
 * take no prefix. ComputePrecision works from a value and a resolution, and SINumberToSpeech turns
 * formatted text into spoken words.
 */
using System;
using Keysight.MobileX.AppLibrary;
using Xunit;

namespace Tests.AppLibrary
{
    public class SIFormatterTests
    {
        [Fact]
        public void Format_ScalesToSiPrefixWithPrecision()
        {
            var f = new SIFormatter().SetUnit("V");

            // 0.0123 is scaled by 1000 to the milli prefix and kept to four significant digits,
            // giving 12.30.
            Assert.Equal("12.30 mV", f.Format(0.0123));
            Assert.Equal("-4.700 kV", f.Format(-4700));
            // Rounding to 4 digits carries into the next prefix.
            Assert.Equal("1.000 kV", f.Format(999.96));
            Assert.Equal("0.000 V", f.Format(0));
            Assert.Equal("NaN V", f.Format(double.NaN));
        }

        [Fact]
        public void Format_CompactWithZeroGobbling()
        {
            // The true flag drops trailing zeros, so 1500 gives 1.5 kHz rather than five digits.
            var f = new SIFormatter().SetUnit("Hz").SetCompactFormat(5, 0, true);

            Assert.Equal("1.5 kHz", f.Format(1500));
            Assert.Equal("2 MHz", f.Format(2e6));
        }

        [Fact]
        public void Format_WithResolution_RoundsToResolution()
        {
            var f = new SIFormatter().SetUnit("V").SetCompactFormat(0, 0.0001, false);

            // A resolution of 0.0001 rounds 0.012345 to 0.0123, which shows as 12.3 mV.
            Assert.Equal("12.3 mV", f.Format(0.012345));
            Assert.Equal("1.2346 V", f.Format(1.23456));
            // Zero shows the resolution's decimal places.
            Assert.Equal("0.0000 V", f.Format(0));
        }

        [Fact]
        public void Format_UnitsWithoutPrefix()
        {
            // Percent and degrees take no prefix, so 0.0012345 deg stays unscaled at three
            // significant digits as 0.00123.
            Assert.Equal("12.3 %", new SIFormatter().SetUnit("%").SetCompactFormat(3, 0, false).Format(12.345));
            Assert.Equal("0.00123 deg", new SIFormatter().SetUnit("deg").SetCompactFormat(3, 0, false).Format(0.0012345));
            // dB units count decimal places rather than significant digits.
            Assert.Equal("-3.46 dBm", new SIFormatter().SetUnit("dBm").SetCompactFormat(0, 0.01, false).Format(-3.456));
            Assert.Equal("0.00 dBm", new SIFormatter().SetUnit("dBm").SetCompactFormat(0, 0.01, false).Format(0));
        }

        [Fact]
        public void ComputePrecision_FromResolution()
        {
            // 12.345 at a resolution of 0.01 runs from the tens digit down to hundredths, which is
            // four digits.
            Assert.Equal(4, SIFormatter.ComputePrecision(12.345, 0.01));
            Assert.Equal(4, SIFormatter.ComputePrecision(12.345, 0));
            // A resolution that is not a power of ten needs one digit more.
            Assert.Equal(4, SIFormatter.ComputePrecision(100, 0.5));
        }

        [Fact]
        public void SINumberToSpeech_SpeaksPrefixAndUnit()
        {
            Assert.Equal("1.5 kilo Hertz", SIFormatter.SINumberToSpeech("1.50 kHz"));
            // The surrounding spaces are trimmed and the zero after the point is dropped.
            Assert.Equal("-3 milli volt", SIFormatter.SINumberToSpeech(" -3.0 mV "));
            // The overload text is read as an overload word, with minus for its sign.
            Assert.Equal("minus overload", SIFormatter.SINumberToSpeech("-0.L"));
            // Null gives an empty string rather than throwing.
            Assert.Equal("", SIFormatter.SINumberToSpeech(null));
        }
    }
}

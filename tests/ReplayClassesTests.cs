/*
 * Checks CExtDandT and CVolumeEffects. CExtDandT parses a 16-digit stamp, validates it, formats it
 * for a culture, compares stamps, and adds or subtracts hundredths of a second. CVolumeEffects
 * changes 16-bit samples in place, applying gain, clipping and mono mixing.
 */
using System;
using System.Globalization;
using ReplayClasses;
using Xunit;

namespace BulkExport.Tests
{
    public class ReplayClassesTests
    {
        [Fact]
        public void ExtDandTParsesChecksAndFormats()
        {
            // The first four digits are Year and the last two Hundreths.
            var dt = new CExtDandT("2026121410203047");
            Assert.Equal("2026", dt.Year);
            Assert.Equal("47", dt.Hundreths);
            Assert.True(dt.IsExtDandTSet());
            // A month of 13 fails IsExtDandTSet.
            Assert.False(new CExtDandT("2026130110203047").IsExtDandTSet());
            dt.SetCulture(CultureInfo.GetCultureInfo("en-GB"));
            Assert.Equal("14 Dec 2026 10:20:30", dt.GetFormattedString(false));
            // The sortable form writes hundredths as milliseconds, so 47 becomes .470.
            Assert.Equal("2026-12-14 10:20:30.470", dt.GetFormattedString(true));
            // The second flag keeps one decimal, so 47 hundredths round to .5.
            Assert.Equal("14 Dec 2026 10:20:30.5", dt.GetFormattedString(false, true));
        }

        [Fact]
        public void ExtDandTOrdersAndDoesArithmeticAcrossADay()
        {
            var before = new CExtDandT("2026123123595950");
            // Adding 600 hundredths, which is 6 seconds, to 23:59:59.50 carries over day, month
            // and year to 00:00:00.10.
            var after = before + 600;
            Assert.Equal("2027010100000010", after.RawExtDAndTString);
            Assert.True(before < after);
            Assert.True(after > before);
            Assert.False(after < before);
            Assert.Equal(600, after - before);
            // Subtracting the later stamp from the earlier gives 0, not a negative count.
            Assert.Equal(0, before - after);
            Assert.Equal("2026123123595950", (after - 600L).RawExtDAndTString);
        }

        /// <summary>
        /// Copies the samples into bytes, lets ApplyEffect change that buffer in place, and copies
        /// the bytes back.
        /// </summary>
        static short[] Apply(short[] samples, double left, double right, bool mono, bool spokenTime)
        {
            var buffer = new byte[samples.Length * 2];
            Buffer.BlockCopy(samples, 0, buffer, 0, buffer.Length);
            new CVolumeEffects().ApplyEffect(buffer, left, right, mono, spokenTime);
            var result = new short[samples.Length];
            Buffer.BlockCopy(buffer, 0, result, 0, buffer.Length);
            return result;
        }

        [Fact]
        public void VolumeEffectsGainClipAndMono()
        {
            // With the last flag true, the left gain of 2.0 applies to every sample: 1000 becomes
            // 2000, and 40000 and -40000 clip to 32767 and -32767.
            Assert.Equal(new short[] { 32767, -32767, 2000 }, Apply(new short[] { 20000, -20000, 1000 }, 2.0, 1.0, false, true));
            // With the flag false, gains alternate left and right: -20000×2 clips to -32767,
            // 1000×0.5 gives 500, and 30000×2 clips to 32767.
            Assert.Equal(new short[] { -32767, 500, 32767, 0 }, Apply(new short[] { -20000, 1000, 30000, 0 }, 2.0, 0.5, false, false));
            // Mono replaces each pair by its mean: (1000+2000)/2 = 1500 in both.
            Assert.Equal(new short[] { 1500, 1500 }, Apply(new short[] { 1000, 2000 }, 1.0, 1.0, true, false));
        }
    }
}

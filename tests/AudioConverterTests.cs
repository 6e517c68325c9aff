/*
 * Tests of the audio converter from BrariTo.AudioConverter.Net, used only through its factory and
 * IAudioConverter. Each test feeds encoded frames, frame packets or RTP data, flushes, then reads
 * every available sample through ReadAll and checks the decoded 16-bit values, the channel layout
 * or the error thrown. Expected values follow G.711: μ-law codes 0x00 and 0x80 decode to -32124
 * and 32124, 0xFF and 0x7F decode to 0, and A-law 0xD5 decodes to 8.
 */
using System;
using BrariTo.AudioConverter.Net;
using Xunit;

namespace BulkExport.Tests
{
    public class AudioConverterTests
    {
        /// <summary>
        /// Sizes the buffer from the available sample count and asserts that ReadOutput fills all
        /// of it, so a converter that reports more samples than it delivers fails here rather than
        /// in the caller's comparison.
        /// </summary>
        internal static short[] ReadAll(IAudioConverter converter)
        {
            var samples = new short[converter.GetNumberOfAvailableSamples()];
            Assert.Equal((uint)samples.Length, converter.ReadOutput(samples, (uint)samples.Length));
            return samples;
        }

        [Fact]
        public void PcmuDecodesToSixteenBitSamples()
        {
            using (var converter = new AudioConverterFactory().CreateAudioConverter())
            {
                var frame = new byte[] { 0x00, 0x80, 0xFF, 0x7F };
                converter.InputData(InputDataType.PCMU, frame, (uint)frame.Length);
                converter.Flush();
                Assert.Equal(new short[] { -32124, 32124, 0, 0 }, ReadAll(converter));
                // Reading every available sample must also bring the byte count to zero.
                Assert.Equal(0u, converter.GetNumberOfAvailableBytes());
            }
        }

        [Fact]
        public void TwoPartiesComeOutAsInterleavedChannels()
        {
            using (var converter = new AudioConverterFactory().CreateAudioConverter(2))
            {
                converter.InputFramePacket(0, InputDataType.PCMU, 10, 0, new byte[] { 0x00, 0x00 }, 2);
                // With two parties, the test expects audio from party 0 alone to release nothing
                // until party 1 has audio too.
                Assert.Equal(0u, converter.GetNumberOfAvailableSamples());
                converter.InputFramePacket(1, InputDataType.PCMA, 10, 0, new byte[] { 0xD5 }, 1);
                // Two samples here are one interleaved frame, one value for each channel, so the
                // count covers both channels.
                Assert.Equal(2u, converter.GetNumberOfAvailableSamples());
                converter.Flush();
                WaveFormatEx format = converter.GetOutputFormat();
                Assert.Equal(2, format.nChannels);
                Assert.Equal(8000u, format.nSamplesPerSec);
                // Four bytes per frame: two channels of 16-bit samples.
                Assert.Equal(4, format.nBlockAlign);
                // Each frame holds party 0 then party 1. The first frame pairs -32124 with the
                // A-law 8. The second pairs party 0's second -32124 with 0, since party 1 sent
                // only one byte and its side is expected to be silence after the flush.
                Assert.Equal(new short[] { -32124, 8, -32124, 0 }, ReadAll(converter));
            }
        }

        [Fact]
        public void BufferingDelayHoldsOutputBackUntilThatMuchAudioOrFlush()
        {
            using (var converter = new AudioConverterFactory().CreateAudioConverter(1, 10))
            {
                converter.InputData(InputDataType.PCMU, new byte[40], 40);
                // Forty μ-law bytes are 40 samples, or 5 ms at the 8000 Hz the format test shows,
                // which is under the 10 given as delay, so nothing is released yet. The next 40
                // bytes bring the total to 80 samples (10 ms), and all of them become available.
                Assert.Equal(0u, converter.GetNumberOfAvailableSamples());
                converter.InputData(InputDataType.PCMU, new byte[40], 40);
                Assert.Equal(80u, converter.GetNumberOfAvailableSamples());
            }
            using (var converter = new AudioConverterFactory().CreateAudioConverter(1, 10))
            {
                converter.InputData(InputDataType.PCMU, new byte[40], 40);
                // Flush releases audio that is still short of the delay.
                converter.Flush();
                Assert.Equal(40u, converter.GetNumberOfAvailableSamples());
            }
        }

        [Fact]
        public void TimestampGapIsFilledWithSilence()
        {
            using (var converter = new AudioConverterFactory().CreateAudioConverter(1))
            {
                converter.InputFramePacket(0, InputDataType.PCMU, 1, 0, new byte[] { 0x00 }, 1);
                // The second byte is expected four samples after the first, with three zero
                // samples filling the gap.
                converter.InputFramePacket(0, InputDataType.PCMU, 1, 500, new byte[] { 0x80 }, 1);
                converter.Flush();
                Assert.Equal(new short[] { -32124, 0, 0, 0, 32124 }, ReadAll(converter));
            }
        }

        [Fact]
        public void RtpPacketDecodesItsPayload()
        {
            using (var converter = new AudioConverterFactory().CreateAudioConverter())
            {
                // Version 2 with one CSRC and padding of 2 bytes, payload type 0 (PCMU).
                var packet = Convert.FromHexString("A1000001000000000000000100000002" + "0080" + "0002");
                // The 12-byte fixed header and one 4-byte CSRC leave 0x00 0x80 as payload. The
                // last byte, 2, counts the padding bytes that are dropped, so only two samples
                // come out.
                converter.InputData(InputDataType.RTP, packet, (uint)packet.Length);
                converter.Flush();
                Assert.Equal(new short[] { -32124, 32124 }, ReadAll(converter));
            }
        }

        [Fact]
        public void NativeFailuresSurfaceWithTheNativeMessage()
        {
            using (var converter = new AudioConverterFactory().CreateAudioConverter())
            {
                var frame = new byte[] { 1, 2 };
                var e = Assert.Throws<InvalidOperationException>(() => converter.InputData(InputDataType.G729, frame, 2));
                Assert.Contains("input data type 11 is not supported", e.Message);
                // A converter made without a party count is expected to accept party 0 only.
                e = Assert.Throws<InvalidOperationException>(() => converter.InputFrame(1, InputDataType.PCMU, frame, 2));
                Assert.Contains("party 1 is out of range", e.Message);
                // The first byte, 0x40, puts version 1 in the top two bits, and the test expects
                // this header to be refused.
                Assert.Throws<InvalidOperationException>(() => converter.InputData(InputDataType.RTP, Convert.FromHexString("400000010000000000000001"), 12));
                Assert.Throws<InvalidOperationException>(() => converter.AddTargetSampleRates(new uint[] { 16000 }, 1));
                converter.AddTargetSampleRates(new uint[] { 16000, 8000 }, 2);
            }
        }
    }
}

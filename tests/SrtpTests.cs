/*
 * Checks SRTP handling. SRTPAudioConverter takes a key and an AudioConverterFactory, decrypts RTP
 * packets fed to InputData and yields PCM, which AudioConverterTests.ReadAll collects, and an
 * altered packet raises CryptographicException. SrtpDecoder.Decrypt works on the buffer in place
 * and returns the length of the decrypted packet. The decoder also follows the rollover counter
 * when the sequence number wraps.
 */
using System;
using System.Security.Cryptography;
using BrariTo;
using BrariTo.AudioConverter.Net;
using SRTPReplay;
using Xunit;

namespace BulkExport.Tests
{
    public class SrtpTests
    {
        /// <summary>
        /// The same key text drives both the converter and SrtpDecoder.
        /// </summary>
        const string Key = "4fl6DT4Bi+DWT6MsBt5BOQ7Gda1Jiv7rtpYLOqvm";
        const string Packet = "8000000100000000cafebabeabeb491787c451471d26b22a7135fa7c2744";

        [Fact]
        public void SrtpPacketsComeOutAsPcm()
        {
            using (var converter = new SRTPAudioConverter(Key, new AudioConverterFactory()))
            {
                var packet = Convert.FromHexString(Packet);
                converter.InputData(InputDataType.RTP, packet, (uint)packet.Length);
                Assert.Equal(new short[] { -32124, 32124, 0, 0, -32124, 32124, 0, 0 }, AudioConverterTests.ReadAll(converter));

                var tampered = Convert.FromHexString(Packet);
                // Flips one bit after the 12-byte RTP header, so authentication must reject the
                // packet.
                tampered[13] ^= 1;
                Assert.Throws<CryptographicException>(() => converter.InputData(InputDataType.RTP, tampered, (uint)tampered.Length));
            }
        }

        [Fact]
        public void PublishedVectorDecrypts()
        {
            var packet = Convert.FromHexString("800f1234decafbadcafebabe4e55dc4ce79978d88ca4d215949d2402b78d6acc99ea179b8dbb");
            // The returned 28 is the decrypted length; the bytes that follow it in the buffer are
            // not part of the result.
            Assert.Equal(28, new SrtpDecoder(Key).Decrypt(packet));
            Assert.Equal("800f1234decafbadcafebabe" + string.Concat(System.Linq.Enumerable.Repeat("ab", 16)), Convert.ToHexString(packet, 0, 28).ToLowerInvariant());
        }

        [Fact]
        public void RolloverCounterFollowsSequenceWrap()
        {
            var decoder = new SrtpDecoder(Key);
            // The sequence numbers are 0xffff and then 0x0000, so the second packet decrypts
            // correctly only if the rollover counter advanced.
            var last = Convert.FromHexString("8000ffff00000000cafebabe58b07729d04d335af1ebbc");
            var wrapped = Convert.FromHexString("8000000000000000cafebabe0f20844437689c942d79b1");
            // Each returns 13, the 12-byte header plus one payload byte, which is checked at index
            // 12.
            Assert.Equal(13, decoder.Decrypt(last));
            Assert.Equal(0x00, last[12]);
            Assert.Equal(13, decoder.Decrypt(wrapped));
            Assert.Equal(0x80, wrapped[12]);
        }
    }
}

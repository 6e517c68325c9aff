/*
 * Adapts an SRTP packet stream to the IAudioConverter interface. Each packet given to InputData is
 * copied and decrypted with a decoder built from the supplied key. It is then fed to an inner
 * converter as RTP, using the length the decoder returns. Output, sample counts, format and
 * disposal are passed on to that inner converter. Frame input, Flush and target sample rates throw
 * NotSupportedException, so callers can use only InputData for input.
 */
using System;
using BrariTo;
using BrariTo.AudioConverter.Net;

namespace SRTPReplay
{
    public class SRTPAudioConverter:IAudioConverter
    {
        readonly SrtpDecoder _decoder;
        readonly IAudioConverter _converter;
        public SRTPAudioConverter(string encryptionKey, AudioConverterFactory factory)
        {
            _decoder= new SrtpDecoder(encryptionKey);
           _converter = factory.CreateAudioConverter(1);
            
        }

        public void InputFrame(byte party, InputDataType type, ReadOnlySpan<byte> frame, uint length)
        {
            throw new NotSupportedException();
        }

        public void InputFramePacket(byte party, InputDataType type, uint timestampSeconds, ushort timestampMicroseconds, ReadOnlySpan<byte> frame, uint length)
        {
            throw new NotSupportedException();
        }

        public void Flush()
        {
            throw new NotSupportedException();
        }

        public uint InputData(InputDataType dataType, ReadOnlySpan<byte> data, uint dataLength)
        {
            
           // Copied into a writable array for Decrypt because the span is read-only; dataType and
           // dataLength are ignored, and the decrypted length is passed on instead.
           var packet = data.ToArray();
           var length  = (uint)_decoder.Decrypt(packet);
            
            return _converter.InputData(InputDataType.RTP, packet, length);
        }

        public uint GetNumberOfAvailableSamples()
        {
            return _converter.GetNumberOfAvailableSamples();
        }

        public uint ReadOutput(Span<short> sampleBuffer, uint numberOfSamples)
        {
            return _converter.ReadOutput(sampleBuffer, numberOfSamples);
        }

        public uint GetNumberOfAvailableBytes()
        {
            return _converter.GetNumberOfAvailableBytes();
        }

        public uint ReadOutputBytes(Span<byte> byteBuffer, uint numberOfBytes)
        {
            return _converter.ReadOutputBytes(byteBuffer, numberOfBytes);
        }

        public WaveFormatEx GetOutputFormat()
        {
            return _converter.GetOutputFormat();
        }

        public void Dispose()
        {
            _converter.Dispose();
        }

        public void AddTargetSampleRates(ReadOnlySpan<uint> sampleRates, uint length)
        {
            throw new NotSupportedException();
        }
    }
}

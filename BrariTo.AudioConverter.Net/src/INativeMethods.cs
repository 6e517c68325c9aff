/*
 * Declares a handle-based call set beneath the converter API: a create call returns a nuint
 * handle, which every other method except the error-message query takes first, until it is passed
 * to DestroyAudioConverter. Input and output buffers pass as spans with a separate length, and
 * every result comes back as an int.
 */
using System;
using System.Text;

namespace BrariTo.AudioConverter.Net
{
    internal interface INativeMethods
    {
        void GetLastAudioConverterErrorMessage(StringBuilder buffer, nuint bufferSize);
        nuint CreateAudioConverter(byte numberOfParties);
        nuint CreateAudioConverter(byte numberOfParties, uint initialBufferingDelayMs);
        void DestroyAudioConverter(nuint converter);
        int InputData(nuint converter, InputDataType dataType, ReadOnlySpan<byte> data, nuint dataLength);
        int InputFrame(nuint converter, byte party, InputDataType type, ReadOnlySpan<byte> frame, nuint length);
        int InputFramePacket(nuint converter, byte party, InputDataType type, uint timestampSeconds, ushort timestampMicroseconds, ReadOnlySpan<byte> frame, nuint length);
        int Flush(nuint converter);
        int GetNumberOfAvailableSamples(nuint converter);
        int ReadOutput(nuint converter, Span<short> sampleBuffer, nuint numberOfSamples);
        int GetNumberOfAvailableBytes(nuint converter);
        int ReadOutputBytes(nuint converter, Span<byte> sampleBuffer, nuint numberOfBytes);
        /// <summary>
        /// The format is written to a raw pointer sized in bytes, not to a span.
        /// </summary>
        int GetOutputFormat(nuint converter, IntPtr buffer, nuint bufferSize);
        int AddTargetSampleRates(nuint converter, ReadOnlySpan<uint> sampleRates, nuint length);
    }
}

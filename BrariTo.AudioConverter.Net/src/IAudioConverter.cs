using System;

namespace BrariTo.AudioConverter.Net
{
    /// <summary>
    /// Wraps a native converter handle, so Dispose must be called to release it; members should not
    /// be used after disposal.
    /// </summary>
    public interface IAudioConverter : IDisposable
    {
        /// <summary>
        /// Input a frame to the specified party in the audio converter
        /// </summary>
        /// <param name="party">The party (0-based)</param>
        /// <param name="type">Type of data</param>
        /// <param name="frame">Frame buffer</param>
        /// <param name="length">Frame length</param>
        void InputFrame(byte party, InputDataType type, ReadOnlySpan<byte> frame, uint length);

        /// <summary>
        /// Input a timestamped frame packet to the specified party in the audio converter
        /// </summary>
        /// <param name="party">The party (0-based)</param>
        /// <param name="type">Type of data</param>
        /// <param name="timestampSeconds">Timestamp seconds</param>
        /// <param name="timestampMicroseconds">Timestamp microseconds</param>
        /// <param name="frame">Frame buffer</param>
        /// <param name="length">Frame length</param>
        void InputFramePacket(byte party, InputDataType type, uint timestampSeconds, ushort timestampMicroseconds, ReadOnlySpan<byte> frame, uint length);

        /// <summary>
        /// Tells the converter of the end of the call, causing it to output buffered data.
        /// </summary>
        void Flush();

        /// <summary>
        /// Input data to the audio converter
        /// </summary>
        /// <param name="dataType">Type of data</param>
        /// <param name="data">Data buffer</param>
        /// <param name="dataLength">Data length</param>
        uint InputData(InputDataType dataType, ReadOnlySpan<byte> data, uint dataLength);

        /// <summary>
        /// Returns how many converted 16-bit samples can be read now without waiting for more
        /// input.
        /// </summary>
        uint GetNumberOfAvailableSamples();

        /// <summary>
        /// Copies up to numberOfSamples samples into sampleBuffer and returns how many were
        /// written, which may be fewer than requested.
        /// </summary>
        uint ReadOutput(Span<short> sampleBuffer, uint numberOfSamples);

        /// <summary>
        /// Describes the output audio, so callers should read it before interpreting samples or
        /// bytes from ReadOutput or ReadOutputBytes.
        /// </summary>
        WaveFormatEx GetOutputFormat();

        /// <summary>
        /// Byte counterpart of GetNumberOfAvailableSamples, for callers that read output through
        /// ReadOutputBytes.
        /// </summary>
        uint GetNumberOfAvailableBytes();

        /// <summary>
        /// Gets the output audio converted from its input data into a byte array.
        /// </summary>
        /// <param name="byteBuffer">The buffer to store the output audio.</param>
        /// <param name="numberOfBytes">number of bytes</param>
        /// <returns>Number of bytes put into output buffer.</returns>
        uint ReadOutputBytes(Span<byte> byteBuffer, uint numberOfBytes);

        /// <summary>
        /// Adds target sample rates supported by the underlying encoder.
        /// </summary>
        /// <param name="sampleRates">Array of sample rates.</param>
        /// <param name="length">Length of the sample rates array</param>
        void AddTargetSampleRates(ReadOnlySpan<uint> sampleRates, uint length);
    }
}

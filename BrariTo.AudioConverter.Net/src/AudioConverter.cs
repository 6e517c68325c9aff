/*
 * Wraps one native converter handle behind IAudioConverter. Each public method passes the handle
 * to the matching INativeMethods call and sends the returned status through Check. Check turns a
 * negative status into an InvalidOperationException that carries the native last-error text, and
 * otherwise returns the status as an unsigned count. The constructors get the handle from the
 * native layer and reject a zero handle. Dispose destroys the handle once and then zeroes it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BrariTo.AudioConverter.Net
{
    /// <summary>
    /// Implements IAudioConverter over one native converter handle. A negative native status
    /// becomes an exception carrying the native error message.
    /// </summary>
    public sealed class AudioConverter : IAudioConverter
    {
        /// <summary>
        /// Room given to the native error-message call, passed to it as the builder's capacity.
        /// </summary>
        private const int ErrorMessageCapacity = 1024;
        private readonly INativeMethods _nativeMethods;
        /// <summary>
        /// Zero means no handle. Dispose sets it back to zero, so a second Dispose does nothing.
        /// </summary>
        private nuint _converter;

        internal AudioConverter(INativeMethods nativeMethods, byte numberOfParties)
            : this(nativeMethods, nativeMethods.CreateAudioConverter(numberOfParties))
        {
        }

        internal AudioConverter(INativeMethods nativeMethods, byte numberOfParties, uint initialBufferingDelayMs)
            : this(nativeMethods, nativeMethods.CreateAudioConverter(numberOfParties, initialBufferingDelayMs))
        {
        }

        private AudioConverter(INativeMethods nativeMethods, nuint converter)
        {
            // This is assigned before the zero check because GetLastErrorMessage reads it while
            // building the exception.
            _nativeMethods = nativeMethods;
            if (converter == 0)
            {
                // Throwing here means no instance ever holds a zero handle from a failed create.
                throw new InvalidOperationException(GetLastErrorMessage());
            }
            _converter = converter;
        }

        public void InputFrame(byte party, InputDataType type, ReadOnlySpan<byte> frame, uint length)
        {
            Check(_nativeMethods.InputFrame(_converter, party, type, frame, length));
        }

        public void InputFramePacket(byte party, InputDataType type, uint timestampSeconds, ushort timestampMicroseconds, ReadOnlySpan<byte> frame, uint length)
        {
            Check(_nativeMethods.InputFramePacket(_converter, party, type, timestampSeconds, timestampMicroseconds, frame, length));
        }

        public void Flush()
        {
            Check(_nativeMethods.Flush(_converter));
        }

        public uint InputData(InputDataType dataType, ReadOnlySpan<byte> data, uint dataLength)
        {
            return Check(_nativeMethods.InputData(_converter, dataType, data, dataLength));
        }

        public uint GetNumberOfAvailableSamples()
        {
            return Check(_nativeMethods.GetNumberOfAvailableSamples(_converter));
        }

        public uint ReadOutput(Span<short> sampleBuffer, uint numberOfSamples)
        {
            return Check(_nativeMethods.ReadOutput(_converter, sampleBuffer, numberOfSamples));
        }

        public WaveFormatEx GetOutputFormat()
        {
            // The marshalled size of WaveFormatEx, 18 bytes under its Pack = 2 layout, is both the
            // buffer size and the capacity told to the native call.
            int size = Marshal.SizeOf<WaveFormatEx>();
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Check(_nativeMethods.GetOutputFormat(_converter, buffer, (nuint)size));
                return Marshal.PtrToStructure<WaveFormatEx>(buffer);
            }
            finally
            {
                // Runs even when Check throws, so the unmanaged buffer is always released.
                Marshal.FreeHGlobal(buffer);
            }
        }

        public uint GetNumberOfAvailableBytes()
        {
            return Check(_nativeMethods.GetNumberOfAvailableBytes(_converter));
        }

        public uint ReadOutputBytes(Span<byte> byteBuffer, uint numberOfBytes)
        {
            return Check(_nativeMethods.ReadOutputBytes(_converter, byteBuffer, numberOfBytes));
        }

        public void AddTargetSampleRates(ReadOnlySpan<uint> sampleRates, uint length)
        {
            Check(_nativeMethods.AddTargetSampleRates(_converter, sampleRates, length));
        }

        public void Dispose()
        {
            if (_converter != 0)
            {
                _nativeMethods.DestroyAudioConverter(_converter);
                _converter = 0;
            }
        }

        /// <summary>
        /// For example, a status of -3 throws with the native message, 0 returns 0, and 320 returns
        /// 320u. The same count serves as bytes or samples read, depending on the caller.
        /// </summary>
        private uint Check(int status)
        {
            if (status < 0)
            {
                throw new InvalidOperationException(GetLastErrorMessage());
            }
            return (uint)status;
        }

        private string GetLastErrorMessage()
        {
            var buffer = new StringBuilder(ErrorMessageCapacity);
            // The builder's capacity tells the native side how much room it may fill.
            _nativeMethods.GetLastAudioConverterErrorMessage(buffer, (nuint)buffer.Capacity);
            return buffer.ToString();
        }
    }
}

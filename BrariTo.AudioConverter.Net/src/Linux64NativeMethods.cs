/*
 * Connects the converter interface to the native Linux library: every public method forwards
 * one-to-one to a same-purpose extern in the private nested class, returning its result unchanged.
 * A handle from one of the create calls is the first argument to every other call until it goes
 * back through DestroyAudioConverter. Span-based methods pin their span only for the duration of
 * the native call and pass a raw pointer plus a count the caller supplies.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BrariTo.AudioConverter.Net
{
    internal class Linux64NativeMethods : INativeMethods
    {
        /// <summary>
        /// The caller owns the builder and bufferSize should not exceed its capacity, because the
        /// marshaller sizes the native character buffer from that capacity and copies the text back
        /// afterwards.
        /// </summary>
        public void GetLastAudioConverterErrorMessage(StringBuilder buffer, nuint bufferSize)
        {
            NativeMethods.GetLastAudioConverterErrorMessage(buffer, bufferSize);
        }

        /// <summary>
        /// The handle comes back unchecked; interpreting it is left to the caller.
        /// </summary>
        public nuint CreateAudioConverter(byte numberOfParties)
        {
            return NativeMethods.CreateAudioConverter(numberOfParties);
        }

        public nuint CreateAudioConverter(byte numberOfParties, uint initialBufferingDelayMs)
        {
            return NativeMethods.CreateAudioConverter(numberOfParties, initialBufferingDelayMs);
        }

        /// <summary>
        /// Nothing here records that the handle was destroyed, so the caller must stop using it
        /// after this call.
        /// </summary>
        public void DestroyAudioConverter(nuint converter)
        {
            NativeMethods.DestroyAudioConverter(converter);
        }

        /// <summary>
        /// fixed pins the span's memory so the garbage collector cannot move it while native code
        /// reads it; the pointer is valid only inside the block, so the native side must not keep
        /// it. length is not compared with frame.Length, so it must not exceed the span.
        /// </summary>
        public unsafe int InputFrame(nuint converter, byte party, InputDataType type, ReadOnlySpan<byte> frame, nuint length)
        {
            fixed (byte* framePtr = &MemoryMarshal.GetReference(frame))
            {
                return NativeMethods.AudioConverterInputFrame(converter, party, type, framePtr, length);
            }
        }

        /// <summary>
        /// Pins and forwards the frame exactly as InputFrame does, with both timestamp parts passed
        /// unchanged; length again must not exceed the span.
        /// </summary>
        public unsafe int InputFramePacket(nuint converter, byte party, InputDataType type, uint timestampSeconds, ushort timestampMicroseconds, ReadOnlySpan<byte> frame, nuint length)
        {
            fixed (byte* framePtr = &MemoryMarshal.GetReference(frame))
            {
                return NativeMethods.AudioConverterInputFramePacket(converter, party, type, timestampSeconds, timestampMicroseconds, framePtr, length);
            }
        }

        public int Flush(nuint converter)
        {
            return NativeMethods.AudioConverterFlush(converter);
        }

        public int GetNumberOfAvailableSamples(nuint converter)
        {
            return NativeMethods.GetNumberOfAvailableSamples(converter);
        }

        public int GetNumberOfAvailableBytes(nuint converter)
        {
            return NativeMethods.GetNumberOfAvailableBytes(converter);
        }

        /// <summary>
        /// No pinning happens here because buffer is already a raw address; the caller must keep at
        /// least bufferSize bytes behind it valid and unmoved during the call.
        /// </summary>
        public int GetOutputFormat(nuint converter, IntPtr buffer, nuint bufferSize)
        {
            return NativeMethods.GetOutputFormat(converter, buffer, bufferSize);
        }

        /// <summary>
        /// The native side writes through the pinned pointer, so numberOfBytes must not exceed
        /// sampleBuffer.Length.
        /// </summary>
        public unsafe int ReadOutputBytes(nuint converter, Span<byte> sampleBuffer, nuint numberOfBytes)
        {
            fixed (byte* sampleBufferPtr = &MemoryMarshal.GetReference(sampleBuffer))
            {
                return NativeMethods.ReadOutputBytes(converter, sampleBufferPtr, numberOfBytes);
            }
        }

        /// <summary>
        /// The count here is in 16-bit samples rather than bytes: 480 samples need a span of 480
        /// shorts, which is 960 bytes.
        /// </summary>
        public unsafe int ReadOutput(nuint converter, Span<short> sampleBuffer, nuint numberOfSamples)
        {
            fixed (short* sampleBufferPtr = &MemoryMarshal.GetReference(sampleBuffer))
            {
                return NativeMethods.ReadOutput(converter, sampleBufferPtr, numberOfSamples);
            }
        }

        public unsafe int InputData(nuint converter, InputDataType dataType, ReadOnlySpan<byte> data, nuint dataLength)
        {
            fixed (byte* dataPtr = &MemoryMarshal.GetReference(data))
            {
                return NativeMethods.InputData(converter, dataType, dataPtr, dataLength);
            }
        }

        /// <summary>
        /// length is passed through instead of being taken from the span, so it must not exceed
        /// sampleRates.Length.
        /// </summary>
        public unsafe int AddTargetSampleRates(nuint converter, ReadOnlySpan<uint> sampleRates, nuint length)
        {
            fixed (uint* sampleRatesPtr = &MemoryMarshal.GetReference(sampleRates))
            {
                return NativeMethods.AddTargetSampleRates(converter, sampleRatesPtr, length);
            }
        }

        /// <summary>
        /// Keeps the externs private so the library is reached only through the methods above; it
        /// loads on the first call, so a missing file raises DllNotFoundException then, not when
        /// the factory picks this class.
        /// </summary>
        private static class NativeMethods
        {
            /// <summary>
            /// With BestFitMapping off and ThrowOnUnmappableChar on, a character with no ANSI
            /// equivalent throws instead of being replaced by a lookalike.
            /// </summary>
            [DllImport(@"libBrariTo.AudioConverter.so", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, BestFitMapping = false, ThrowOnUnmappableChar = true)]
            internal static extern void GetLastAudioConverterErrorMessage(
               StringBuilder buffer,
               nuint bufferSize);

            /// <summary>
            /// Each import names Cdecl explicitly, the convention in which the caller cleans up the
            /// stack.
            /// </summary>
            [DllImport(@"libBrariTo.AudioConverter.so", CallingConvention = CallingConvention.Cdecl)]
            internal static extern nuint CreateAudioConverter(
                byte numberOfParties);

            /// <summary>
            /// This overload differs from the one above by the extra delay argument, so it binds
            /// to its own export, which takes that argument.
            /// </summary>
            [DllImport(@"libBrariTo.AudioConverter.so", EntryPoint = "CreateAudioConverterWithDelay", CallingConvention = CallingConvention.Cdecl)]
            internal static extern nuint CreateAudioConverter(
                byte numberOfParties,
                uint initialBufferingDelayMs);

            [DllImport(@"libBrariTo.AudioConverter.so", CallingConvention = CallingConvention.Cdecl)]
            internal static extern void DestroyAudioConverter(
                nuint converter);

            [DllImport(@"libBrariTo.AudioConverter.so", CallingConvention = CallingConvention.Cdecl)]
            internal static extern unsafe int AudioConverterInputFrame(
                nuint converter,
                byte party,
                InputDataType type,
                byte* frame,
                nuint length);

            [DllImport(@"libBrariTo.AudioConverter.so", CallingConvention = CallingConvention.Cdecl)]
            internal static extern unsafe int AudioConverterInputFramePacket(
                nuint converter,
                byte party,
                InputDataType type,
                uint timestampSeconds,
                ushort timestampMicroseconds,
                byte* frame,
                nuint length);

            [DllImport(@"libBrariTo.AudioConverter.so", CallingConvention = CallingConvention.Cdecl)]
            internal static extern int AudioConverterFlush(
                nuint converter);
            
            [DllImport(@"libBrariTo.AudioConverter.so", CallingConvention = CallingConvention.Cdecl)]
            internal static extern unsafe int InputData(
                nuint converter,
                InputDataType dataType,
                byte* data,
                nuint dataLength);

            [DllImport(@"libBrariTo.AudioConverter.so", CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GetNumberOfAvailableSamples(
                nuint converter);

            [DllImport(@"libBrariTo.AudioConverter.so", CallingConvention = CallingConvention.Cdecl)]
            internal static extern unsafe int ReadOutput(
                nuint converter,
                short* sampleBuffer,
                nuint numberOfSamples);

            [DllImport(@"libBrariTo.AudioConverter.so", CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GetNumberOfAvailableBytes(
                nuint converter);

            [DllImport(@"libBrariTo.AudioConverter.so", CallingConvention = CallingConvention.Cdecl)]
            internal static extern unsafe int ReadOutputBytes(
                nuint converter,
                byte* sampleBuffer,
                nuint numberOfBytes);
            
            /// <summary>
            /// Declared with IntPtr rather than a typed pointer, so it needs no unsafe modifier and
            /// its wrapper does no pinning.
            /// </summary>
            [DllImport(@"libBrariTo.AudioConverter.so", CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GetOutputFormat(
                nuint converter,
                IntPtr buffer,
                nuint bufferSize);

            [DllImport(@"libBrariTo.AudioConverter.so", CallingConvention = CallingConvention.Cdecl)]
            internal static extern unsafe int AddTargetSampleRates(
                nuint converter,
                uint* sampleRates,
                nuint length);
        }
    }
}

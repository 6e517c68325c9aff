/*
 * Connects the converter interface to the 64-bit Windows library under the x64 folder, which the
 * factory uses for any non-Linux process that is not x86. Public methods are thin forwarders to
 * the externs in the private nested class, with no state, validation or error translation in
 * between. Span arguments are pinned for only the native call, and the lengths passed with them
 * come from the caller. nuint is 8 bytes wide here, matching pointer size.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BrariTo.AudioConverter.Net
{
    internal class Win64NativeMethods : INativeMethods
    {
        /// <summary>
        /// The marshaller builds the native buffer from the builder's capacity and copies the text
        /// back, so bufferSize should stay within that capacity.
        /// </summary>
        public void GetLastAudioConverterErrorMessage(StringBuilder buffer, nuint bufferSize)
        {
            NativeMethods.GetLastAudioConverterErrorMessage(buffer, bufferSize);
        }

        /// <summary>
        /// The returned handle is the first argument to every other method in this class until
        /// DestroyAudioConverter releases it.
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
        /// This class keeps no record of live handles, so preventing reuse of one after destroying
        /// it is left to the caller.
        /// </summary>
        public void DestroyAudioConverter(nuint converter)
        {
            NativeMethods.DestroyAudioConverter(converter);
        }

        /// <summary>
        /// The fixed statement pins frame so its address stays stable while the native call reads
        /// it; the pointer must not outlive the block, and length, which nothing here checks
        /// against frame.Length, must not exceed it.
        /// </summary>
        public unsafe int InputFrame(nuint converter, byte party, InputDataType type, ReadOnlySpan<byte> frame, nuint length)
        {
            fixed (byte* framePtr = &MemoryMarshal.GetReference(frame))
            {
                return NativeMethods.AudioConverterInputFrame(converter, party, type, framePtr, length);
            }
        }

        /// <summary>
        /// Pinned like InputFrame, with the timestamp pair passed through as given.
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
        /// buffer is passed as an address with no pinning, so the caller keeps bufferSize bytes
        /// there valid for the whole call.
        /// </summary>
        public int GetOutputFormat(nuint converter, IntPtr buffer, nuint bufferSize)
        {
            return NativeMethods.GetOutputFormat(converter, buffer, bufferSize);
        }

        /// <summary>
        /// sampleBuffer must hold at least numberOfBytes bytes, because the library writes through
        /// the pinned pointer and cannot see the span's length.
        /// </summary>
        public unsafe int ReadOutputBytes(nuint converter, Span<byte> sampleBuffer, nuint numberOfBytes)
        {
            fixed (byte* sampleBufferPtr = &MemoryMarshal.GetReference(sampleBuffer))
            {
                return NativeMethods.ReadOutputBytes(converter, sampleBufferPtr, numberOfBytes);
            }
        }

        /// <summary>
        /// Sizes are in 16-bit samples: reading 1024 samples needs a span of 1024 shorts, or 2048
        /// bytes.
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
        /// Only the pointer comes from the span; length is passed as given and must not exceed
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
        /// Nesting the externs privately limits access to the forwarders above; the DLL is loaded
        /// when the first of them runs, and a missing file raises DllNotFoundException there.
        /// </summary>
        private static class NativeMethods
        {
            /// <summary>
            /// An unmappable character throws during marshalling rather than being swapped for a
            /// best-fit lookalike.
            /// </summary>
            [DllImport(@"x64\AudioConverter.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, BestFitMapping = false, ThrowOnUnmappableChar = true)]
            internal static extern void GetLastAudioConverterErrorMessage(
               StringBuilder buffer,
               nuint bufferSize);

            /// <summary>
            /// In a 64-bit process the stated Cdecl has no effect, since x64 Windows uses a single
            /// calling convention.
            /// </summary>
            [DllImport(@"x64\AudioConverter.dll", CallingConvention = CallingConvention.Cdecl)]
            internal static extern nuint CreateAudioConverter(
                byte numberOfParties);

            [DllImport(@"x64\AudioConverter.dll", CallingConvention = CallingConvention.Cdecl)]
            internal static extern nuint CreateAudioConverter(
                byte numberOfParties,
                uint initialBufferingDelayMs);

            [DllImport(@"x64\AudioConverter.dll", CallingConvention = CallingConvention.Cdecl)]
            internal static extern void DestroyAudioConverter(
                nuint converter);

            [DllImport(@"x64\AudioConverter.dll", CallingConvention = CallingConvention.Cdecl)]
            internal static extern unsafe int AudioConverterInputFrame(
                nuint converter,
                byte party,
                InputDataType type,
                byte* frame,
                nuint length);
            
            [DllImport(@"x64\AudioConverter.dll", CallingConvention = CallingConvention.Cdecl)]
            internal static extern unsafe int AudioConverterInputFramePacket(
                nuint converter,
                byte party,
                InputDataType type,
                uint timestampSeconds,
                ushort timestampMicroseconds,
                byte* frame,
                nuint length);

            [DllImport(@"x64\AudioConverter.dll", CallingConvention = CallingConvention.Cdecl)]
            internal static extern int AudioConverterFlush(
                nuint converter);
            
            [DllImport(@"x64\AudioConverter.dll", CallingConvention = CallingConvention.Cdecl)]
            internal static extern unsafe int InputData(
                nuint converter,
                InputDataType dataType,
                byte* data,
                nuint dataLength);

            [DllImport(@"x64\AudioConverter.dll", CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GetNumberOfAvailableSamples(
                nuint converter);

            [DllImport(@"x64\AudioConverter.dll", CallingConvention = CallingConvention.Cdecl)]
            internal static extern unsafe int ReadOutput(
                nuint converter,
                short* sampleBuffer,
                nuint numberOfSamples);

            [DllImport(@"x64\AudioConverter.dll", CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GetNumberOfAvailableBytes(
                nuint converter);

            [DllImport(@"x64\AudioConverter.dll", CallingConvention = CallingConvention.Cdecl)]
            internal static extern unsafe int ReadOutputBytes(
                nuint converter,
                byte* sampleBuffer,
                nuint numberOfBytes);

            [DllImport(@"x64\AudioConverter.dll", CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GetOutputFormat(
                nuint converter,
                IntPtr buffer,
                nuint bufferSize);

            /// <summary>
            /// The uint pointer must stay in step with the ReadOnlySpan&lt;uint&gt; its wrapper
            /// pins; changing one element type alone would misread the rates.
            /// </summary>
            [DllImport(@"x64\AudioConverter.dll", CallingConvention = CallingConvention.Cdecl)]
            internal static extern unsafe int AddTargetSampleRates(
                nuint converter,
                uint* sampleRates,
                nuint length);
        }
    }
}

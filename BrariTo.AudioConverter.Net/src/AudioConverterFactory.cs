/*
 * Creates AudioConverter objects over a native binding chosen at runtime: Linux gets the Linux
 * binding, a 32-bit x86 process on any other platform gets Win32, and everything else gets Win64.
 */
using System.Runtime.InteropServices;

namespace BrariTo.AudioConverter.Net
{
    public sealed class AudioConverterFactory : IAudioConverterFactory
    {
        public IAudioConverter CreateAudioConverter(byte numberOfParties = 1)
        {
            return new AudioConverter(GetNativeMethods(), numberOfParties);
        }

        public IAudioConverter CreateAudioConverter(byte numberOfParties, uint initialBufferingDelayMs)
        {
            return new AudioConverter(GetNativeMethods(), numberOfParties, initialBufferingDelayMs);
        }

        private static INativeMethods GetNativeMethods()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return new Linux64NativeMethods();
            }

            // Reached only off Linux; any architecture but x86, Arm64 included, falls through to
            // Win64.
            if (RuntimeInformation.ProcessArchitecture == Architecture.X86)
            {
                return new Win32NativeMethods();
            }

            return new Win64NativeMethods();
        }
    }
}

/*
 * Mirrors the native output-format structure for GetOutputFormat. Pack = 2 keeps the fields at
 * 2-byte alignment, giving 18 bytes with no trailing padding.
 */
using System.Runtime.InteropServices;

namespace BrariTo.AudioConverter.Net
{
    /// <summary>
    /// The WAVEFORMATEX layout: 18 bytes, packed by 2.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct WaveFormatEx
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }
}

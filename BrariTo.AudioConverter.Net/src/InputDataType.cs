/*
 * Enumerates the kinds of data the converter accepts through InputData, InputFrame and
 * InputFramePacket, stored in one byte; values are set explicitly with gaps, and two members are
 * obsolete in favour of RTP and Attributes.
 */
using System;

namespace BrariTo.AudioConverter.Net
{
    public enum InputDataType : byte
    {
        NotUsed = 0,
        RTP = 1,
        PCMU = 2,
        ADPCM_NBX = 3,
        ADPCM_NBX_VOICEMAIL = 4,
        PCMA = 6,
        GSM_Microsoft = 10,
        G729 = 11,
        ADPCM_SYNWAY = 13,
        G723 = 14,
        GSM = 15,
        GSM_NASCompression = 16,
        TETRA_Generic = 17,
        G728 = 23,
        ADPCM_TelexRadioDispatch = 25,
        TETRA = 26,
        [Obsolete("use RTP instead")]
        SRTP = 27,
        Attributes = 28,
        Opus = 30,
        [Obsolete("use Attributes instead")]
        CryptoParameters = 31,
        H264 = 33
    }
}

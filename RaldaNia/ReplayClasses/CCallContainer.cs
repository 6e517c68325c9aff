using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Text;
using System.Threading;
using BrariTo.AudioConverter.Net;

namespace ReplayClasses
{
    /// <summary>
    /// Holds one call's data as it arrives and exports it as a WAV file plus a call details file.
    /// The data is a stream of records: uint32 audio call id, byte party, byte InputDataType,
    /// uint16 payload length, payload (little endian), split anywhere between the blocks given to
    /// AddData. A CTI call holds the records of several audio calls.
    /// </summary>
    public class CCallContainer
    {
        /// <summary>
        /// One call detail field.
        /// </summary>
        public struct sCallDetails
        {
            public int iFieldID;
            public string szFieldName;
            public string szFieldData;
        }

        private const ushort CALL_DATA_VERSION = 1;
        private const int RECORD_HEADER_LENGTH = 8;
        private const uint EXPORT_NOT_STARTED = 0;
        private const uint EXPORT_IN_PROGRESS = 1;
        private const uint EXPORT_COMPLETE = 2;
        private const uint EXPORT_FAILED = uint.MaxValue;

        static private readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly ushort m_usVersion;
        private readonly uint m_uiMaximumCallLength;
        private readonly CultureInfo m_CultureInfo;
        private readonly int m_audioDurationModifierPercent;
        private readonly MemoryStream m_CallData = new MemoryStream();
        private readonly List<CallDataBuffer> m_CTIAudioCallsList = new List<CallDataBuffer>();
        private byte[] m_byPending = new byte[0];
        private bool m_bCallComplete;
        private bool m_bHighPrecision;
        private volatile bool m_bIsApplicationClosing;
        private volatile uint m_uiExportStatus = EXPORT_NOT_STARTED;
        private volatile int m_iExportProgress;

        /// <summary>
        /// The callers pass fixed values for the replay settings that an export does not use.
        /// uiMaximumCallLength (seconds, 0 for none) is a licence value and cuts the exported audio.
        /// </summary>
        public CCallContainer(ushort usVersion,
                              bool bNotUsed2,
                              bool bNotUsed3,
                              bool bNotUsed4,
                              bool bNotUsed5,
                              double dNotUsed6,
                              double dNotUsed7,
                              bool bDoCallAuthentication,
                              bool bNotUsed9,
                              bool bNotUsed10,
                              uint uiMaximumCallLength,
                              float fNotUsed12,
                              double dNotUsed13,
                              bool bNotUsed14,
                              bool bNotUsed15,
                              bool bNotUsed16,
                              ResourceManager rmSampleResources,
                              int iNotUsed18,
                              string strPackageType,
                              string strAddress,
                              uint uiCallID,
                              CultureInfo culture,
                              ResourceManager resMgr,
                              bool bNotUsed24,
                              int audioDurationModifierPercent)
        {
            m_usVersion = usVersion;
            m_uiMaximumCallLength = uiMaximumCallLength;
            m_CultureInfo = culture;
            m_audioDurationModifierPercent = audioDurationModifierPercent;
        }

        public bool ExportCTIAudioCallsOnly { get; set; }

        /// <summary>
        /// One buffer per audio call id, in order of first appearance.
        /// </summary>
        public List<CallDataBuffer> CTIAudioCallsList
        {
            get { return m_CTIAudioCallsList; }
        }

        /// <summary>
        /// Appends a block of the call's record stream. Returns non-zero when the stream cannot be
        /// read, which is when its version is not one this container knows.
        /// </summary>
        public int AddData(byte[] byData)
        {
            if (m_usVersion != CALL_DATA_VERSION)
            {
                return 1;
            }

            byte[] byStream = new byte[m_byPending.Length + byData.Length];
            m_byPending.CopyTo(byStream, 0);
            byData.CopyTo(byStream, m_byPending.Length);

            int iPosition = 0;
            while (byStream.Length - iPosition >= RECORD_HEADER_LENGTH)
            {
                int iRecordLength = RECORD_HEADER_LENGTH + BitConverter.ToUInt16(byStream, iPosition + 6);
                if (byStream.Length - iPosition < iRecordLength)
                {
                    break;
                }
                uint uiAudioCallID = BitConverter.ToUInt32(byStream, iPosition);
                CallDataBuffer buffer = m_CTIAudioCallsList.Find(b => b.CallID == uiAudioCallID);
                if (buffer == null)
                {
                    buffer = new CallDataBuffer(uiAudioCallID);
                    m_CTIAudioCallsList.Add(buffer);
                }
                buffer.Records.Write(byStream, iPosition, iRecordLength);
                m_CallData.Write(byStream, iPosition, iRecordLength);
                iPosition += iRecordLength;
            }

            m_byPending = new byte[byStream.Length - iPosition];
            Array.Copy(byStream, iPosition, m_byPending, 0, m_byPending.Length);
            return 0;
        }

        public void SetCallComplete()
        {
            m_bCallComplete = true;
        }

        public void SetHighPrecision(bool bHighPrecision)
        {
            m_bHighPrecision = bHighPrecision;
        }

        public void IsApplicationClosing(bool bClosing)
        {
            m_bIsApplicationClosing = bClosing;
        }

        /// <summary>
        /// 0 before an export, 1 while exporting, 2 when done and uint.MaxValue when it failed.
        /// </summary>
        public uint GetExportStatus()
        {
            return m_uiExportStatus;
        }

        /// <summary>
        /// How much of the running export is done, 0 to 100.
        /// </summary>
        public int GetExportProgress()
        {
            return m_iExportProgress;
        }

        /// <summary>
        /// Exports the records of callBuffer (all of the call's records when it is null) on a
        /// thread of its own into strFile + ".wav" and the call details into strFile + ".txt".
        /// Returns false when the call is not complete or holds no data.
        /// </summary>
        public bool StartExport(string strFile, bool bExportAudio, bool bExportCallDetails, ref sCallDetails[] callDetails, CallDataBuffer callBuffer, bool bNotUsed)
        {
            byte[] byRecords = (callBuffer != null ? callBuffer.Records : m_CallData).ToArray();
            if (!m_bCallComplete || byRecords.Length == 0)
            {
                return false;
            }

            sCallDetails[] details = callDetails;
            m_iExportProgress = 0;
            m_uiExportStatus = EXPORT_IN_PROGRESS;
            Thread exportThread = new Thread(() => Export(strFile, bExportAudio, bExportCallDetails, details, byRecords));
            exportThread.IsBackground = true;
            exportThread.Start();
            return true;
        }

        private void Export(string strFile, bool bExportAudio, bool bExportCallDetails, sCallDetails[] callDetails, byte[] byRecords)
        {
            try
            {
                if (bExportAudio)
                {
                    ExportAudio(strFile + ".wav", byRecords);
                }
                if (bExportCallDetails && !m_bIsApplicationClosing)
                {
                    ExportCallDetails(strFile + ".txt", callDetails);
                }
                m_iExportProgress = 100;
                m_uiExportStatus = m_bIsApplicationClosing ? EXPORT_FAILED : EXPORT_COMPLETE;
            }
            catch (Exception e)
            {
                log.Error("Failed to export " + strFile + ": " + e.Message);
                m_uiExportStatus = EXPORT_FAILED;
            }
        }

        private void ExportAudio(string strWavFile, byte[] byRecords)
        {
            byte parties = 1;
            for (int i = 0; i < byRecords.Length; i += RECORD_HEADER_LENGTH + BitConverter.ToUInt16(byRecords, i + 6))
            {
                parties = (byte)Math.Max(parties, byRecords[i + 4] + 1);
            }

            using (IAudioConverter converter = new AudioConverterFactory().CreateAudioConverter(parties))
            using (MemoryStream audio = new MemoryStream())
            {
                for (int i = 0; i < byRecords.Length && !m_bIsApplicationClosing; )
                {
                    int iPayloadLength = BitConverter.ToUInt16(byRecords, i + 6);
                    converter.InputFrame(byRecords[i + 4], (InputDataType)byRecords[i + 5], new ReadOnlySpan<byte>(byRecords, i + RECORD_HEADER_LENGTH, iPayloadLength), (uint)iPayloadLength);
                    i += RECORD_HEADER_LENGTH + iPayloadLength;
                    m_iExportProgress = (int)(90L * i / byRecords.Length);
                }
                if (m_bIsApplicationClosing)
                {
                    return;
                }
                converter.Flush();

                WaveFormatEx format = converter.GetOutputFormat();
                long lMaximumBytes = m_uiMaximumCallLength > 0 ? (long)m_uiMaximumCallLength * format.nSamplesPerSec * format.nBlockAlign : long.MaxValue;
                byte[] byOutput = new byte[4096];
                uint uiRead;
                while (audio.Length < lMaximumBytes && (uiRead = converter.ReadOutputBytes(byOutput, (uint)byOutput.Length)) > 0)
                {
                    audio.Write(byOutput, 0, (int)Math.Min(uiRead, lMaximumBytes - audio.Length));
                }

                // A positive modifier lengthens the played duration and a negative one shortens it.
                if (m_audioDurationModifierPercent > -100)
                {
                    format.nSamplesPerSec = (uint)Math.Round(format.nSamplesPerSec * 100.0 / (100 + m_audioDurationModifierPercent));
                    format.nAvgBytesPerSec = format.nSamplesPerSec * format.nBlockAlign;
                }
                WriteWaveFile(strWavFile, format, audio);
            }
        }

        private static void WriteWaveFile(string strWavFile, WaveFormatEx format, MemoryStream audio)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(strWavFile)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write((uint)(36 + audio.Length));
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16u);
                writer.Write(format.wFormatTag);
                writer.Write(format.nChannels);
                writer.Write(format.nSamplesPerSec);
                writer.Write(format.nAvgBytesPerSec);
                writer.Write(format.nBlockAlign);
                writer.Write(format.wBitsPerSample);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write((uint)audio.Length);
                audio.WriteTo(writer.BaseStream);
            }
        }

        /// <summary>
        /// One line per field, its name and data; the start and end date-times are shown in the
        /// culture given.
        /// </summary>
        private void ExportCallDetails(string strDetailsFile, sCallDetails[] callDetails)
        {
            List<string> lines = new List<string>();
            foreach (sCallDetails field in callDetails ?? new sCallDetails[0])
            {
                string strData = field.szFieldData;
                if (field.iFieldID == (int)DBDefines.DBRECENUM.DBRE_Start_DateTime || field.iFieldID == (int)DBDefines.DBRECENUM.DBRE_End_DateTime)
                {
                    CExtDandT dateTime = new CExtDandT(strData);
                    if (dateTime.IsExtDandTSet())
                    {
                        dateTime.SetCulture(m_CultureInfo);
                        strData = dateTime.GetFormattedString(false, m_bHighPrecision);
                    }
                }
                lines.Add(field.szFieldName + ": " + strData);
            }
            File.WriteAllLines(strDetailsFile, lines.ToArray(), Encoding.UTF8);
        }
    }
}

using System.IO;

namespace ReplayClasses
{
    /// <summary>
    /// The call data records of one audio call of a call (of a CTI call, one of its audio calls).
    /// </summary>
    public class CallDataBuffer
    {
        public CallDataBuffer(uint uiCallID)
        {
            CallID = uiCallID;
            Records = new MemoryStream();
        }

        public uint CallID { get; private set; }

        /// <summary>
        /// Whole records: uint32 audio call id, byte party, byte InputDataType, uint16 payload
        /// length, payload (little endian).
        /// </summary>
        public MemoryStream Records { get; private set; }
    }
}

namespace BulkExport
{
    /// <summary>
    /// One call of an export package: its call ID, the recorder holding it and the package type.
    /// </summary>
    public class CExportItem
    {
        private uint m_uiCallID;
        private int m_iRecorderID;
        private string m_strPackageType;

        public void SetCallID(uint uiCallID)
        {
            m_uiCallID = uiCallID;
        }

        public uint GetCallID()
        {
            return m_uiCallID;
        }

        public void SetRecorderID(int iRecorderID)
        {
            m_iRecorderID = iRecorderID;
        }

        public int GetRecorderID()
        {
            return m_iRecorderID;
        }

        public void SetPackageType(string strPackageType)
        {
            m_strPackageType = strPackageType;
        }
    }
}

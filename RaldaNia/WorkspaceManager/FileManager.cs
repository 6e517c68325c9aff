using System;
using System.Collections.Generic;
using System.IO;

namespace WorkspaceManager
{
    /// <summary>
    /// Reads a user's workspace: the folder
    /// ApplicationData/Quantify/Workspaces/recorder id/user id/workspace, holding ExtraInfo.txt
    /// ("name=value" lines), CallDetails.txt ("call id TAB field id TAB field name TAB field data"
    /// lines) and the call files, each a uint16 version then the call data records.
    /// </summary>
    public class FileManager
    {
        public enum ExtraInfoType
        {
            MaxCallLength,
            CallAuthLicensed,
            CallExportLicensed
        }

        public struct CallField
        {
            public int iFieldID;
            public string szFieldName;
            public string szFieldData;
        }

        public class CallDetails
        {
            public uint uiNumFields;
            public CallField[] callField = new CallField[0];
        }

        private const string EXTRA_INFO_FILE = "ExtraInfo.txt";
        private const string CALL_DETAILS_FILE = "CallDetails.txt";
        private const int CALL_VERSION_LENGTH = 2;

        private string m_strWorkspaceFolder;
        private string[] m_astrCallDetails = new string[0];
        private string m_strReadCallID;
        private long m_lReadPosition;

        /// <summary>
        /// The folder of the call files. A call file is named CallsFolder + "\\" + call id, with a
        /// trailing '_' while the recorder still writes it.
        /// </summary>
        public string CallsFolder
        {
            get { return m_strWorkspaceFolder; }
        }

        /// <summary>
        /// Points this manager at a workspace; false when bMustExist is set and it does not exist.
        /// </summary>
        public bool ConstructWorkspace(string strWorkspace, string strRecorderID, string strUserID, bool bMustExist)
        {
            m_strWorkspaceFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Quantify", "Workspaces", strRecorderID, strUserID, strWorkspace);
            return !bMustExist || Directory.Exists(m_strWorkspaceFolder);
        }

        /// <summary>
        /// The value of one ExtraInfo.txt line, 0 when it is missing.
        /// </summary>
        public uint ReadExtraInfo(ExtraInfoType type)
        {
            string strFile = Path.Combine(m_strWorkspaceFolder, EXTRA_INFO_FILE);
            uint uiValue = 0;
            if (File.Exists(strFile))
            {
                foreach (string strLine in File.ReadAllLines(strFile))
                {
                    string[] astrParts = strLine.Split('=');
                    if (astrParts.Length == 2 && astrParts[0].Trim() == type.ToString())
                    {
                        uint.TryParse(astrParts[1].Trim(), out uiValue);
                    }
                }
            }
            return uiValue;
        }

        /// <summary>
        /// The version at the start of a call file, 0 when it cannot be read.
        /// </summary>
        public ushort ReadCallVersion(string strCallID)
        {
            byte[] byVersion = new byte[CALL_VERSION_LENGTH];
            using (FileStream stream = OpenCall(strCallID))
            {
                if (stream == null || stream.Read(byVersion, 0, CALL_VERSION_LENGTH) != CALL_VERSION_LENGTH)
                {
                    return 0;
                }
            }
            return BitConverter.ToUInt16(byVersion, 0);
        }

        /// <summary>
        /// Reads the call's next block after the version into byData, cut to what was read.
        /// bMoreToRead stays true until the end of the file.
        /// </summary>
        public bool ReadCallData(string strCallID, ref byte[] byData, out bool bMoreToRead)
        {
            bMoreToRead = false;
            if (strCallID != m_strReadCallID)
            {
                m_strReadCallID = strCallID;
                m_lReadPosition = CALL_VERSION_LENGTH;
            }
            using (FileStream stream = OpenCall(strCallID))
            {
                if (stream == null || stream.Length < m_lReadPosition)
                {
                    return false;
                }
                stream.Seek(m_lReadPosition, SeekOrigin.Begin);
                int iRead = 0;
                int iCount;
                while (iRead < byData.Length && (iCount = stream.Read(byData, iRead, byData.Length - iRead)) > 0)
                {
                    iRead += iCount;
                }
                Array.Resize(ref byData, iRead);
                m_lReadPosition += iRead;
                bMoreToRead = m_lReadPosition < stream.Length;
            }
            return true;
        }

        /// <summary>
        /// Loads CallDetails.txt; with bCreate an empty one is made when there is none.
        /// </summary>
        public bool OpenCallDetails(bool bCreate)
        {
            string strFile = Path.Combine(m_strWorkspaceFolder, CALL_DETAILS_FILE);
            if (!File.Exists(strFile))
            {
                if (!bCreate)
                {
                    return false;
                }
                File.WriteAllText(strFile, "");
            }
            m_astrCallDetails = File.ReadAllLines(strFile);
            return true;
        }

        /// <summary>
        /// The detail fields of a call, in file order; false when it has none.
        /// </summary>
        public bool GetCallDetails(string strCallID, ref CallDetails details)
        {
            List<CallField> fields = new List<CallField>();
            foreach (string strLine in m_astrCallDetails)
            {
                string[] astrParts = strLine.Split('\t');
                int iFieldID;
                if (astrParts.Length == 4 && astrParts[0] == strCallID && int.TryParse(astrParts[1], out iFieldID))
                {
                    CallField field = new CallField();
                    field.iFieldID = iFieldID;
                    field.szFieldName = astrParts[2];
                    field.szFieldData = astrParts[3];
                    fields.Add(field);
                }
            }
            details.callField = fields.ToArray();
            details.uiNumFields = (uint)fields.Count;
            return fields.Count > 0;
        }

        private FileStream OpenCall(string strCallID)
        {
            string strFile = CallsFolder + "\\" + strCallID;
            return File.Exists(strFile) ? new FileStream(strFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) : null;
        }
    }
}

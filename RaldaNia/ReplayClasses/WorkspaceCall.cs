/*
 * Loads a recorded call from a user's workspace folder on disk into a CCallContainer, and reads
 * that call's detail fields. The constructor asks the server once, through CCommunications, for
 * the field IDs to hide, and GetCallDetails drops those fields. GetWorkspaceCall builds the
 * workspace with a FileManager and reads its licence values into fields. It then waits while a
 * server-reported workspace operation is still writing the call file, builds the container and
 * streams the file into it chunk by chunk. Only after all of that does it mark the call complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows;

namespace ReplayClasses
{
    class WorkspaceCall
    {
        static private readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private string m_strRecorderID;
        private string m_strCurrentUserID;
        private string m_strWorkspace;
        /// <summary>
        /// Set by GetWorkspaceCall from the workspace extra info and passed on by
        /// BuildCallContainer. Calling BuildCallContainer before GetWorkspaceCall therefore passes
        /// 0 here and false for the authentication flag.
        /// </summary>
        private uint m_uiMaximumCallLength;
        private uint m_uiCallAuthLicensed;
        private bool m_bDoCallAuthentication;
        private bool m_bCallExportAllowed;
        private string m_strAddress;
        private string m_strSessionID;
        private string m_strPackageType;
        private CCommunications m_communications;
        // Resource Manager accesses string resources on the Sample Play page
        private System.Resources.ResourceManager m_rmSampleResources;
        private int m_audioDurationModifierPercent;
        /// <summary>
        /// Milliseconds passed to Thread.Sleep between status polls while a call file is still
        /// being written.
        /// </summary>
        private const int WORKSPACE_WAIT_TIME = 5000;
        /// <summary>
        /// A status reply is only read when its chunk ID is this value; any other ID is treated as
        /// "no operation in progress".
        /// </summary>
        private const int CHUNK_ID_WORKSPACE_STATUS = 22;
        /// <summary>
        /// Filled once by the constructor. If that request fails, the list stays empty and
        /// GetCallDetails returns every field.
        /// </summary>
        private List<uint> m_hiddenDBFieldIDs;
        private const int CHUNK_ID_HIDDEN_DB_FIELD_IDS = 32;

        public System.Globalization.CultureInfo m_CultureInfo;
        System.Resources.ResourceManager m_ResourceManager;

        public WorkspaceCall(string strRecorderID, 
            string strCurrentUserID,
            string strWorkspace, 
            string sAddress, 
            string sPackageType, 
            string sSessionID, 
            ResourceManager rmSampleResources, 
            System.Globalization.CultureInfo culture, 
            System.Resources.ResourceManager resMgr,
            int audioDurationModifierPercent)
        {
            m_strRecorderID = strRecorderID;
            m_strCurrentUserID = strCurrentUserID;
            m_strWorkspace = strWorkspace;
            m_strAddress = sAddress;
            m_strPackageType = sPackageType;
            m_strSessionID = sSessionID;
            m_rmSampleResources = rmSampleResources;
            m_communications = new CCommunications("Bulk Export App");
            m_CultureInfo = culture;
            m_ResourceManager = resMgr;
            m_audioDurationModifierPercent = audioDurationModifierPercent;
            m_hiddenDBFieldIDs = new List<uint>();
            // Makes a network request during construction; a failure is logged, not thrown.
            GetHiddenDBFieldIDs();
        }

        /// <summary>
        /// Returns false when the user ID is null or empty, the workspace cannot be constructed,
        /// the call file never appears, or storing the data fails. callContainer is reset to null
        /// first, so on failure it may hold null or a partly filled container.
        /// </summary>
        public bool GetWorkspaceCall(string strCallID, ref CCallContainer callContainer)
        {
            bool bRet = false;
            callContainer = null;
            if ((m_strCurrentUserID != null) && (m_strCurrentUserID != ""))
            {
                WorkspaceManager.FileManager oFileManager = new WorkspaceManager.FileManager();
                if ((oFileManager != null) &&
                (oFileManager.ConstructWorkspace(m_strWorkspace, m_strRecorderID, m_strCurrentUserID, true)))
                {
                    m_uiMaximumCallLength = oFileManager.ReadExtraInfo(WorkspaceManager.FileManager.ExtraInfoType.MaxCallLength);
                    m_uiCallAuthLicensed = oFileManager.ReadExtraInfo(WorkspaceManager.FileManager.ExtraInfoType.CallAuthLicensed);
                    // Authentication is enabled only when the licence value is exactly 1; 0, 2 or
                    // any other value disables it.
                    m_bDoCallAuthentication = (m_uiCallAuthLicensed == 1);

                    m_bCallExportAllowed = (oFileManager.ReadExtraInfo(WorkspaceManager.FileManager.ExtraInfoType.CallExportLicensed) == 1);

                    if (IsWorkspaceCallAvailable(ref oFileManager, ref strCallID))
                    {
                        log.Info("Call(" + strCallID + ") available, retrieving from workspace");
                        ushort uiVersion = oFileManager.ReadCallVersion(strCallID);
                        // With version 0 no container is built. StoreWorkspaceCall still reads the
                        // data through, but then returns false because the container is null.
                        if (uiVersion != 0)
                        {
                            BuildCallContainer(strCallID, uiVersion, out callContainer);
                        }

                        bRet = StoreWorkspaceCall(ref oFileManager, ref strCallID, ref callContainer);
                    }
                }
            }
            return bRet;
        }

        /// <summary>
        /// On success the array holds only the non-hidden fields, in their original order. On any
        /// failure sCallDetails is left unchanged and false is returned.
        /// </summary>
        public bool GetCallDetails(string strCallID, ref CCallContainer.sCallDetails[] sCallDetails)
        {
            WorkspaceManager.FileManager oFileManager = new WorkspaceManager.FileManager();
            WorkspaceManager.FileManager.CallDetails oDetails = new WorkspaceManager.FileManager.CallDetails();

            bool bRet = false;

            if ((oFileManager != null) && oFileManager.ConstructWorkspace(m_strWorkspace, m_strRecorderID, m_strCurrentUserID, true)
                && oFileManager.OpenCallDetails(false) && oFileManager.GetCallDetails(strCallID, ref oDetails))
            {
                List<CCallContainer.sCallDetails> CallDetails = new List<CCallContainer.sCallDetails>();

                // Fields are first gathered in a list, because the number of visible fields is
                // only known after filtering. For example, 5 fields with one hidden ID give an
                // array of 4.
                for (int i = 0; i < oDetails.uiNumFields; i++)
                {
                    if (!m_hiddenDBFieldIDs.Contains(((uint)oDetails.callField[i].iFieldID)))
                    {
                        CCallContainer.sCallDetails s = new CCallContainer.sCallDetails();
                        s.iFieldID = oDetails.callField[i].iFieldID;
                        s.szFieldName = oDetails.callField[i].szFieldName;
                        s.szFieldData = oDetails.callField[i].szFieldData;
                        CallDetails.Add(s);
                    }
                }
                sCallDetails = new CCallContainer.sCallDetails[CallDetails.Count];
                for (int i=0; i<CallDetails.Count;i++)
                {
                    sCallDetails[i] = CallDetails[i];
                }
                bRet = true;
            }

            return bRet;
        }

        /// <summary>
        /// The call is available when a file named by the call ID exists in CallsFolder. If only
        /// the same name with a trailing "_" exists, the method waits and then checks again for the
        /// plain name.
        /// </summary>
        private bool IsWorkspaceCallAvailable(ref WorkspaceManager.FileManager fileMgr, ref String strCallID)
        {
            bool bAvailable = true;

            if (!File.Exists(fileMgr.CallsFolder + "\\" + strCallID))
            {
                if (File.Exists(fileMgr.CallsFolder + "\\" + strCallID + "_"))
                {
                    // The wait ends when the "_" file disappears or the server stops reporting an
                    // operation in progress. A failed status request also reads as "not in
                    // progress", so it ends the wait too. There is no upper limit on the number of
                    // 5-second sleeps.
                    while (WorkspaceOpInProgress() && (File.Exists(fileMgr.CallsFolder + "\\" + strCallID + "_")))
                    {
                        Thread.Sleep(WORKSPACE_WAIT_TIME);
                    }
                    if (File.Exists(fileMgr.CallsFolder + "\\" + strCallID) == false)
                    {
                        bAvailable = false;
                    }
                }
                else
                {
                    bAvailable = false;
                }
            }

            return bAvailable;
        }

        /// <summary>
        /// Any exception from the constructor, including a call ID that is not numeric for
        /// Convert.ToUInt32, is logged. callContainer stays null in that case.
        /// </summary>
        public void BuildCallContainer(string strCallID, uint uiVersion, out CCallContainer callContainer)
        {
            callContainer = null;

            try
            {
                // GetWorkspaceCall passes a ushort version, so this cast keeps its value.
                callContainer = new CCallContainer((ushort)uiVersion, 
                                                    false, 
                                                    true, 
                                                    false, 
                                                    false, 
                                                    100d, 
                                                    100d, 
                                                    m_bDoCallAuthentication, 
                                                    false, 
                                                    false, 
                                                    m_uiMaximumCallLength, 
                                                    100f, 
                                                    100d, 
                                                    false, 
                                                    false, 
                                                    false, 
                                                    m_rmSampleResources, 
                                                    0, 
                                                    m_strPackageType, 
                                                    m_strAddress, 
                                                    Convert.ToUInt32(strCallID),
                                                    m_CultureInfo,
                                                    m_ResourceManager, 
                                                    true,
                                                    m_audioDurationModifierPercent);
            }
            catch (System.Exception e)
            {
                log.Error("Failed to build the call container for call " + strCallID, e);
            }
        }

        /// <summary>
        /// Reads chunk after chunk until ReadCallData reports no more data or a chunk fails.
        /// SetCallComplete is only called when a container exists and the last read succeeded; any
        /// other outcome returns false.
        /// </summary>
        private bool StoreWorkspaceCall(ref WorkspaceManager.FileManager fileMgr, 
                                        ref string strCallID, 
                                        ref CCallContainer callContainer)
        {
            bool bRet = false;
            bool bMoreToRead = false;

            do
            {
                // Each read asks for at most 32768 bytes.
                bRet = StoreWorkspaceDataChunk(ref fileMgr, ref strCallID, 32768, out bMoreToRead, ref callContainer);
            }
            while (bMoreToRead && bRet);

            if ((callContainer != null) && bRet)
            {
                callContainer.SetCallComplete();
            }
            else
            {
                bRet = false;
            }
            return bRet;
        }
        
        private bool StoreWorkspaceDataChunk(ref WorkspaceManager.FileManager fileMgr,
                                             ref string strCallID,
                                             Int32 iReadLen,
                                             out bool bMoreToRead,
                                             ref CCallContainer callContainer)
        {
            bool bRet = false;
            // A new buffer is allocated for every chunk. It is passed by ref, so ReadCallData can
            // replace it with an array of a different length before AddData receives it.
            byte[] data = new byte[iReadLen];
            bMoreToRead = false;
            bRet = fileMgr.ReadCallData(strCallID, ref data, out bMoreToRead);
            // With a null container the data is read but discarded, and the read result alone is
            // returned.
            if ((callContainer != null) && bRet)
            {
                try
                {
                    callContainer.AddData(data);
                }
                catch (RaldaNia.AudioTranscodingServiceMissingUrlException)
                {
                    log.Error("Bulk Export of Pritatro Astro P25 calls not supported");
                    bRet = false;
                }
            }
            return bRet;
        }

        /// <summary>
        /// Returns true only when the reply carries chunk ID 22 and its first four bytes, read as
        /// an Int32, are non-zero. A thrown request, an empty reply or another chunk ID all give
        /// false.
        /// </summary>
        private bool WorkspaceOpInProgress()
        {
            byte[] replyBytes = null;
            bool bRet = false;
            UInt32 uiChunkID = 0;

            try
            {
                // Only spaces in the workspace name are escaped: "My Calls" is sent as
                // "My%20Calls", and other characters go unchanged.
                uiChunkID = m_communications.Request(out replyBytes, m_strAddress, "quantify", "?id=workspace&action=status&SessionID=" + m_strSessionID + "&Workspace=" + m_strWorkspace.Replace(" ", "%20"));
            }
            catch (Exception exception)
            {
                log.Error("Failed to request workspace status request");
                log.Debug(exception.StackTrace.ToString());
            }

            if ((replyBytes != null) && (replyBytes.Length > 0) && (uiChunkID == CHUNK_ID_WORKSPACE_STATUS))
            {
                bRet = Convert.ToBoolean(BitConverter.ToInt32(replyBytes, 0));
            }
            return bRet;
        }

        /// <summary>
        /// The reply holds a uint count followed by that many uint IDs, read with BitConverter in
        /// machine byte order. For a count of 2, the IDs come from bytes 4–7 and 8–11. IDs are
        /// appended to the list as they come, duplicates included.
        /// </summary>
        void GetHiddenDBFieldIDs()
        {
            byte[] replyBytes = null;
            uint uiChunkID = 0;
            try
            {
                uiChunkID = m_communications.Request(out replyBytes, m_strAddress, "quantify", "?id=workspace&action=gethiddendbfieldids&SessionID=" + m_strSessionID);
            }
            catch (Exception exception)
            {
                log.Error("Failed to request users hidden DB Field IDs.");
                log.Debug(exception.StackTrace.ToString());
            }

            // A failed request, an empty reply or an unexpected chunk ID leaves the list
            // unchanged.
            if ((replyBytes != null) && (replyBytes.Length > 0) && (uiChunkID == CHUNK_ID_HIDDEN_DB_FIELD_IDS))
            {
                uint iNoIDs = BitConverter.ToUInt32(replyBytes, 0);
                if (iNoIDs > 0)
                {
                    int index = 4; // skip the first value which is the ID count
                    for(int i=0; i<iNoIDs;i++)
                    {
                        m_hiddenDBFieldIDs.Add(BitConverter.ToUInt32(replyBytes, index));
                        index += 4; // uints are 4 bytes
                    }
                }
            }
        }
    }
}

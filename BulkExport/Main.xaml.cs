/*
 * Drives a WPF window that logs in to a recorder server, downloads the calls of each queued export
 * package and writes each call to files under a chosen export folder. The UI thread handles login,
 * settings and screens. ExportingCallsThread walks m_CurrentExportList, fills
 * m_ExportingCallContainer through SendGetCallDataRequest or a WorkspaceCall, then calls
 * HandleCallExport to write the files. DispatcherTimers read shared fields such as
 * m_iExportPosition and the container's progress to update labels and bars, and m_Searching polls
 * for new packages every 30 seconds once a run ends. Package contents, resume position and
 * settings are mirrored into the current user's registry so GetLastUsedList can resume an
 * interrupted export.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Globalization;
using System.Threading;
using System.Diagnostics;
using System.Resources;
using System.IO;
using System.Xml;
using System.Web;
using System.ComponentModel;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Windows.Forms;
using IntelleSoft.BugTrap;
using IWshRuntimeLibrary;
using System.Windows.Threading;
using ReplayClasses;
using RaldaNia;
using BrariTo;

namespace BulkExport
{
    /// <summary>
    /// Interaction logic for Main.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region ConstantDefines

        /// <summary>
        /// log4net logger for this class; failures in server calls, config rewriting and progress
        /// updates are written here rather than shown to the user.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// Chunk type identifiers returned by m_Communications.Request and ReadChunk. Each request
        /// method switches on them to decide how to parse the payload bytes that arrive with the
        /// chunk, and counts or ignores types it does not expect.
        /// </summary>
        private const int CHUNK_ID_ERROR = 0;
        private const int CHUNK_ID_CALLSTATUS = 1;
        private const int CHUNK_ID_CALLDATA = 2;
        private const int CHUNK_ID_CALLAUTHENTICATION = 3;
        private const int CHUNK_ID_CALLANNOTATION = 4;
        private const int CHUNK_ID_CALLANNOTATION_RESPONSE = 5;
        private const int CHUNK_ID_LOGINEXPIRED = 6;
        private const int CHUNK_ID_CALLEXPORT = 7;
        private const int CHUNK_ID_CALLDETAILS = 8;
        private const int CHUNK_ID_MAXCALLLENGTH = 9;
        private const int CHUNK_ID_LIVEACQUIREDATA = 10;
        private const int CHUNK_ID_LIVEACQUIRESTATUS = 11;
        private const int CHUNK_ID_LIVEACQUIREDETAILS = 12;
        private const int CHUNK_ID_NOLIVEACQDATAAVAILABLE = 13;
        private const int CHUNK_ID_LOGIN_SESSION_ID = 14;
        private const int CHUNK_ID_AVAILABLE_LIST = 15;
        private const int CHUNK_ID_LOGIN_INVALID = 16;
        private const int CHUNK_ID_NO_LISTS_AVAILABLE = 17;
        private const int CHUNK_ID_CALLAUTHENTICATION_LICENSED = 18;
        private const int CHUNK_ID_BULKEXPORT_VERSION = 19;
        private const int CHUNK_ID_CALL_ID_LIST = 20;
        private const int CHUNK_ID_CURRENT_USER = 21;
        private const int CHUNK_ID_WORKSPACE_STATUS = 22;
        private const int CHUNK_ID_SEARCH_ORDER_PREF = 23;
        private const int CHUNK_ID_LANGUAGE_ID = 24;
        private const int CHUNK_ID_ARCHIVE_MEDIA_ERROR = 25;
        private const int CHUNK_ID_PARTIAL_BRANDED_SYSTEM = 26;
        private const int CHUNK_ID_QUANTIFY_DIRECTORY = 29;
        private const int CHUNK_ID_GET_REMOTE_SESSION_FOR_REPLAY = 34;
        private const int CHUNK_ID_SESSION_EXPIRED = 35;
        private const int CHUNK_ID_GET_RECORDER_DETAILS = 36;
        private const int CHUNK_ID_AUDIO_DURATION_MODIFIER_PERCENT = 37;
        private const int CHUNK_ID_UNDEFINED = 100;           

        /// <summary>
        /// Replay status codes, read as the first 16-bit value of a CHUNK_ID_CALLSTATUS payload in
        /// SendGetCallDataRequest and returned from it, so callers compare its result against
        /// RS_REPLAY_COMPLETE and RS_NO_PERMISSION.
        /// </summary>
        private const int RS_IN_PROGRESS = 0;
        private const int RS_REPLAY_COMPLETE = 1;
        private const int RS_CALL_NOT_AVAILABLE = 2;
        private const int RS_NOT_LICENSED = 3;
        private const int RS_LOGIN_EXPIRED = 4;
        private const int RS_NO_PERMISSION = 5;
        private const int RS_REPLAY_QUEUED = 6;
        private const int RS_TOO_MANY_REQUESTS = 7;
        private const int RS_RECORDER_NOT_LICENSED = 8;
        private const int RS_NAS_NOT_CONNECTED = 9;
        private const int RS_NUM_REPLAY_STATUS = 10;
        // custom call download errror
        private const int CD_INVALID_STREAM = 100;
        /// <summary>
        /// CD_COMMS_ERROR is returned when a CHUNK_ID_UNDEFINED chunk arrives. Like
        /// CD_INVALID_STREAM it lies above the RS_ range, so it can share the same int result
        /// without clashing with a server status, and it ends up in the error log through
        /// IDS_ERROR_LOG_ENTRY.
        /// </summary>
        private const int CD_COMMS_ERROR = 101;

        /// <summary>
        /// Package states sent by SendPackageStatusRequest: IN_PROGRESS when a saved list is
        /// resumed, PAUSED when the application closes mid-package, and COMPLETE when a package
        /// finishes or the user terminates it.
        /// </summary>
        private const int PACKAGE_NOT_USED = 0;
        private const int PACKAGE_IN_PROGRESS = 1;
        private const int PACKAGE_PAUSED = 2;
        private const int PACKAGE_COMPLETE = 3;

        /// <summary>
        /// Results of SendLoginRequest, which Login and Ticker_Searching branch on. LS_LOGIN_VALID
        /// is also its starting value, so an exchange that ends without an error chunk or an
        /// invalid-login chunk counts as success.
        /// </summary>
        private const int LS_INVALID_LOGIN = 0;
        private const int LS_NO_EXPORT_PERMISSION = 1;
        private const int LS_LOGIN_VALID = 2;
        private const int LS_SERVER_UNAVAILABLE = 3;
        private const int LS_CANNOT_AUTHENTICATE = 4;

        /// <summary>
        /// Auto naming modes saved under AutoNamingMode by OKExportLocation and read back in
        /// SetupWindow. SetupExportFile maps each mode to one of the FIELD_ ids below and appends
        /// that field to the file name.
        /// </summary>
        private const int AN_NONE = 0;
        private const int AN_CHANNEL_NAME = 1;
        private const int AN_EXTENSION = 2;
        private const int AN_LOGICAL_CH = 3;

        /// <summary>
        /// Field ids that FindField matches against sCallDetails.iFieldID when auto naming uses the
        /// extension, channel name or logical channel field.
        /// </summary>
        private const int FIELD_EXTENSION = 19;
        private const int FIELD_CHANNELNAME = 24;
        private const int FIELD_LOGICALCHANNEL = 26;

        /// <summary>
        /// Encrypt and Decrypt both pass this to the AesCipher, so a stored password can only be
        /// decrypted with the value it was encrypted with.
        /// </summary>
        private const string AES_KEY = "REPLACE_WITH_BASE64_AES_KEY";

        #endregion

        #region Private Members
        /// <summary>
        /// Sample resource set chosen by language suffix in SetSampleResources and handed to each
        /// CCallContainer and WorkspaceCall.
        /// </summary>
        private ResourceManager m_rmSampleResources;

        /// <summary>
        /// One connection object used by every Send and Get request method here, on both the UI
        /// thread and the export thread. Each exchange ends with TidySocket.
        /// </summary>
        private CCommunications m_Communications;
        private CRegistry m_Registry;
        /// <summary>
        /// Lock held while call data chunks are fed into m_ExportingCallContainer.AddData.
        /// </summary>
        private object m_Locker;
        /// <summary>
        /// m_strAddress is the recorder the user logged in to. m_strCurrentAddress is the recorder
        /// the export thread is talking to, which differs while a call from a remote recorder is
        /// exported.
        /// </summary>
        private string m_strAddress;
        private string m_strCurrentAddress;
        private string m_strUsername;
        /// <summary>
        /// Holds the password in its encrypted Base64 form, not the typed text. SetPassword
        /// encrypts the password box only when this is empty, and TriggerLogin copies the stored
        /// encrypted value straight in.
        /// </summary>
        private string m_strPassword;
        /// <summary>
        /// Null when no session is held. SendLogoutRequest clears it, and Ticker_Searching treats
        /// null as the sign that it must log in again.
        /// </summary>
        private string m_strSessionID;
        private string m_strExportLocation;
        private bool m_bUsingSSLConnection;
        private int m_iAutoNamingMode;
        private bool m_bAutoNameCallStart;
        /// <summary>
        /// Maximum call length from a CHUNK_ID_MAXCALLLENGTH chunk. It is passed to CCallContainer,
        /// and CreateCombinedCallDetails multiplies it by 1000 to cap a millisecond span.
        /// </summary>
        private uint m_uiMaximumCallLength;
        /// <summary>
        /// Maps a recorder id, as text, to a dictionary holding its "Address" entry, which is null
        /// when the server sent none. GetRecorderDetails fills it and SetNextSessionDetails reads
        /// it to switch recorders.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> m_strRemoteDetails = new Dictionary<string, Dictionary<string, string>>();
        private uint m_uiCallAuthLicensed;

        /// <summary>
        /// Set once by TerminateApplication; the export loop and the request methods check it to
        /// stop early.
        /// </summary>
        private bool m_bIsApplicationClosing;
        private string m_sRegistryLocation;
        private bool m_bExportFailed;

        private bool m_bWindowFocused;
        private bool m_bShownFromComplete;

        private LogFile m_lfLog;
        private bool m_bUseLogFile;

        private bool m_bVersionChecked;
        private bool m_bLoggedIn;
        private string m_strVersionChecked;

        /// <summary>
        /// Calls of the current package in export order, rebuilt by SendGetPackageListRequest or
        /// GetLastUsedList.
        /// </summary>
        private CExportItem[] m_CurrentExportList;
        /// <summary>
        /// m_iExportPosition is the 1-based number of the call being exported, read by the progress
        /// timers. m_iCTIExportPosition counts linked audio calls within that call and stays 0 when
        /// CTI mode is off.
        /// </summary>
        private int m_iExportPosition;
        private int m_iCTIExportPosition;
        private string m_strPackageName;
        private string m_strPackageType;
        private string m_sExportFile;
        /// <summary>
        /// m_CallExTimer shows per-call export progress, m_ResetWindow switches screens after a
        /// package ends, m_UpdateWindow shows the downloading state, and m_Searching polls for new
        /// packages.
        /// </summary>
        private DispatcherTimer m_CallExTimer;
        private DispatcherTimer m_ResetWindow;
        private DispatcherTimer m_UpdateWindow;
        private DispatcherTimer m_Searching;
        /// <summary>
        /// Worker thread that runs ExportingCallsThread. A new Thread object is created before each
        /// restart, because a thread that has been started cannot be started again.
        /// </summary>
        private Thread m_tExportingCalls;
        /// <summary>
        /// Holds the call being exported. SendGetCallDataRequest creates it, or a WorkspaceCall
        /// fills it, and the export code and Ticker_CallExportProgress read it.
        /// </summary>
        private CCallContainer m_ExportingCallContainer;
        private bool m_bIsBulkExportComplete;
        private int m_iCurrentExportPackageID;
        private bool m_bDownloadCallData;
        /// <summary>
        /// Index in m_CurrentExportList where the export loop starts. GetLastUsedList sets it to
        /// resume a package, and it is reset to 0 after each package.
        /// </summary>
        private int m_iLastExportCallIDPosition;
        private int m_iMediaID;
        private int m_iDatabaseID;
        /// <summary>
        /// 0 means calls are fetched with SendGetCallDataRequest by database id; 1 means they come
        /// through a WorkspaceCall.
        /// </summary>
        private int m_iWorkspace;
        private string m_sWorkspaceName;
        private int m_iRecorderID;
        private int m_iCurrentRecorderID;
        private int m_iUserID;
        /// <summary>
        /// Number of calls that failed. When it is non-zero at the end of the run,
        /// Ticker_ResetWindow shows the link to m_sExportErrorLog.
        /// </summary>
        private int m_iExportErrorsOccured;
        private string m_sExportErrorLog;

        private bool m_bIsPartialBrandedSystem;
        private bool m_bIsLocalStorageAllowed;
        private bool m_bHighPrecision;

        private bool m_bExportRemoteCall;
        private bool m_bExportCTIAudioCallsOnly;
        /// <summary>
        /// GetAudioDurationModifierPercent accepts only values from -100 to 100; the value is
        /// handed to WorkspaceCall.
        /// </summary>
        private int m_audioDurationModifierPercent;

        /// <summary>
        /// Mouse position recorded while the title bar is being dragged.
        /// </summary>
        private int m_iPreviousXPosition;
        private int m_iPreviousYPosition;
        private bool m_bIsMoving;

        private CultureInfo m_CultureInfo;
        private ResourceManager m_ResourceManager;

        private string m_strLangID;
        private const int SIZE_SESSION_ID = 23; // Max length including terminating character (null)

        /// <summary>
        /// Folder name returned by the server. Local storage and the log shortcut use it only when
        /// it is neither empty nor "notallowed".
        /// </summary>
        private string m_strQuantifyDir;
        #endregion

        #region Initialisation + Termination

	    /******************************************
        * Name:    MainWindow
        * Inputs:  n/a
        * Outputs: n/a
        * Info:    Constructor that initialises the application
		********************************************/
		public MainWindow()
        {
            // InitializeComponent must run before any member touches the named controls. The later
            // steps depend on their order: GetCommandLineArgs fills the address and username, and
            // SetupWindow then uses them to choose between the login screen and an immediate
            // TriggerLogin.
            InitializeComponent();
            m_ExportingCallContainer = null;

            m_Communications = new CCommunications("Bulk Export App");
            m_Registry = new CRegistry();
            m_ResetWindow = new DispatcherTimer();
            m_CallExTimer = new DispatcherTimer();
            m_UpdateWindow = new DispatcherTimer();
            m_Searching = new DispatcherTimer();
            // Created here but not started. StartExport starts it, or first replaces it when it
            // has already run.
            m_tExportingCalls = new Thread(new ThreadStart(ExportingCallsThread));
            m_Locker = new object();

            m_iExportPosition = 0;
            m_iCTIExportPosition = 0;
            m_strAddress = null;
            m_strCurrentAddress = null;
            m_strUsername = null;
            m_strPassword = null;
            m_strSessionID = null;
            m_strExportLocation = null;
            m_iAutoNamingMode = AN_NONE;
            m_bAutoNameCallStart = false;
            m_strPackageName = null;
            m_strPackageType = null;
            m_uiCallAuthLicensed = 0;

            m_bIsBulkExportComplete = false;
            m_iCurrentExportPackageID = 0;
            m_bDownloadCallData = false;
            m_bIsApplicationClosing = false;
            m_bUseLogFile = false;
            // Base registry path. Values for each recorder and user live below it in
            // Recorder\Username subkeys (see SetRegistrySubKey).
            m_sRegistryLocation = "Software\\ObriTra Limited\\Quantify\\Bulk Export";
            m_iLastExportCallIDPosition = 0;
            m_Registry.BaseKey = Registry.CurrentUser;
            m_bExportFailed = false;

            m_bWindowFocused = false;

            m_iDatabaseID = 0;
            m_iMediaID = 0;
            m_iWorkspace = 0;
            m_sWorkspaceName = null;
            m_iRecorderID = 0;
            m_iCurrentRecorderID = 0;
            m_iUserID = 0;
            m_bShownFromComplete = false;
            m_iExportErrorsOccured = 0;
            m_sExportErrorLog = "";

            // Find out which system we're running on
            // If system is upgraded from ver 5.x to 6.x
            // PartialBranding is required and it is 0 by default	
            m_bVersionChecked = false;
            m_bLoggedIn = false;
            // Last server version the user declined to update to. SendLoginRequest skips the
            // update prompt when the server reports this same version.
            m_strVersionChecked = (string)GetRegistryValue("", "", "VersionChecked", "", true);
            m_bIsPartialBrandedSystem = false;
            m_strQuantifyDir = "";
            m_bIsLocalStorageAllowed = false;
            m_bHighPrecision = false;

            m_bExportRemoteCall = false;
            m_bExportCTIAudioCallsOnly = false;

            // UI timer events
            m_CallExTimer.Interval = new TimeSpan( 0, 0, 0, 0, 1 );
            // With a 1 ms interval these UI timers tick on almost every dispatcher pass while they
            // run; starting and stopping them turns the updates on and off.
            m_CallExTimer.Tick += new EventHandler( Ticker_CallExportProgress );

            m_ResetWindow.Interval = new TimeSpan( 0, 0, 0, 0, 1 );
            m_ResetWindow.Tick +=new EventHandler( Ticker_ResetWindow );

            m_UpdateWindow.Interval = new TimeSpan( 0, 0, 0, 0, 1 );
            m_UpdateWindow.Tick +=new EventHandler( Ticker_UpdateWindow );

            // Polls for new packages every 30 seconds after a run ends.
            m_Searching.Interval = new TimeSpan( 0, 0, 0, 30, 0 );
            m_Searching.Tick += new EventHandler( Ticker_Searching );

            // File events
            this.Closing += new CancelEventHandler( ApplicationClosing );
            // Activated and Deactivated swap the title bar images between the focused and
            // unfocused sets.
            this.Activated += new EventHandler( ApplicationActivated );
            this.Deactivated += new EventHandler( ApplicationDeactivated );

            // About Section
            SetupAboutInfo();

            // Restores the saved window position, or centres the window when none is saved.
            GetWindowPosition();

            GetCommandLineArgs();
            SetupWindow();
            SetSampleResources();
            SetCanvasBackgroundsAndBorder();
            SetProgressBarColours();
            Visibility = Visibility.Visible;
	    }

        /// <summary>
        /// Shuts the export down. The closing flag makes a second call return at once, so the close
        /// buttons and the Closing event can each call this. It stops the worker thread, tells the
        /// connection and any call container that the application is closing, stops all timers,
        /// reports the package paused unless it completed or failed, logs out and saves the window
        /// position. With bForceClose false the terminate handlers do their own work before calling
        /// Shutdown.
        /// </summary>
        private void TerminateApplication(bool bForceClose)
        {
            if(m_bIsApplicationClosing)
                return;

            m_bIsApplicationClosing = true;
            // Points the log4net file appender back at the current directory.
            SetLoggingDirectory(Directory.GetCurrentDirectory());

            m_tExportingCalls.Abort();
            m_Communications.IsApplicationClosing(true);

            if(m_ExportingCallContainer != null)
                m_ExportingCallContainer.IsApplicationClosing(true);

            m_UpdateWindow.Stop();
            m_ResetWindow.Stop();
            m_CallExTimer.Stop();
            m_Searching.Stop();

            // An unfinished package is reported as paused so the server keeps it for a later
            // resume.
            if (m_bIsBulkExportComplete == false && m_bExportFailed == false)
                SendPackageStatusRequest(m_iCurrentExportPackageID, PACKAGE_PAUSED);
                        
            SendLogoutRequest(this.m_strAddress);

            SaveWindowPosition();

            if(bForceClose)
                System.Windows.Application.Current.Shutdown();
        }

        //********************************************************************
        //Purpose:  determine if setup.exe has created the permissions for the
        //          log4net file. If it has, execute SetLogging
        //
        //Input:  strQuantifyDir - location of Quantify directory
        //Output: bool
        //********************************************************************/
        private bool SetupLogging(string strQuantifyDir)
        {
            // Returns whether a shortcut to BulkExport_log4net.config could be saved in
            // strQuantifyDir; Login uses this as a test that the folder is writable. Any
            // exception, such as the shell COM object failing or the folder not existing, gives
            // false and leaves logging in the application's own directory.
            bool bAllowDirectoryRW = false;

            try
            {
                WshShellClass WshShell = new WshShellClass();
                IWshShortcut MyShortcut = (IWshShortcut)WshShell.CreateShortcut( strQuantifyDir + "\\BulkExport_log4net.config.lnk");
                // Set the location of the shortcut's target.
                MyShortcut.TargetPath = Directory.GetCurrentDirectory() + "\\BulkExport_log4net.config";
                // Set the description of the shortcut.
                MyShortcut.Description = "Configure Bulk Export Logging";
                // Save the shortcut.
                MyShortcut.Save();
                bAllowDirectoryRW = true;
            }
            catch(System.Exception)
            {
                // failures - do nothing, the log file will use our own directory
            }
            return bAllowDirectoryRW;
        }

        /// <summary>
        /// Configures the BugTrap crash reporter to write XML reports with a normal minidump, a
        /// screen capture and an error description. When bUseLogFile is true it also creates an XML
        /// log file limited to 3 entries and attaches it to reports; ErrorLog then appends to that
        /// file.
        /// </summary>
        private void SetupExceptionHandler(bool bUseLogFile)
        {
            // Setup bugtrap details
            ExceptionHandler.AppName = "Bulk Export";
            ExceptionHandler.Flags = FlagsType.DetailedMode | 
                FlagsType.EditMail | 
                FlagsType.AttachReport | 
                FlagsType.ScreenCapture |
                FlagsType.DescribeError;

            ExceptionHandler.ReportFormat = ReportFormatType.Xml;
            ExceptionHandler.DumpType = MinidumpType.Normal;

            ExceptionHandler.SupportEMail = "quantify@support.example";

            // Setup log files to be used
            m_bUseLogFile = bUseLogFile;
            if (m_bUseLogFile == true)
            {
                m_lfLog = new LogFile("BulkExport.log", LogFormatType.Xml );
                LogFiles.Add(new LogFileEntry(m_lfLog.FileName));
                m_lfLog.LogSizeInEntries = 3;
            }
        }

        /// <summary>
        /// Appends to the BugTrap log only when SetupExceptionHandler turned it on, so m_lfLog is
        /// used only after it has been created.
        /// </summary>
        public void ErrorLog(string sLog)
        {
            if (m_bUseLogFile == true)
                m_lfLog.Append(sLog);
        }
        #endregion

        #region Getting Command Line Args
        /// <summary>
        /// Builds the sample resource name from the language id; for example "fr" gives
        /// BulkExport.Resources.Samples_fr. SetupLanguageCultureInfo calls this again once the
        /// server reports the language.
        /// </summary>
        private void SetSampleResources()
        {
            System.Reflection.Assembly myAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            String sAssemblyName = "BulkExport.Resources.Samples_";
            sAssemblyName = sAssemblyName + m_strLangID;
            m_rmSampleResources = new ResourceManager(sAssemblyName, myAssembly);
        }

        /// <summary>
        /// Reads the address, the username and the SSL flag from exactly three arguments after the
        /// exe path; for example "BulkExport.exe host user 1" selects SSL. Any other count leaves
        /// the fields null, so the last values saved in the registry are used.
        /// </summary>
        private void GetCommandLineArgs()
        {
            string[] astrArgs = new string[0];
            // A failure to read the arguments is ignored and treated as no arguments.
            try
            {
                astrArgs = Environment.GetCommandLineArgs();
            }
            catch
            {
            }

            if(astrArgs != null)
                if(astrArgs.Length == 4)
                {
                    // First parameter is path name and exe name
                    m_strAddress = astrArgs[1];
                    m_strUsername = astrArgs[2];
                    m_bUsingSSLConnection = (astrArgs[3] == "1" ? true : false);
                }

            // If command line args where not passed in from explorer, load last used 
            // from registry, if there is one
            if( (m_strAddress == null && m_strUsername == null ) ||
                (m_strAddress == "" && m_strUsername == "" ))
            {				
				// Falls back to the address and username saved at the last login; both default to
				// an empty string.
				m_strAddress = (string) GetRegistryValue("", "", "LastAddress", "", true );
				m_strUsername = (string) GetRegistryValue("", "", "LastUsername", "", true );
                m_bUsingSSLConnection = Convert.ToBoolean(GetRegistryValue("", "", "UseSecureConnection", (bool)false, true));
            }

            // Only switches to the SSL port here; without SSL the port CCommunications already has
            // is left unchanged.
            if(m_bUsingSSLConnection)
            {
                m_Communications.SetPort( m_Communications.SSLPort );
                m_Communications.UsingSSL = true;
            }
        }
        #endregion

        #region Login & Logout

        /// <summary>
        /// Attempts a login with the current fields and chooses the screen from the result. On
        /// success it stores the encrypted password and asks the server for the Quantify directory,
        /// the audio duration modifier and the recorder details, which all need the new session id.
        /// It then sets up logging and resumes a saved package or fetches a new one. When no
        /// package is available it shows the complete screen and starts the 30 second search. Each
        /// failure code leads to its own screen or message.
        /// </summary>
        public void Login()
        {
            ShowSection(pMessage);

            m_bLoggedIn = false;
            int i = SendLoginRequest(m_strAddress);

            if(i == LS_LOGIN_VALID)
            {
                m_bLoggedIn = true;

                // Saved, still encrypted, under the recorder and user subkey so TriggerLogin and
                // Ticker_Searching can log in without asking.
                SetRegistryValue(m_strAddress, m_strUsername, "Password", m_strPassword, false);
                GetQuantifyDir();
                GetAudioDurationModifierPercent();
                GetRecorderDetails();

                // Prefers the server-supplied folder for the log4net config shortcut and the log
                // file. Any failure to create or write to it falls back to the application
                // directory below.
                if(m_bIsLocalStorageAllowed == true)
                {
                    try
                    {
                        // Create Quantify Directory under My Documents
                        System.IO.Directory.CreateDirectory(m_strQuantifyDir);
                        if(SetupLogging(m_strQuantifyDir))
                        {
                            SetLoggingDirectory(m_strQuantifyDir);
                            // Passing false leaves the BugTrap log file off.
                            SetupExceptionHandler(false);
                        }
                        else
                        {
                            m_bIsLocalStorageAllowed = false;
                        }
                    }
                    catch(Exception)
                    {
                        // We cannot setup the directory to be read/write
                        m_bIsLocalStorageAllowed = false;
                    }
                }

                if(m_bIsLocalStorageAllowed == false)
                {
                    // Use Admin version                    
                    string strCurrentDirectory = Directory.GetCurrentDirectory();
                    if (SetupLogging( strCurrentDirectory ))
                    {
                        SetLoggingDirectory(strCurrentDirectory);                        
                    }
                }

                // The order of the short-circuit matters: an unfinished package saved in the
                // registry is resumed first, and only when there is none is the server asked for a
                // new package, with the window reset.
                if (GetLastUsedList(m_strAddress, m_strUsername) || SendGetPackageListRequest(m_strUsername, true))
                {
                    m_Searching.Stop();
                    ShowSection(pBulkExport);
                    StartExport();
                }
                else
                {
                    lblFinishedMessage.Text = string.Format(strings.IDS_NO_CALLS_WAITING, m_strAddress, m_strUsername, GetExportLocation());
                    ShowSection(pExportComplete);
                    m_Searching.Start();
                }
            }
            else if(i == LS_INVALID_LOGIN)
            {
                ShowSection(pLogin);
                System.Windows.MessageBox.Show(strings.IDS_LOGIN_FAILED, strings.IDS_LOGIN_FAILED_TITLE, MessageBoxButton.OK, MessageBoxImage.Warning);
                txtPassword.Focus();
            }
            else if(i == LS_NO_EXPORT_PERMISSION)
            {
                m_Searching.Stop();
                lblErrorMessage.Content = strings.IDS_INCORRECT_PERMISSIONS;
                ShowSection(pError);
            }
            else if(i == LS_SERVER_UNAVAILABLE)
            {
                ShowSection(pLogin);
                System.Windows.MessageBox.Show(strings.IDS_SERVER_UNAVAILABLE, strings.IDS_LOGIN_FAILED_TITLE, MessageBoxButton.OK, MessageBoxImage.Warning);
                txtRecorder.Focus();
            }
            else if(i == LS_CANNOT_AUTHENTICATE)
            {
                ShowSection(pLogin);
                System.Windows.MessageBox.Show(strings.IDS_NOT_AUTHENTICATED, strings.IDS_LOGIN_FAILED_TITLE, MessageBoxButton.OK, MessageBoxImage.Warning);
                txtRecorder.Focus();
            }
        }

        /// <summary>
        /// Encrypts with AesCipher and AES_KEY and returns Base64 text that can be stored as a
        /// registry string. Decrypt reverses both steps, and Convert.FromBase64String throws on
        /// text that is not Base64.
        /// </summary>
        private String Encrypt(String stringToEncrypt)
        {
            BrariTo.Crypto.AesCipher aes = new BrariTo.Crypto.AesCipher();
            var base64Bytes = aes.Encrypt(stringToEncrypt, AES_KEY);
            return Convert.ToBase64String( base64Bytes );
        }

        private String Decrypt(String encryptedString)
        {
            BrariTo.Crypto.AesCipher aes = new BrariTo.Crypto.AesCipher();
            return aes.Decrypt(Convert.FromBase64String(encryptedString), AES_KEY);
        }

        /// <summary>
        /// Checks that text could be Base64. The length must be a multiple of 4, and the text must
        /// contain no character outside letters, digits, + / - and =, no '=' followed by another
        /// character, and no run of three or more '=' at the end; decoding then confirms it. For
        /// example "abc=" passes, while "ab=c" fails the regex. A '-' passes the regex but fails
        /// the decode, so it gives false.
        /// </summary>
        private bool IsBase64(String stringToCheck)
        {
            if ((stringToCheck.Length % 4) != 0)
            {
                return false;
            }
            System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex(
                "[^-A-Za-z0-9+/=]"
                + "|=[^=]"
                + "|={3,}$"
            );
            if (rgx.Match(stringToCheck).Success)
            {
                return false;
            }
            try
            {
                MemoryStream mem = new MemoryStream(
                    System.Convert.FromBase64String(stringToCheck)
                );
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Starts the worker thread only when the address, session, username, export location,
        /// package name and package type are all set; otherwise it does nothing. It first creates
        /// the package folder and sets the overall progress bar's maximum to the number of calls.
        /// </summary>
        public void StartExport()
        {
            if (m_strAddress != null && m_strSessionID != null && m_strUsername != "" && m_strExportLocation != null && m_strPackageName != null && m_strPackageType != null)
            {
                string sPackageExportName = m_strExportLocation + "\\" + m_strPackageName;
                if (!Directory.Exists(sPackageExportName))
                    Directory.CreateDirectory(sPackageExportName);

                pbCallsExported.Maximum = m_CurrentExportList.Length;
                // A Thread object cannot be started twice. Once the current thread has left the
                // Unstarted state, a fresh thread is created with the chosen UI culture, which its
                // resource lookups use.
                if((m_tExportingCalls.ThreadState & System.Threading.ThreadState.Unstarted) == 0)
                {
                    m_tExportingCalls = new Thread(new ThreadStart(ExportingCallsThread));
                    m_tExportingCalls.CurrentUICulture = m_CultureInfo;
                    m_bIsBulkExportComplete = false;
                }
                m_tExportingCalls.Start();
            }
        }

        /// <summary>
        /// Worker loop. It exports every call of the current package, marks the package complete,
        /// clears its saved state and asks for the next package, repeating until none remains or
        /// the application closes. It reaches the UI only through shared fields and by starting
        /// timers.
        /// </summary>
        private void ExportingCallsThread()
        {
            while(!m_bIsApplicationClosing)
            {
                m_iCurrentRecorderID = m_iRecorderID;
                m_strCurrentAddress = m_strAddress;

                string sPackage = "Package '" + m_strPackageName + "':";
                // After the first entry, blank lines separate packages in the error log.
                if(m_sExportErrorLog != "")
                    sPackage = "\n\n" + sPackage;

                WriteOutputLog(sPackage);

                // Starts at the resume index, so a package picked up by GetLastUsedList continues
                // from the call recorded as LastCallID.
                for(int i = m_iLastExportCallIDPosition; i < m_CurrentExportList.Length; i++)
                {
                    m_iExportPosition = (i + 1);
                    m_iCTIExportPosition = 0;

                    // Switches to the recorder that owns the call if needed. A call on a recorder
                    // with no known details is skipped without an error entry.
                    if(SetNextSessionDetails(i))
                    {
                        // The previous container is dropped, and m_bDownloadCallData turns on the
                        // indeterminate bar until SetupExportFile hands over to the export timer.
                        // LastCallID is saved before the download, so after a crash this call is
                        // exported again rather than skipped.
                        m_ExportingCallContainer = null;
                        m_bDownloadCallData = true;
                        m_UpdateWindow.Start();

                        // Update registry position for next export
                        SetRegistryValue(m_strAddress, m_strUsername, "LastCallID", m_CurrentExportList[i].GetCallID(), false);

                        int iCallDataRequestResult = 0;
                        ReplayClasses.WorkspaceCall wcWorkspaceCall = null;
                        if (m_iWorkspace == 0)
                        {
                            iCallDataRequestResult = SendGetCallDataRequest(m_CurrentExportList[i].GetCallID(), m_iDatabaseID, m_strCurrentAddress);
                        }
                        else
                        {
                            wcWorkspaceCall = new ReplayClasses.WorkspaceCall(m_iRecorderID.ToString(), m_iUserID.ToString(), m_sWorkspaceName, m_strCurrentAddress, m_strPackageType, m_strSessionID, m_rmSampleResources, m_CultureInfo, m_ResourceManager,m_audioDurationModifierPercent);
                        }

                        // && binds tighter than ||, so this reads as (database mode and replay
                        // complete) or (workspace mode and the workspace call was fetched into
                        // m_ExportingCallContainer). The workspace fetch runs only when
                        // m_iWorkspace is 1.
                        if(m_iWorkspace == 0 && iCallDataRequestResult == RS_REPLAY_COMPLETE || m_iWorkspace == 1 && wcWorkspaceCall.GetWorkspaceCall(m_CurrentExportList[i].GetCallID().ToString(), ref m_ExportingCallContainer))
                        {
                            HandleCallExport(m_CurrentExportList[i].GetCallID(), ref wcWorkspaceCall);
                        }
                        else
                        {
                            // In workspace mode iCallDataRequestResult stays 0, so a failed
                            // workspace fetch is logged through the generic message with code 0.
                            if(iCallDataRequestResult == RS_NO_PERMISSION)
                            {
                                WriteOutputLog("Call " + m_CurrentExportList[i].GetCallID().ToString() + " failed to export as the user does not have the correct permissions.");
                                m_iExportErrorsOccured++;
                            }
                            else
                            {
                                string sError = string.Format(strings.IDS_ERROR_LOG_ENTRY, m_CurrentExportList[i].GetCallID(), iCallDataRequestResult);
                                WriteOutputLog(sError);
                                m_iExportErrorsOccured++;
                            }
                        }
                    }
                }

                // The resume position applies only to the first package processed.
                m_iLastExportCallIDPosition = 0;

                // After exporting from a remote recorder, the session moves back to the home
                // recorder. The status and package list requests below then go to m_strAddress
                // with a valid session.
                if(m_bExportRemoteCall == true)
                {
                    SendLogoutRequest(m_strCurrentAddress);
                    SendLoginRequest(m_strAddress);
                    m_bExportRemoteCall = false;
                }

                // Reports completion, then removes the package from the queue and deletes all of
                // its saved keys, so GetLastUsedList will not resume it again.
                SendPackageStatusRequest(m_iCurrentExportPackageID, PACKAGE_COMPLETE);
                RemovePackageFromQueue(m_strAddress, m_strUsername, m_iCurrentExportPackageID);
                RemoveLastPackageUsed();
                // Another package has been loaded into the shared fields; the reset timer prepares
                // the window and the while loop exports that package.
                if(SendGetPackageListRequest(m_strUsername, false))
                {
                    m_ResetWindow.Start();
                }
                else
                {
                    // No More Lists present - Bulk Export has finished.
                    m_bIsBulkExportComplete = true;
                    // With no packages left, the method flags completion for Ticker_ResetWindow,
                    // logs out, restarts the 30 second search and ends this thread.
                    m_bExportFailed = false;
                    m_ResetWindow.Start();
                    SendLogoutRequest(m_strAddress);
                    m_Searching.Start();
                    m_tExportingCalls.Abort();
                    m_ExportingCallContainer = null;
                    break;
                }
            }
        }
        #endregion

        #region Call Export
        /// <summary>
        /// Fetches the details of callID, then either exports the call once or, when the container
        /// was set to CTI audio only, exports each linked audio call in CTIAudioCallsList with
        /// details merged from the CTI record. GetCallDetails has already logged any failure, so a
        /// null result just returns.
        /// </summary>
        private void HandleCallExport(uint callID, ref ReplayClasses.WorkspaceCall wcWorkspaceCall)
        {
            CCallContainer.sCallDetails[] CallDetails = GetCallDetails(ref wcWorkspaceCall, callID);
            if(CallDetails == null)
                return;

            if(m_ExportingCallContainer.ExportCTIAudioCallsOnly)
            {
                foreach(CallDataBuffer cdb in m_ExportingCallContainer.CTIAudioCallsList)
                {
                    m_iCTIExportPosition++;
                    ExportCTIAudioCall(cdb, ref CallDetails, ref wcWorkspaceCall);
                }
            }
            else
                ExportCall(callID, ref CallDetails);
        }

        /// <summary>
        /// Exports one audio call linked to a CTI record. Its own details are fetched by its CallID
        /// and merged with the CTI details by CreateCombinedCallDetails, and the file is named
        /// after the audio call.
        /// </summary>
        private void ExportCTIAudioCall(CallDataBuffer callBuffer, ref CCallContainer.sCallDetails[] CTICallDetails, ref ReplayClasses.WorkspaceCall wcWorkspaceCall)
        {
            CCallContainer.sCallDetails[] sCallDetails = GetCallDetails(ref wcWorkspaceCall, callBuffer.CallID);
            if(sCallDetails == null)
                return;

            CCallContainer.sCallDetails[] CombinedCallDetails = CreateCombinedCallDetails(ref sCallDetails, ref CTICallDetails);
            SetupExportFile(callBuffer.CallID, ref CombinedCallDetails);
            ExportCall(ref CombinedCallDetails, callBuffer);
        }

        /// <summary>
        /// Names the file for callID and exports the whole container with no separate audio buffer.
        /// </summary>
        private void ExportCall(uint callID, ref CCallContainer.sCallDetails[] sCallDetails)
        {
            SetupExportFile(callID, ref sCallDetails);
            ExportCall(ref sCallDetails, null);
        }

        /// <summary>
        /// Blocks the worker thread until the container's export finishes, polling once a second
        /// while GetExportStatus is 1. If StartExport returns false it returns at once.
        /// </summary>
        private void ExportCall(ref CCallContainer.sCallDetails[] sCallDetails, CallDataBuffer callBuffer)
        {
            m_ExportingCallContainer.SetHighPrecision(m_bHighPrecision);

            if(m_ExportingCallContainer.StartExport(m_sExportFile, true, true, ref sCallDetails, callBuffer, true))
            {
                do
                {
                    System.Threading.Thread.Sleep(1000);
                }
                while(m_ExportingCallContainer.GetExportStatus() == 1);
            }
        }

        /// <summary>
        /// Copies the CTI details, then sets the start, end and duration from the audio call,
        /// clipped to the CTI call's time window. Example: CTI 10:00:00 to 10:05:00, audio 09:59:50
        /// to 10:02:00.5. The start is clipped to 10:00:00, the span is 120500 ms (or the maximum
        /// call length if that is smaller), and the leftover 500 ms rounds the duration up to
        /// 00:02:01. An audio call already inside the window keeps its own times and duration.
        /// </summary>
        private CCallContainer.sCallDetails[] CreateCombinedCallDetails(ref CCallContainer.sCallDetails[] sAudioCallDetails, ref CCallContainer.sCallDetails[] CTICallDetails)
        {
            CCallContainer.sCallDetails[] CombinedCallDetails = new CCallContainer.sCallDetails[CTICallDetails.Length];
            CTICallDetails.CopyTo(CombinedCallDetails, 0);

            CExtDandT CTIStartDT = new CExtDandT(GetFieldData(DBDefines.DBRECENUM.DBRE_Start_DateTime, CTICallDetails));
            CExtDandT AudioStartDT = new CExtDandT(GetFieldData(DBDefines.DBRECENUM.DBRE_Start_DateTime, sAudioCallDetails));
            CExtDandT CTIEndDT = new CExtDandT(GetFieldData(DBDefines.DBRECENUM.DBRE_End_DateTime, CTICallDetails));
            CExtDandT AudioEndDT = new CExtDandT(GetFieldData(DBDefines.DBRECENUM.DBRE_End_DateTime, sAudioCallDetails));
            string Duration = GetFieldData(DBDefines.DBRECENUM.DBRE_Duration, sAudioCallDetails);

            if(AudioStartDT < CTIStartDT || AudioEndDT > CTIEndDT)
            {
                if(AudioStartDT < CTIStartDT)
                    AudioStartDT = CTIStartDT;
                if(AudioEndDT > CTIEndDT)
                    AudioEndDT = CTIEndDT;

                // The difference of the clipped times is taken as milliseconds and capped at
                // m_uiMaximumCallLength seconds; any part of a second rounds the duration up to
                // the next whole second.
                TimeSpan TS = TimeSpan.FromMilliseconds(Math.Min((AudioEndDT - AudioStartDT), (long)(m_uiMaximumCallLength * 1000)));
                if(TS.Milliseconds > 0)
                    TS = TS.Add(TimeSpan.FromSeconds(1));

                Duration = String.Format("{0:D2}:{1:D2}:{2:D2}", TS.Hours, TS.Minutes, TS.Seconds);
            }

            // Start and end are written back even when unchanged, so the combined record carries
            // the audio call's times.
            SetFieldData(DBDefines.DBRECENUM.DBRE_Start_DateTime, CombinedCallDetails, AudioStartDT.RawExtDAndTString);
            SetFieldData(DBDefines.DBRECENUM.DBRE_End_DateTime, CombinedCallDetails, AudioEndDT.RawExtDAndTString);
            SetFieldData(DBDefines.DBRECENUM.DBRE_Duration, CombinedCallDetails, Duration);

            return CombinedCallDetails;
        }

        /// <summary>
        /// Returns the data of the first field with id iID, or an empty string when there is none.
        /// SetFieldData likewise updates only the first match and ignores a missing field; it edits
        /// the structs through the array index, so the array passed in is changed.
        /// </summary>
        private string GetFieldData(DBDefines.DBRECENUM iID, CCallContainer.sCallDetails[] stCallDetails)
        {
            string result = "";
            for(int i = 0; i < stCallDetails.Length; i++)
            {
                if(stCallDetails[i].iFieldID == (int)iID)
                {
                    result = stCallDetails[i].szFieldData;
                    break;
                }
            }
            return result;
        }

        private void SetFieldData(DBDefines.DBRECENUM iID, CCallContainer.sCallDetails[] stCallDetails, string fieldData)
        {
            for(int i = 0; i < stCallDetails.Length; i++)
            {
                if(stCallDetails[i].iFieldID == (int)iID)
                {
                    stCallDetails[i].szFieldData = fieldData;
                    break;
                }
            }
        }

        /// <summary>
        /// Gets the details for callID from the database request or from the workspace call,
        /// depending on m_iWorkspace. When neither succeeds it logs a failure entry and increments
        /// the error count.
        /// </summary>
        private CCallContainer.sCallDetails[] GetCallDetails(ref ReplayClasses.WorkspaceCall wcWorkspaceCall, uint callID)
        {
            CCallContainer.sCallDetails[] result = null;
            if(m_iWorkspace == 0 && SendGetCallDetailsRequest(ref result, callID, m_iDatabaseID, m_strCurrentAddress) ||
                m_iWorkspace == 1 && wcWorkspaceCall.GetCallDetails(callID.ToString(), ref result))
                    return result;

            WriteOutputLog("Call " + callID.ToString() + " failed to export because call details could not be obtained.");
            m_iExportErrorsOccured++;
            return null;
        }

        /// <summary>
        /// Builds the target path, without extension, in m_sExportFile and starts the progress
        /// timer. The name is the call id, or the call start time when that option is on, then an
        /// optional auto naming suffix, then an index if files already exist. Example: location
        /// C:\Exports, package Pkg, call 1234 and extension naming with field Extension = 201 give
        /// C:\Exports\Pkg\1234_Extension-201, or ...(1) if 1234_Extension-201.wav already exists.
        /// </summary>
        private void SetupExportFile(uint callID, ref CCallContainer.sCallDetails[] sCallDetails)
        {
            // Remote calls are not reported to the home recorder's package as the current call.
            if( m_bExportRemoteCall == false )
                SendCurrentCallExportingRequest(m_iCurrentExportPackageID, callID);

            // The download is over, so the indeterminate display stops before the export timer
            // takes over.
            m_bDownloadCallData = false;
            m_UpdateWindow.Stop();

            // Setup export file details
            m_sExportFile = m_strExportLocation + "\\" + m_strPackageName + "\\";

            if (m_bAutoNameCallStart == true)
            {
                // Takes the first details entry as the call start time.
                CExtDandT dtExt = new CExtDandT( sCallDetails[0].szFieldData );
                String sDateTime;
                if (m_bHighPrecision)
                {
                    // The returned string is not used; only the first character of Hundreths is
                    // appended as a seventh component.
                    dtExt.GetFormattedString(false, m_bHighPrecision);
                    sDateTime = String.Format("{0:####}-{1:##}-{2:##}-{3:##}-{4:##}-{5:##}-{6:#}", dtExt.Year, dtExt.Month, dtExt.Day, dtExt.Hours, dtExt.Minutes, dtExt.Seconds, dtExt.Hundreths.Substring(0, 1));
                }
                else
                    sDateTime = String.Format("{0:####}-{1:##}-{2:##}-{3:##}-{4:##}-{5:##}", dtExt.Year, dtExt.Month, dtExt.Day, dtExt.Hours, dtExt.Minutes, dtExt.Seconds);

                m_sExportFile = m_sExportFile + sDateTime;
            }
            else
            {
                m_sExportFile = m_sExportFile + callID.ToString();
            }

            // Make the script name as user specified
            int iStartIndex = -1;
            // The chosen mode selects which field supplies the suffix; AN_NONE leaves iStartIndex
            // at -1.
            switch (m_iAutoNamingMode)
            {
                case AN_CHANNEL_NAME:
                    iStartIndex = FindField(ref sCallDetails, FIELD_CHANNELNAME);
                    break;
                case AN_EXTENSION:
                    iStartIndex = FindField(ref sCallDetails, FIELD_EXTENSION);
                    break;
                case AN_LOGICAL_CH:
                    iStartIndex = FindField(ref sCallDetails, FIELD_LOGICALCHANNEL);
                    break;
                case AN_NONE:
                default:
                    break;
            }

            // There are three outcomes. A field found with data gives _Name-Data; a field found
            // but empty gives _Name- followed by the not-set text; a missing field with a mode
            // selected gives the no-field text. Names and data pass through ToFileNameComponent,
            // so a value such as 1/2 becomes 1_2.
            if (iStartIndex != -1 && sCallDetails[iStartIndex].szFieldData.Length > 0)
                m_sExportFile = m_sExportFile + "_" + ToFileNameComponent(sCallDetails[iStartIndex].szFieldName) + "-" + ToFileNameComponent(sCallDetails[iStartIndex].szFieldData);
            else if (iStartIndex != -1 && m_iAutoNamingMode != AN_NONE)
                m_sExportFile = m_sExportFile + "_" + ToFileNameComponent(sCallDetails[iStartIndex].szFieldName) + "-" + strings.IDS_NOT_SET;
            else if (m_iAutoNamingMode != AN_NONE)
                m_sExportFile = m_sExportFile + "_" + strings.IDS_NO_AUTONAMING_FIELD;

            // Determine whether script already exists, if so append index value
            bool bAppend = false;
            // Tries the base name, then (1), (2) and so on, until none of the .wav, .txt and
            // .wav.xml files for that name exists.
            int iIndex = 0;
            do
            {
                string sFileNameAppend;
                sFileNameAppend = m_sExportFile;
                if (iIndex > 0)
                    sFileNameAppend = sFileNameAppend + "(" + iIndex.ToString() + ")";

                if(!File.Exists(sFileNameAppend + ".wav") && !File.Exists(sFileNameAppend + ".txt") && !File.Exists(sFileNameAppend + ".wav.xml"))
                    bAppend = true;

                if (bAppend)
                    m_sExportFile = sFileNameAppend;

                iIndex++;
            } while(bAppend == false);
            
            m_CallExTimer.Start();
        }

        /// <summary>
        /// Makes sure the session is on the recorder that owns the call at iIndex. When that
        /// recorder differs from the current one, it logs out, logs in to the remote address from
        /// m_strRemoteDetails (or back to m_strAddress for the home recorder) and sets
        /// m_bExportRemoteCall. It returns false and leaves the session as it is when the recorder
        /// is neither known nor home. Example: home 1, current 1, call on recorder 2 with details:
        /// it logs in to recorder 2's address and sets the remote flag.
        /// </summary>
        private bool SetNextSessionDetails(int iIndex)
        {
            bool bResult = true;
            if(m_iCurrentRecorderID != m_CurrentExportList[iIndex].GetRecorderID())
            {
                int RecorderID = m_CurrentExportList[iIndex].GetRecorderID();

                Dictionary<string, string> strRemoteSession = GetRemoteSessionsDict(RecorderID.ToString());
                if(strRemoteSession != null || RecorderID == m_iRecorderID)
                {
                    // Log in with a new recorder (if required) and then export
                    SendLogoutRequest(m_strCurrentAddress);
                    m_iCurrentRecorderID = RecorderID;
                    m_bExportRemoteCall = !(m_iCurrentRecorderID == m_iRecorderID);

                    // strRemoteSession will be null if the call being downloaded is local
                    m_strCurrentAddress = strRemoteSession != null ? strRemoteSession["Address"] : m_strAddress;

                    SendLoginRequest(m_strCurrentAddress);
                }
                else
                {
                    // Log in with a new recorder failed - skip call
                    bResult = false;
                }
            }
            return bResult;
        }

        /// <summary>
        /// Returns the details stored for the recorder id text, or null when there are none.
        /// </summary>
        private Dictionary<string, string> GetRemoteSessionsDict(string strRecorderID)
        {
            Dictionary<string, string> dDetails = null;

            m_strRemoteDetails.TryGetValue( strRecorderID, out dDetails);
            return dDetails;
        }

        /// <summary>
        /// Returns the index of the first entry with iFieldID, or -1. The break leaves i on the
        /// match, because the ++i of the for loop does not run after a break.
        /// </summary>
        public int FindField(ref CCallContainer.sCallDetails[] stCallDetails, int iFieldID)
        {
            int iLen = stCallDetails.Length;
            int i = -1;
            bool bFound = false;

            // Check for field namw
            for(i = 0; i < iLen && bFound == false; ++i)
            {
                if(stCallDetails[i].iFieldID == iFieldID)
                {
                    bFound = true;
                    break;
                }
            }

            if(bFound == false)
                i = -1;

            return i;
        }
        #endregion

        #region Utility Functions
        /// <summary>
        /// Asks the server for a percentage that adjusts audio duration, and reads a reply of the
        /// right chunk type as a 32-bit integer. Values from -100 to 100 are kept; any other value,
        /// such as 150, is logged and leaves 0. A failed request also leaves 0.
        /// </summary>
        private void GetAudioDurationModifierPercent()
        {
            byte[] pReturn = null;
            uint uiResult = 0;
            m_audioDurationModifierPercent = 0;

            try
            {
                uiResult = m_Communications.Request(out pReturn, m_strAddress, "quantify", "?id=audiodata"
                    + "&action=getaudiodurationmodifier"
                    + "&SessionID=" + m_strSessionID);
            }
            catch(Exception e)
            {
                log.Error("Exception getting audio duration modifier percentage: " + e.Message);
                log.Debug(e.StackTrace.ToString());
            }

            if(m_Communications.IsAuthenticated()
                && pReturn != null && pReturn.Length != 0
                && uiResult == CHUNK_ID_AUDIO_DURATION_MODIFIER_PERCENT )
            {
                //data is int
                int percent = System.BitConverter.ToInt32(pReturn, 0);
                if(System.Math.Abs(percent) <= 100)
                {
                    m_audioDurationModifierPercent = percent;
                }
                else
                {
                    log.ErrorFormat("Ignoring invalid audio duration modifier percentage: {0}%", percent);
                }
            }
        }

        /// <summary>
        /// Asks the server for the folder to use for local files. Local storage is allowed only
        /// when an authenticated reply of the right chunk type holds a non-empty name other than
        /// "notallowed"; the flag starts false, so any failure leaves it off.
        /// </summary>
        private void GetQuantifyDir()
        {
            byte[] pReturn = null;
            uint uiResult = 0;
            m_bIsLocalStorageAllowed = false;
            
            try
            {
                uiResult = m_Communications.Request( out pReturn, m_strAddress, "quantify", "?id=audiodata"
                    + "&action=getquantifydirectory"
                    + "&SessionID=" + m_strSessionID);
            }
            catch(Exception e)
            {
                log.Error("Exception getting Quantify Directory: " + e.Message);
                log.Debug(e.StackTrace.ToString());
            }

            if( m_Communications.IsAuthenticated()
                && pReturn != null && pReturn.Length != 0
                && uiResult == CHUNK_ID_QUANTIFY_DIRECTORY )
            {
                // data is not encrypted directory name
                m_strQuantifyDir = System.Text.Encoding.UTF8.GetString( pReturn );

                if( m_strQuantifyDir != null
                 && m_strQuantifyDir != "notallowed"
                 && m_strQuantifyDir != "" )
                {
                    m_bIsLocalStorageAllowed = true;
                }
            }
        }

        /// <summary>
        /// Rebuilds m_strRemoteDetails from a reply of the form id_address-id_address-...-, where
        /// the final '-' leaves an empty last item that the loop skips. Example: "2_hostA-3_-"
        /// gives recorder 2 with Address hostA and recorder 3 with Address null.
        /// </summary>
        private void GetRecorderDetails()
        {
            byte[] pReturn = null;
            uint uiResult = 0;
            string strData = "";
            m_strRemoteDetails.Clear();

            try
		    {			    
                uiResult = m_Communications.Request(out pReturn, m_strAddress, "quantify", "?id=audiodata"
                    + "&action=getrecorderdetails"
                    + "&SessionID=" + m_strSessionID);
		    }
            catch(Exception e)
            {
                log.Error("Exception getting recorder details: " + e.Message);
                log.Debug(e.StackTrace.ToString());
            }

            if(m_Communications.IsAuthenticated()
             && pReturn != null && pReturn.Length != 0
             && uiResult == CHUNK_ID_GET_RECORDER_DETAILS)
            {
                // data is not encrypted
                strData = System.Text.Encoding.UTF8.GetString(pReturn);

                // Data is in the format "recorderid_address-recorderid_address-..."
                // final character is a '-'
                if(strData != null &&
                    strData != "")
                {
                    String[] recorderStrings = strData.Split('-');
                    if(recorderStrings.Length > 0)
                    {
                        int queryLength = recorderStrings.Length;
                        for(int i = 0; i < queryLength-1; ++i)
                        {
                            String[] idAndAddress = recorderStrings[i].Split('_');
                            if(idAndAddress.Length > 0)
                            {
                                Dictionary<string, string> remoteDetail = new Dictionary<string, string>() { { "Address", idAndAddress[1] == "" ? null : idAndAddress[1] } };
                                m_strRemoteDetails.Add(idAndAddress[0], remoteDetail);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites the file element of the first appender in BulkExport_log4net.config, beside the
        /// executable, so that its value is strLogDirectory\QBEErrors.txt, then saves the file.
        /// Errors, such as a config file that cannot be written, are only logged. With XmlResolver
        /// set to null the document's external resources are not fetched.
        /// </summary>
        public static void SetLoggingDirectory( string strLogDirectory )
        {
            try
            {
                string strConfigFile = Path.GetDirectoryName( System.Windows.Forms.Application.ExecutablePath ) + "\\BulkExport_log4net.config";

                // Load Log4Net config file
		        XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
		        doc.Load(strConfigFile);

                XmlNode dirNode = doc.DocumentElement.SelectSingleNode("/configuration/log4net/appender");
                
                XmlNode nFile = dirNode.SelectSingleNode("file");
                XmlElement newFile = doc.CreateElement("file");
                newFile.SetAttribute("type", "log4net.Util.PatternString");
                newFile.SetAttribute("value", strLogDirectory + "\\QBEErrors.txt");
                dirNode.ReplaceChild(newFile, nFile);

                doc.Save(strConfigFile);
            }
            catch(System.Exception ex)
            {
                log.Error(ex);
            }            
		}
        #endregion

        #region UI Controls
        #region Ticker

        /// <summary>
        /// Runs every 30 seconds after a run ends or when no package was waiting. Without a session
        /// it logs in with the stored password, does nothing if none is saved, and stops polling on
        /// an invalid login or a missing permission. When a package list arrives it recreates the
        /// worker thread, prepares the folder and window, clears the completion flags, starts the
        /// export and shows the progress screen.
        /// </summary>
        private void Ticker_Searching( object sender, EventArgs e )
        {
            bool bResult = false;
            if(m_strSessionID == null)
            {
                string sStoredPassword = (string)GetRegistryValue(m_strAddress, m_strUsername, "Password", "", false);
                if(sStoredPassword != "")
                {
                    m_strPassword = sStoredPassword;
                    int i = SendLoginRequest( m_strAddress );
                    if(i == LS_LOGIN_VALID)
                    {
                        if(SendGetPackageListRequest(m_strUsername, false))
                            bResult = true;
                    }
                    else if(i == LS_INVALID_LOGIN)
                    {
                        ShowSection(pLogin);
                        m_Searching.Stop();
                    }
                    else if(i == LS_NO_EXPORT_PERMISSION)
                    {
                        m_Searching.Stop();
                        lblErrorMessage.Content = strings.IDS_INCORRECT_PERMISSIONS;
                        ShowSection(pError);
                    }
                }
            }
            else if(SendGetPackageListRequest(m_strUsername, false))
                bResult = true;

            if(bResult == true)
            {
                m_tExportingCalls = new Thread(new ThreadStart(ExportingCallsThread));
                m_tExportingCalls.CurrentUICulture = m_CultureInfo;
                SetupExportLocation();
                ResetWindowForNewExport(true);
                m_bIsBulkExportComplete = false;
                m_bExportFailed = false;
                StartExport();
                m_Searching.Stop();
                ShowSection(pBulkExport);
            }
        }

        /// <summary>
        /// While call data downloads, the current call label is shown with an indeterminate bar;
        /// once m_bDownloadCallData is cleared the bar returns to normal.
        /// </summary>
        private void Ticker_UpdateWindow( object sender, EventArgs e )
        {
            if(m_bDownloadCallData)
            {
                lblExportingCall.Content = string.Format(strings.IDS_DOWNLOADING_CALL_DATA, m_iExportPosition);
                pbExportingCall.IsIndeterminate = true;
            }
            else
                pbExportingCall.IsIndeterminate = false;
        }
        /// <summary>
        /// One-shot screen switch that the worker thread starts after a package. A failure shows
        /// the error screen; completion shows the finished screen, with the error log link when any
        /// call failed; otherwise the window is reset for the next package. It stops itself at the
        /// end, so it runs once per start.
        /// </summary>
        private void Ticker_ResetWindow(object sender, EventArgs e)
        {
            if(m_bExportFailed)
            {
                lblErrorMessage.Content = strings.IDS_PERMISSIONS_CHANGED;
                ShowSection(pError);
                ResetWindowForNewExport(false);
                SetTitle(strings.IDS_BULK_EXPORT_FAILED_TITLE);
            }
            else if(m_bIsBulkExportComplete)
            {
                lblFinishedMessage.Text = string.Format(strings.IDS_NO_CALLS_WAITING, m_strAddress, m_strUsername, GetExportLocation());
                ShowSection(pExportComplete);
                ResetWindowForNewExport(false);
                SetTitle(strings.IDS_BULK_EXPORT_FINISHED_TITLE);
                if(m_iExportErrorsOccured != 0)
                {
                    txtOutputLog.Text = m_sExportErrorLog;
                    hlShowErrorLog.Visibility = Visibility.Visible;
                }
            }
            else                
            {
                SetupExportLocation();
                ResetWindowForNewExport(true);
            }

            m_ResetWindow.Stop();
        }

        /// <summary>
        /// Copies the container's progress into the bars, labels and title. The overall percentage
        /// is calls done over total: 3 of 8 gives 37.5, which Math.Round turns into 38. Status 2 or
        /// uint.MaxValue counts as finished: the timer stops and the summary counts the current
        /// call as done. Exceptions, such as the container being null between calls, are logged
        /// rather than stopping the UI.
        /// </summary>
        private void Ticker_CallExportProgress(object sender, EventArgs e)
        {
            bool bStopped = false;
            if (pbExportingCall.IsIndeterminate == true)
                pbExportingCall.IsIndeterminate = false;
            
            try
            {
                // PROGRESSBAR size
                pbExportingCall.Value = m_ExportingCallContainer.GetExportProgress();
                pbCallsExported.Value = m_iExportPosition;

                // TITLE BAR size
                double dPercentageComplete = Math.Round(pbCallsExported.Value / pbCallsExported.Maximum * 100);
                if(m_iCTIExportPosition != 0)
                    lblExportingCall.Content = string.Format(strings.IDS_DOWNLOADING_CTI_CALL_NUMBER, m_iExportPosition, m_iCTIExportPosition, m_ExportingCallContainer.CTIAudioCallsList.Count);
                else
                    lblExportingCall.Content = string.Format(strings.IDS_DOWNLOADING_CALL_DATA, m_iExportPosition);
                // Counts the calls before the current one as exported.
                lblCallsExported.Content = string.Format(strings.IDS_EXPORT_SUMMARY, m_iExportPosition - 1, m_CurrentExportList.Length);                               

                SetTitle(string.Format(strings.IDS_BULK_EXPORT_PROGRESS_PERCENT, dPercentageComplete));
                if(m_ExportingCallContainer.GetExportStatus() == 2)
                {
                    bStopped = true;
                }
                else if(m_ExportingCallContainer.GetExportStatus() == uint.MaxValue)
                {
                    bStopped = true;
                }

                if(bStopped)
                {
                    m_CallExTimer.Stop();
                    lblCallsExported.Content = string.Format(strings.IDS_EXPORT_SUMMARY, m_iExportPosition, m_CurrentExportList.Length);
                    SetTitle(string.Format(strings.IDS_BULK_EXPORT_PROGRESS_PERCENT, dPercentageComplete));

                    // Clears the per-call bar between calls unless the position equals the bar's
                    // maximum.
                    if(m_iExportPosition != pbExportingCall.Maximum)
                    {
                        pbExportingCall.Value = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Ticker_CallExportProgress: Error: " + ex);
            }
        }
        #endregion 

        #region System Menu
        private void mnuMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
        /// <summary>
        /// Closes through TerminateApplication, which ends by shutting the application down.
        /// </summary>
        private void mnuClose_Click(object sender, RoutedEventArgs e)
        {
            TerminateApplication( true );
        }
        #endregion

        #region Export Complete
        /// <summary>
        /// Shows the output log overlay, whose text Ticker_ResetWindow filled.
        /// </summary>
        private void hlShowErrorLog_Click(object sender, RoutedEventArgs e)
        {
            pOutputLog.Visibility = Visibility.Visible;
        }
        #endregion

        #region Mouse Down Events

        /// <summary>
        /// Marks the settings screen as opened from the complete screen, so its OK button returns
        /// there instead of logging in.
        /// </summary>
        private void ChangeExportLocation_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            m_bShownFromComplete = true;
            ShowSection(pLocation);
        }

        /// <summary>
        /// Ends the current session before showing the login screen; because of the flag, Cancel on
        /// that screen then calls TriggerLogin again.
        /// </summary>
        private void ChangeConnectionDetails_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SendLogoutRequest(m_strAddress);
            m_bShownFromComplete = true;
            ShowSection(pLogin);
        }

        private void OKAbout_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            pAbout.Visibility = Visibility.Hidden;
        }

        private void OKOutputLog_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            pOutputLog.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Lets the user pick a folder, starting from the label's current value. The choice is
        /// saved to the registry only when OK is pressed on the settings screen.
        /// </summary>
        private void BrowseExportLocation_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FolderBrowserDialog fbBrowser = new FolderBrowserDialog();
            fbBrowser.RootFolder = Environment.SpecialFolder.Desktop;
            fbBrowser.SelectedPath = lblExportLocation.Content.ToString();
            fbBrowser.Description = "Select your bulk export directory:";

            if (fbBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                m_strExportLocation = fbBrowser.SelectedPath;
                lblExportLocation.Content = fbBrowser.SelectedPath;
                lblBulkExportLocation.Content = GetExportLocation();
            }
        }

        /// <summary>
        /// Takes the typed address and username when the login fields are visible and saves them as
        /// the last used values. It clears m_strPassword so SetPassword encrypts what was typed. A
        /// changed address resets m_bVersionChecked so the new server's version is checked.
        /// </summary>
        private void Login_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Remote address may be changed when connecting to Qmix
            if(txtRecorder.Visibility == Visibility.Visible)
            {
                if(String.IsNullOrEmpty(txtRecorder.Text) || String.IsNullOrEmpty(txtUsername.Text))
                {
                    System.Windows.MessageBox.Show(string.Format("Your login has failed.  Please check your {0} and try again.", String.IsNullOrEmpty(txtRecorder.Text) ? "recorder address" : "username"),
                        "Login Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if(m_strAddress != txtRecorder.Text.ToString())
                    m_bVersionChecked = false;

                m_strAddress = txtRecorder.Text.ToString();
                m_strUsername = txtUsername.Text.ToString();
                SetRegistryValue("", "", "LastUsername", m_strUsername, true);
                SetRegistryValue("", "", "LastAddress", m_strAddress, true);
            }

            m_strPassword = "";
            Login();
        }

        /// <summary>
        /// Encrypts the password box only when no password is held, so an already encrypted stored
        /// value is not encrypted a second time.
        /// </summary>
        private void SetPassword()
        {
            if (String.IsNullOrEmpty(m_strPassword))
            {
                m_strPassword = Encrypt(txtPassword.Password.ToString());
            }
        }

        /// <summary>
        /// Cancel closes the application on first use; after the user changed connection details it
        /// falls back to the saved login.
        /// </summary>
        private void CancelLogin_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Exit program using button click on login
            if (m_bShownFromComplete == false)
            {
                TerminateApplication( true );
            }
            else
            {
                m_bShownFromComplete = false;
                TriggerLogin();
            }
        }

        /// <summary>
        /// Saves the export location, the auto naming mode and start-time naming to the base
        /// registry key and creates the folder. It then returns to the complete screen or starts a
        /// login, depending on where the screen was opened from. With none of the three naming
        /// buttons checked the mode is AN_NONE.
        /// </summary>
        private void OKExportLocation_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Save auto naming settings
            SetRegistryValue("", "", "ExportLocation", lblExportLocation.Content.ToString(), true);
            int iAN = AN_NONE;
            if (AN_ChannelNameBtn.IsChecked.Value)
                iAN = AN_CHANNEL_NAME;
            else if (AN_ExtnBtn.IsChecked.Value)
                iAN = AN_EXTENSION;
            else if (AN_LogicalChBtn.IsChecked.Value)
                iAN = AN_LOGICAL_CH;
            SetRegistryValue("", "", "AutoNamingMode", iAN, true);

            bool bUseCallStart = AN_StartTimeSet.IsChecked.Value;
            SetRegistryValue("", "", "AutoNamingStartTime", bUseCallStart, true);

            // Make sure that the export location exists, if it doesn't, create it
            if(!Directory.Exists(lblExportLocation.Content.ToString()))
                Directory.CreateDirectory(lblExportLocation.Content.ToString());

            m_strExportLocation = lblExportLocation.Content.ToString();
            if (m_bShownFromComplete == true)
            {
                lblFinishedMessage.Text = string.Format( strings.IDS_NO_CALLS_WAITING, m_strAddress, m_strUsername, GetExportLocation() );
                lblBulkExportLocation.Content = GetExportLocation();
                ShowSection(pExportComplete);
            }
            else
                TriggerLogin();
        }

        /// <summary>
        /// Shows the choice between deleting, keeping and continuing.
        /// </summary>
        private void TerminateExport_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowSection(pTerminateOptions);
        }

        /// <summary>
        /// Marks the package complete on the server and locally before TerminateApplication, so
        /// that method does not report it paused. It then removes the package folder, only if that
        /// folder lies inside the export location, and deletes the package's saved registry state
        /// before exiting.
        /// </summary>
        private void TerminateAndDelete_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SendPackageStatusRequest(m_iCurrentExportPackageID, PACKAGE_COMPLETE);
            RemovePackageFromQueue(m_strAddress, m_strUsername, m_iCurrentExportPackageID);
            m_bIsBulkExportComplete = true;
            TerminateApplication( false );
            DeleteCalls();
            RemoveLastPackageUsed();
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Same as TerminateAndDelete, except that the files already exported are kept.
        /// </summary>
        private void KeepCallsExportedSoFar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SendPackageStatusRequest(m_iCurrentExportPackageID, PACKAGE_COMPLETE);
            RemovePackageFromQueue(m_strAddress, m_strUsername, m_iCurrentExportPackageID);
            m_bIsBulkExportComplete = true;
            TerminateApplication( false );
            RemoveLastPackageUsed();
            System.Windows.Application.Current.Shutdown();
        }

        private void ContinueWithExport_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowSection(pBulkExport);
        }

        private void imgMinimize_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void imgAbout_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            pAbout.Visibility = Visibility.Visible;
        }
        private void imgClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TerminateApplication( true );
        }
        
        /// <summary>
        /// DragMove returns once the mouse button is released; Left and Top are then shifted by the
        /// mouse position within the window.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            m_bIsMoving = true;
            DragMove();
            Left = Left + e.GetPosition(this).X;
            Top = Top + e.GetPosition(this).Y;
        }

        /// <summary>
        /// Opens the custom system menu over the window.
        /// </summary>
        private void imgSystemMenuIcon_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            mnuSystemMenu.PlacementTarget = this;
            mnuSystemMenu.IsOpen = true;
        }
        #endregion

        #region Navigation Bar

        /// <summary>
        /// Hover handlers swap each button image to its hover version; the MouseLeave handlers
        /// further down restore the normal image.
        /// </summary>
        private void CloseBulkExport_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgCloseBulkExport.Source = new BitmapImage(new Uri(@"/Images/buttons/hover/terminate.png", UriKind.Relative));
        }

        private void ChangeExportLocation_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgChangeExportLocation.Source = new BitmapImage(new Uri(@"/Images/buttons/hover/normal.png", UriKind.Relative));
        }

        private void ChangeConnectionDetails_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgChangeConnectionDetails.Source = new BitmapImage(new Uri(@"/Images/buttons/hover/normal.png", UriKind.Relative));
        }

        private void OKAbout_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgOKAbout.Source = new BitmapImage(new Uri(@"/Images/buttons/hover/normal.png", UriKind.Relative));
        }

        private void OKOutputLog_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgOKOutputLog.Source = new BitmapImage(new Uri(@"/Images/buttons/hover/normal.png", UriKind.Relative));
        }

        private void BrowseExportLocation_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgBrowseExportLocation.Source = new BitmapImage(new Uri(@"/Images/buttons/hover/browse.png", UriKind.Relative));
        }
        
        private void Login_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgLogin.Source = new BitmapImage(new Uri(@"/Images/buttons/hover/normal.png", UriKind.Relative));
        }

        private void CancelLogin_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgCancelLogin.Source = new BitmapImage(new Uri(@"/Images/buttons/hover/normal.png", UriKind.Relative));
        }

        private void OKExportLocation_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgOKLocation.Source = new BitmapImage(new Uri(@"/Images/buttons/hover/normal.png", UriKind.Relative));
        }

        private void TerminateExport_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgTerminateExport.Source = new BitmapImage(new Uri(@"/Images/buttons/hover/terminate.png", UriKind.Relative));
        }

        private void TerminateAndDelete_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgTerminateAndDelete.Source = new BitmapImage(new Uri(@"/Images/buttons/hover/terminate.png", UriKind.Relative));
        }

        private void KeepCallsExportedSoFar_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgKeepsCalls.Source = new BitmapImage(new Uri(@"/Images/buttons/hover/terminate.png", UriKind.Relative));
        }

        private void ContinueWithExport_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgContinueWithExport.Source = new BitmapImage(new Uri(@"/Images/buttons/hover/normal.png", UriKind.Relative));
        }

        private void imgClose_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgClose.Source = new BitmapImage(new Uri(@"/Images/nav_buttons/hover/close.png", UriKind.Relative));
        }

        private void imgMinimize_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgMinimize.Source = new BitmapImage(new Uri(@"/Images/nav_buttons/hover/minimize.png", UriKind.Relative));
        }

        private void imgAbout_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgAbout.Source = new BitmapImage(new Uri(@"/Images/nav_buttons/hover/about.png", UriKind.Relative));
        }

        private void CloseBulkExport_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgCloseBulkExport.Source = new BitmapImage(new Uri(@"/Images/buttons/normal/terminate.png", UriKind.Relative));
        }

        private void ChangeExportLocation_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgChangeExportLocation.Source = new BitmapImage(new Uri(@"/Images/buttons/normal/normal.png", UriKind.Relative));
        }

        private void ChangeConnectionDetails_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgChangeConnectionDetails.Source = new BitmapImage(new Uri(@"/Images/buttons/normal/normal.png", UriKind.Relative));
        }
        
        private void OKAbout_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgOKAbout.Source = new BitmapImage(new Uri(@"/Images/buttons/normal/normal.png", UriKind.Relative));
        }

        private void OKOutputLog_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgOKOutputLog.Source = new BitmapImage(new Uri(@"/Images/buttons/normal/normal.png", UriKind.Relative));
        }

        private void BrowseExportLocation_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgBrowseExportLocation.Source = new BitmapImage(new Uri(@"/Images/buttons/normal/browse.png", UriKind.Relative));
        }
        
        private void Login_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgLogin.Source = new BitmapImage(new Uri(@"/Images/buttons/normal/normal.png", UriKind.Relative));
        }

        private void CancelLogin_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgCancelLogin.Source = new BitmapImage(new Uri(@"/Images/buttons/normal/normal.png", UriKind.Relative));
        }

        private void OKExportLocation_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgOKLocation.Source = new BitmapImage(new Uri(@"/Images/buttons/normal/normal.png", UriKind.Relative));
        }

        private void TerminateExport_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgTerminateExport.Source = new BitmapImage(new Uri(@"/Images/buttons/normal/terminate.png", UriKind.Relative));
        }

        private void TerminateAndDelete_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgTerminateAndDelete.Source = new BitmapImage(new Uri(@"/Images/buttons/normal/terminate.png", UriKind.Relative));
        }

        private void KeepCallsExportedSoFar_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgKeepsCalls.Source = new BitmapImage(new Uri(@"/Images/buttons/normal/terminate.png", UriKind.Relative));
        }

        private void ContinueWithExport_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            imgContinueWithExport.Source = new BitmapImage(new Uri(@"/Images/buttons/normal/normal.png", UriKind.Relative));
        }

        /// <summary>
        /// The navigation buttons return to the focused or unfocused image, depending on whether
        /// the window is active.
        /// </summary>
        private void imgClose_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if(m_bWindowFocused)
                imgClose.Source = new BitmapImage(new Uri(@"/Images/nav_buttons/normal/close.png", UriKind.Relative));
            else
                imgClose.Source = new BitmapImage(new Uri(@"/Images/nav_buttons/unfocused/close.png", UriKind.Relative));
        }

        private void imgMinimize_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if(m_bWindowFocused)
                imgMinimize.Source = new BitmapImage(new Uri(@"/Images/nav_buttons/normal/minimize.png", UriKind.Relative));
            else
                imgMinimize.Source = new BitmapImage(new Uri(@"/Images/nav_buttons/unfocused/minimize.png", UriKind.Relative));
        }

        private void imgAbout_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if(m_bWindowFocused)
                imgAbout.Source = new BitmapImage(new Uri(@"/Images/nav_buttons/normal/about.png", UriKind.Relative));
            else
                imgAbout.Source = new BitmapImage(new Uri(@"/Images/nav_buttons/unfocused/about.png", UriKind.Relative));
        }
        #endregion
        
        #region Title Movement

        /// <summary>
        /// Records the pointer only while the drag flag is set; TitleBar_MouseLeftButtonUp clears
        /// that flag.
        /// </summary>
        private void TitleBar_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if(m_bIsMoving)
            {
                m_iPreviousXPosition = (int)e.GetPosition(this).X;
                m_iPreviousYPosition = (int)e.GetPosition(this).Y;
            }
        }

        private void TitleBar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            m_bIsMoving = false;
        }
        #endregion

        #region Login Field Processing
        /// <summary>
        /// Enter moves focus from the address to the username to the password, and Enter in the
        /// password box logs in. The login handler does not read the null event argument.
        /// </summary>
        private void LoginField_KeyDown( object sender, System.Windows.Input.KeyEventArgs e )
        {
            // Login if we hit the enter button in one of the login fields and we're focussed
            // on one of those fields.
            if( e.Key == Key.Return )
            {
                if( sender == txtRecorder )
                    txtUsername.Focus();
                else if( sender == txtUsername )
                {
                    txtPassword.Focus();
                }
                else if( sender == txtPassword )
                {
                    Login_MouseLeftButtonDown( sender, null );
                }
            }
        }
        #endregion

        #region SSL Setting

        /// <summary>
        /// Saves the SSL choice under the base key and switches the shared connection to the SSL
        /// port; the Unchecked handler switches back to the default port.
        /// </summary>
        private void chkUseSecureConnection_Checked( object sender, RoutedEventArgs e )
        {
            SetRegistryValue( "", "", "UseSecureConnection", true, true );
            m_bUsingSSLConnection = true;

            m_Communications.SetPort( m_Communications.SSLPort );
            m_Communications.UsingSSL = true;
        }

        /// <summary>
        /// Stores the CTI-only choice per recorder and user under the key name that SetupWindow
        /// reads back, so both places must spell it the same way. It takes effect for the next
        /// container created in SendGetCallDataRequest.
        /// </summary>
        private void CTI_Audio_Only_Checked( object sender, RoutedEventArgs e )
        {
            m_bExportCTIAudioCallsOnly = true;
            SetRegistryValue(m_strAddress, m_strUsername, "ExportCTIAudiioCallsOnly", true, false);
        }

        private void chkUseSecureConnection_Unchecked( object sender, RoutedEventArgs e )
        {
            SetRegistryValue( "", "", "UseSecureConnection", false, true );
            m_bUsingSSLConnection = false;

            m_Communications.SetPort( m_Communications.DefaultPort );
            m_Communications.UsingSSL = false;
        }

        private void CTI_Audio_Only_Unchecked( object sender, RoutedEventArgs e )
        {
            m_bExportCTIAudioCallsOnly = false;
            SetRegistryValue(m_strAddress, m_strUsername, "ExportCTIAudiioCallsOnly", false, false);
        }
        #endregion

        #region Window Focussed + Unfocused Colours
        /// <summary>
        /// Closing the window goes through the same shutdown path as the close buttons; the guard
        /// in TerminateApplication stops a second run if closing is raised again.
        /// </summary>
        private void ApplicationClosing( object sender, EventArgs e )
        {
            TerminateApplication( true );
        }

        /// <summary>
        /// Switches the title bar and navigation buttons to the focused images once per activation;
        /// m_bWindowFocused also steers the MouseLeave handlers.
        /// </summary>
        private void ApplicationActivated( object sender, EventArgs e )
        {
            if( m_bWindowFocused == false )
            {
                imgTitleLeft.Source = new BitmapImage( new Uri( @"/Images/title/left_corner.png", UriKind.Relative ) );
                imgTitleCenter.Source = new BitmapImage( new Uri( @"/Images/title/title_bg.png", UriKind.Relative ) );
                imgTitleRight.Source = new BitmapImage( new Uri( @"/Images/title/right_corner.png", UriKind.Relative ) );

                imgClose.Source = new BitmapImage( new Uri( @"/Images/nav_buttons/normal/close.png", UriKind.Relative ) );
                imgMinimize.Source = new BitmapImage( new Uri( @"/Images/nav_buttons/normal/minimize.png", UriKind.Relative ) );
                imgAbout.Source = new BitmapImage( new Uri( @"/Images/nav_buttons/normal/about.png", UriKind.Relative ) );

                m_bWindowFocused = true;
            }
        }

        private void ApplicationDeactivated( object sender, EventArgs e )
        {
            if( m_bWindowFocused == true )
            {
                imgTitleLeft.Source = new BitmapImage( new Uri( @"/Images/title/unfocused/left_corner.png", UriKind.Relative ) );
                imgTitleCenter.Source = new BitmapImage( new Uri( @"/Images/title/unfocused/title_bg.png", UriKind.Relative ) );
                imgTitleRight.Source = new BitmapImage( new Uri( @"/Images/title/unfocused/right_corner.png", UriKind.Relative ) );

                imgClose.Source = new BitmapImage( new Uri( @"/Images/nav_buttons/unfocused/close.png", UriKind.Relative ) );
                imgMinimize.Source = new BitmapImage( new Uri( @"/Images/nav_buttons/unfocused/minimize.png", UriKind.Relative ) );
                imgAbout.Source = new BitmapImage( new Uri( @"/Images/nav_buttons/unfocused/about.png", UriKind.Relative ) );

                m_bWindowFocused = false;
            }
        }
        #endregion
        #endregion

        #region Server Communication

        /// <summary>
        /// Version of the resource assembly as text, compared with the server's version at login.
        /// </summary>
        public string AssemblyVersion()
        {
            Version asmVersion = System.Windows.Application.ResourceAssembly.GetName().Version;
            return asmVersion.ToString();
        }

        /// <summary>
        /// Asks for the next package and parses a CHUNK_ID_AVAILABLE_LIST reply into the shared
        /// package fields. Each value is also saved under the recorder and user key so
        /// GetLastUsedList can resume the package. Layout: workspace flag at 0, database id at 4,
        /// package id at 8, call count at 12, then for each call a length-prefixed
        /// "callid_recorderid" string, then length-prefixed package name, type and workspace name,
        /// the recorder id, the user id and an optional high precision flag.
        /// </summary>
        private bool SendGetPackageListRequest(string sUsername, bool bUpdateWindow)
        {
            // Returns false during shutdown so no new package is started.
            if(m_bIsApplicationClosing == true)
                return false;
                        
            int i = 0;
            uint uiCmdType = 0;
            bool bResult = false;
            byte[] pReturn = null;
            bool bReading = true;

            // Special case to get all of the ids...
            uiCmdType = m_Communications.Request(out pReturn, m_strAddress, "quantify", "?id=bulkexport"
                + "&action=getsessionlistavailable"
                + "&SessionID=" + m_strSessionID);

            while(bReading)
            {
                if(uiCmdType == CHUNK_ID_AVAILABLE_LIST)
                {
                    m_iWorkspace = System.BitConverter.ToInt32(pReturn, 0);
                    m_iDatabaseID = System.BitConverter.ToInt32(pReturn, 4);
                    m_iMediaID = System.BitConverter.ToInt32(pReturn, 4);
                    m_iCurrentExportPackageID = System.BitConverter.ToInt32(pReturn, 8);
                    int iCallCount = System.BitConverter.ToInt32(pReturn, 12);

                    SetRegistryValue(m_strAddress, sUsername, "ExportPackageIDNumber", m_iCurrentExportPackageID, false);
                    SetRegistryValue(m_strAddress, sUsername, "DatabaseID", m_iDatabaseID, false);
                    SetRegistryValue(m_strAddress, sUsername, "MediaID", m_iMediaID, false);
                    SetRegistryValue(m_strAddress, sUsername, "Workspace", m_iWorkspace, false);
                    SetRegistryValue(m_strAddress, sUsername, "NumberOfCalls", iCallCount, false);

                    m_CurrentExportList = new CExportItem[iCallCount];

                    int iIndex = 16;
                    int iStrLength = 0;
                    // Each call entry is a 4-byte length followed by ASCII text; for example
                    // "1234_2" gives call 1234 on recorder 2. The saved keys are numbered from 1:
                    // Call1, Recorder1 and so on.
                    for(int x = 0; x < iCallCount; ++x)
                    {
                        iStrLength = System.BitConverter.ToInt32(pReturn, iIndex);
                        string[] tempElements = System.Text.Encoding.ASCII.GetString(pReturn, iIndex + 4, iStrLength).Replace("\0", "").Split('_');

                        m_CurrentExportList[x] = new CExportItem();
                        m_CurrentExportList[x].SetCallID(System.Convert.ToUInt32(tempElements[0]));
                        m_CurrentExportList[x].SetRecorderID(System.Convert.ToInt32(tempElements[1]));

                        SetRegistryValue(m_strAddress, sUsername, "Call" + (x + 1).ToString(), m_CurrentExportList[x].GetCallID().ToString(), false);
                        SetRegistryValue(m_strAddress, sUsername, "Recorder" + (x + 1).ToString(), m_CurrentExportList[x].GetRecorderID(), false);

                        iIndex += iStrLength + 4;
                    }

                    // Work out which package we are going to export
                    int iPackageSize = System.BitConverter.ToInt32(pReturn, iIndex);
                    m_strPackageName = System.Text.Encoding.ASCII.GetString(pReturn, iIndex + 4, iPackageSize).Replace("\0", "");
                    iIndex = iIndex + iPackageSize + 4;
                    // A name that would resolve outside the export location, such as one
                    // containing ..\, is cleared, which makes the package count as unusable below.
                    if(!IsPathInsideFolder(m_strExportLocation, m_strExportLocation + "\\" + m_strPackageName))
                    {
                        log.ErrorFormat("Ignoring package with invalid name: {0}", m_strPackageName);
                        m_strPackageName = "";
                    }

                    int iTypeSize = System.BitConverter.ToInt32(pReturn, iIndex);
                    m_strPackageType = System.Text.Encoding.ASCII.GetString(pReturn, iIndex + 4, iTypeSize).Replace("\0", "");
                    iIndex = iIndex + iTypeSize + 4;

                    int iWsNameSize = System.BitConverter.ToInt32(pReturn, iIndex);
                    m_sWorkspaceName = System.Text.Encoding.ASCII.GetString(pReturn, iIndex + 4, iWsNameSize).Replace("\0", "");
                    iIndex = iIndex + iWsNameSize + 4;

                    m_iRecorderID = System.BitConverter.ToInt32(pReturn, iIndex);
                    iIndex += 4;

                    m_iUserID = System.BitConverter.ToInt32(pReturn, iIndex);
                    iIndex += 4;

                    // The high precision flag is read only when at least 4 bytes remain, so a
                    // reply without it keeps the previous value.
                    if(pReturn.Length - iIndex >= 4)
                        m_bHighPrecision = (System.BitConverter.ToInt32(pReturn, iIndex) == 1);

                    for(int x = 0; x < iCallCount; ++x)
                        m_CurrentExportList[x].SetPackageType(m_strPackageType);

                    // A package counts only if it has a name, a type and at least one call; only
                    // then are the remaining values saved and the package queued. Otherwise
                    // bResult stays false, even though the list fields have already been replaced.
                    if(m_strPackageName != "" && m_strPackageType != "" && m_CurrentExportList.Length > 0)
                    {
                        bResult = true;
                        SetRegistryValue(m_strAddress, sUsername, "Name", m_strPackageName, false);
                        SetRegistryValue(m_strAddress, sUsername, "Type", m_strPackageType, false);
                        SetRegistryValue(m_strAddress, sUsername, "WorkspaceName", m_sWorkspaceName, false);
                        SetRegistryValue(m_strAddress, sUsername, "RecorderID", m_iRecorderID, false);
                        SetRegistryValue(m_strAddress, sUsername, "UserID", m_iUserID, false);
                        if(bUpdateWindow)
                            ResetWindowForNewExport(true);
                        AddPackageToQueue(m_strAddress, sUsername, m_iCurrentExportPackageID);
                    }

                    bReading = false;
                }
                else if(uiCmdType == CHUNK_ID_NO_LISTS_AVAILABLE)
                {
                    bReading = false;
                }
                else
                {
                    i++;
                    // Gives up after five chunks of other types.
                    if(i == 5)
                    {
                        bReading = false;
                    }
                }

                if(bReading == true)
                    uiCmdType = m_Communications.ReadChunk( out pReturn );
            }

            m_Communications.TidySocket();

            return bResult;
        }

        /// <summary>
        /// Percent-encodes four characters for use in a query string; for example a&amp;b becomes
        /// a%26b.
        /// </summary>
        private string EncodeString(string strStringToEncode)
        {
		    return strStringToEncode.Replace( "£", "%a3" ).Replace( "#", "%23" ).Replace( "&", "%26" ).Replace( ";", "%3B" );
        }

        /// <summary>
        /// Logs in to sAddress, or to m_strAddress when sAddress is empty, with the username and
        /// the encrypted password, and reads chunks until a session id, an error or an invalid
        /// login arrives. Along the way it checks export permission, offers an update when versions
        /// differ, sets the language and applies partial branding. A thrown request error gives
        /// LS_SERVER_UNAVAILABLE, but an unauthenticated connection then turns it into
        /// LS_CANNOT_AUTHENTICATE. During shutdown it sends nothing and returns LS_LOGIN_VALID.
        /// </summary>
        private int SendLoginRequest(string sAddress)
        {
            if(m_bIsApplicationClosing == true)
                return LS_LOGIN_VALID;

		    int i = 0;
		    uint uiCmdType = 0;
		    int iReturnValue = LS_LOGIN_VALID;
		    byte[] pReturn = null;
		    bool bReading = true;

            // The culture is set up before the request only when not yet logged in and not
            // switching to a remote recorder; remote logins keep the current language.
            if(!m_bExportRemoteCall && !m_bLoggedIn)
                SetupLanguageCultureInfo();

            // Default to local address in case sAddress is empty
            string sLocalOrDifferentAddress = (sAddress != "" ? sAddress : m_strAddress);

            SetPassword();
		    try
		    {			    
			    uiCmdType = m_Communications.Request( out pReturn, sLocalOrDifferentAddress, "quantify", "?id=bulkexport"
                    + "&action=login"
                    + "&username=" + System.Web.HttpUtility.UrlEncode(m_strUsername)
                    + "&password=" + System.Web.HttpUtility.UrlEncode(m_strPassword));
		    }
            catch(Exception e)
            {
                log.ErrorFormat("Failed to send login request: {0}", e);
                iReturnValue = LS_SERVER_UNAVAILABLE;
                bReading = false;
            }

		    if(!m_Communications.IsAuthenticated())
            {
                iReturnValue = LS_CANNOT_AUTHENTICATE;
            }
		    else
            {
			    while( bReading )
			    {
				    switch( uiCmdType )
				    {
					    // Server is not available for processing we should get this
                        // if we try to log in in QMix.
					    case CHUNK_ID_ERROR:
						    iReturnValue = LS_SERVER_UNAVAILABLE; 
						    bReading = false;
						    break;
					    // Get the deatils for the request		
					    case CHUNK_ID_LOGIN_SESSION_ID:						    
						    // The session id is read from the first SIZE_SESSION_ID - 1 = 22 bytes
						    // with the null padding removed; this chunk ends the exchange.
						    m_strSessionID = System.Text.Encoding.ASCII.GetString( pReturn, 0, SIZE_SESSION_ID - 1 ).Replace("\0", "");
						    bReading = false;

						    break;
					    // Login Invalid - Notify user.	
					    case CHUNK_ID_LOGIN_INVALID:
						    iReturnValue = LS_INVALID_LOGIN;
						    bReading = false;

                            break;

                        // A zero export permission value ends the login as
                        // LS_NO_EXPORT_PERMISSION; a non-zero value keeps reading.
                        case CHUNK_ID_CALLEXPORT:
                            if(System.BitConverter.ToUInt32(pReturn, 0) <= 0)
                            {
                                iReturnValue = LS_NO_EXPORT_PERMISSION;
                                bReading = false;
                            }
                            break;

					    case CHUNK_ID_BULKEXPORT_VERSION:
						    {
                                string strBEVersion = System.Text.Encoding.ASCII.GetString( pReturn, 0, pReturn.Length ).Replace("\0", "");
                                string strApplicationVersion = AssemblyVersion();
                                string strInstallerLocation = (m_bUsingSSLConnection ? @"https://" : @"http://") + m_strAddress + "/static/installers/bulkexport.msi";

                                // The comparison runs once per address and is skipped when the
                                // server version equals the one the user already declined. Both
                                // versions are parsed as System.Version when possible and compared
                                // as strings otherwise. When the application is older it only
                                // prompts; when it is newer, a No answer records the server
                                // version. Yes opens the installer link on the server and exits.
                                if(!m_bVersionChecked &&
                                    !m_strVersionChecked.Equals(strBEVersion, StringComparison.Ordinal))
                                {
                                    Version applicationVersion, beVersion;
                                    int iCompare = Version.TryParse(strApplicationVersion, out applicationVersion) && Version.TryParse(strBEVersion, out beVersion)
                                        ? applicationVersion.CompareTo(beVersion) : String.Compare(strApplicationVersion, strBEVersion);

                                    if(iCompare < 0)
                                    {
                                        // strApplicationVersion is older than the recorder version
                                        if(System.Windows.MessageBox.Show(string.Format(strings.IDS_LATER_VERSION_UPDATE, strBEVersion, strBEVersion), strings.IDS_BULK_EXPORT_TITLE, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                        {
                                            Process.Start(strInstallerLocation);
                                            System.Windows.Application.Current.Shutdown();
                                        }
                                    }
                                    else if(iCompare > 0)
                                    {
                                        if(System.Windows.MessageBox.Show(string.Format(strings.IDS_NEWER_VERSION_UPDATE, strBEVersion, strBEVersion), strings.IDS_BULK_EXPORT_TITLE, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                        {
                                            Process.Start(strInstallerLocation);
                                            System.Windows.Application.Current.Shutdown();
                                        }
                                        else
                                            SetRegistryValue("", "", "VersionChecked", strBEVersion, true);
                                    }
                                    m_bVersionChecked = true;
                                }
                            }
                            break;

                        // The language code drives SetupLanguageCultureInfo, again only for the
                        // first local login.
                        case CHUNK_ID_LANGUAGE_ID:
                            m_strLangID = System.Text.Encoding.ASCII.GetString( pReturn, 0, pReturn.Length ).Replace("\0", "");

                            // The App may not be logged in if we requested to export a remote call.
                            if(!m_bExportRemoteCall && !m_bLoggedIn)
                                SetupLanguageCultureInfo();
                            break;
                        // A non-zero value switches to the partial branding logo and about text.
                        // The UI changes go through Dispatcher.Invoke because this method also
                        // runs on the export thread when recorders are switched.
                        case CHUNK_ID_PARTIAL_BRANDED_SYSTEM:
                            if(System.BitConverter.ToUInt32(pReturn, 0) > 0)
                            {
                                m_bIsPartialBrandedSystem = true;
                                Dispatcher.Invoke(new Action(() =>
                                {
                                    imgLogo.Source = new BitmapImage(new Uri(@"/Images/bulk_export.png", UriKind.Relative));
                                    this.imgLogo.Width = 96;
                                    this.imgLogo.Height = 97;
                                    Canvas.SetLeft(imgLogo, pAbout.Width / 2 - imgLogo.Width / 2);
                                    imgQuantify.Visibility = Visibility.Hidden;
                                    imgQuantify2.Visibility = Visibility.Hidden;
                                    SetupAboutInfo();
                                }));
                            }
                            break;
					    // Unknown chunks are counted, and the login gives up after five.
					    default:
						    i++;
						    if( i == 5 )
						    {
							    bReading = false;
						    }
						    break;
				    }

				    if( bReading == true )
					    uiCmdType = m_Communications.ReadChunk( out pReturn );
			    }
            }

            m_Communications.TidySocket();

            return iReturnValue;
        }

		/// <summary>
		/// Logs out only when a session is held, then clears the session id; the reply is not
		/// checked.
		/// </summary>
		private void SendLogoutRequest( string sAddress )
		{
			byte[] pReturn = null;
            if (m_strSessionID != null)
            {
                // Default to local address in case sAddress is empty
                string sLocalOrDifferentAddress = (sAddress != "" ? sAddress : m_strAddress);

                m_Communications.Request(out pReturn, sLocalOrDifferentAddress, "quantify", "?id=bulkexport"
                        + "&action=logout"
                        + "&SessionID=" + m_strSessionID);
                m_Communications.TidySocket();

                m_strSessionID = null;
            }
		}

        /// <summary>
        /// Sends a package status, skipped for package id 0, the value held before any package is
        /// loaded.
        /// </summary>
        private void SendPackageStatusRequest(int iExportPackageID, int iExportStatus)
        {
            byte[] pReturn = null;
            if(iExportPackageID > 0)
            {
                m_Communications.Request(out pReturn, m_strAddress, "quantify", "?id=bulkexport"
                    + "&action=sessionstatus"
                    + "&SessionID=" + m_strSessionID + "&"
                    + "exportsessionid=" + iExportPackageID.ToString() + "&"
                    + "status=" + iExportStatus.ToString());
                m_Communications.TidySocket();
            }
        }

        /// <summary>
        /// Tells the server which call of the package is being exported; skipped for package id 0.
        /// </summary>
        private void SendCurrentCallExportingRequest(int iExportPackageID, uint currentCallID)
        {
            byte[] pReturn = null;
            if(iExportPackageID > 0)
            {
                m_Communications.Request(out pReturn, m_strAddress, "quantify", "?id=bulkexport"
                    + "&action=currentexportcall"
                    + "&SessionID=" + m_strSessionID + "&"
                    + "exportsessionid=" + iExportPackageID.ToString() + "&"
                    + "currentcallid=" + currentCallID.ToString());
                m_Communications.TidySocket();
            }
        }

        /// <summary>
        /// Downloads one call into a new m_ExportingCallContainer, reading chunks until a final
        /// status, an error or shutdown. The maximum call length and the call authentication flag
        /// are stored as they arrive, so they apply only if they come before the in-progress status
        /// that creates the container. Call data chunks are appended under m_Locker, and a decode
        /// failure returns CD_INVALID_STREAM. When no final status was seen, including after error
        /// chunks, the starting value RS_REPLAY_QUEUED is returned.
        /// </summary>
        private int SendGetCallDataRequest(uint callID, int iDatabaseID, string sAddress)
        {
            if(m_bIsApplicationClosing == true)
                return RS_REPLAY_QUEUED;

            uint uiCmdType = 0;
            byte[] pReturn = null;
            bool bReading = true;
            int iReturnValue = RS_REPLAY_QUEUED;
            bool bDoCallAuthentication = false;

            string sLocalOrDifferentAddress = (sAddress != "" && sAddress != null ? sAddress : m_strAddress);

            uiCmdType = m_Communications.Request(out pReturn, sLocalOrDifferentAddress, "quantify", "?id=audiodata"
                + "&action=getcalldataexport"
                + "&SessionID=" + m_strSessionID
                + "&itemid=" + callID.ToString()
                + "&databaseid=" + iDatabaseID.ToString());

            while(bReading && m_bIsApplicationClosing == false)
            {
                switch(uiCmdType)
                {
                    case CHUNK_ID_LOGINEXPIRED:
                        iReturnValue = RS_LOGIN_EXPIRED;
                        bReading = false;
                        break;
                    case CHUNK_ID_ERROR:
                        bReading = false;
                        break;
                    case CHUNK_ID_ARCHIVE_MEDIA_ERROR:
                        bReading = false;
                        break;
                    case CHUNK_ID_MAXCALLLENGTH:
                        m_uiMaximumCallLength = System.BitConverter.ToUInt32(pReturn, 0);
                        break;

                    case CHUNK_ID_CALLSTATUS:
                        {
                            // The payload holds two 16-bit values: the replay status, then a
                            // version that is passed to the container.
                            uint uiStatus = System.BitConverter.ToUInt16(pReturn, 0);
                            uint uiVersion = System.BitConverter.ToUInt16(pReturn, 2);

                            switch(uiStatus)
                            {
                                case RS_IN_PROGRESS:
                                    // RS_IN_PROGRESS creates the container with the settings
                                    // gathered so far and keeps reading; statuses without a case
                                    // here, such as RS_REPLAY_QUEUED, also keep reading.
                                    m_ExportingCallContainer = new CCallContainer((ushort)uiVersion, false, true, false, false, 100.0, 100.0, bDoCallAuthentication, false, false, m_uiMaximumCallLength, 100.0f, 100.0, false, false, false, m_rmSampleResources, 0, m_strPackageType, sLocalOrDifferentAddress, callID, m_CultureInfo, m_ResourceManager,true,0);
                                    m_ExportingCallContainer.ExportCTIAudioCallsOnly = m_bExportCTIAudioCallsOnly;
                                    break;
                                case RS_REPLAY_COMPLETE:
                                    iReturnValue = (int)uiStatus;
                                    bReading = false;
                                    break;
                                case RS_CALL_NOT_AVAILABLE:
                                case RS_NOT_LICENSED:
                                case RS_LOGIN_EXPIRED:
                                case RS_NO_PERMISSION:
                                case RS_TOO_MANY_REQUESTS:
                                case RS_RECORDER_NOT_LICENSED:
                                case RS_NAS_NOT_CONNECTED:
                                    bReading = false;
                                    iReturnValue = (int)uiStatus;
                                    break;

                            }
                        }
                        break;

                    case CHUNK_ID_CALLAUTHENTICATION_LICENSED:
                        m_uiCallAuthLicensed = System.BitConverter.ToUInt32(pReturn, 0);
                        if (m_uiCallAuthLicensed > 0)
                            bDoCallAuthentication = true;
                        else
                            bDoCallAuthentication = false;
                        break;
                    case CHUNK_ID_CALLDATA:
                        // Data that arrives before the container exists is dropped.
                        if(m_ExportingCallContainer != null)
                        {
                            {
                                lock (m_Locker)
                                {
                                    try
                                    {
                                        // A non-zero AddData result means the stream could not be
                                        // used, and it stops the download.
                                        if (m_ExportingCallContainer.AddData(pReturn) != 0)
                                        {
                                            bReading = false;
                                            iReturnValue = CD_INVALID_STREAM;
                                        }
                                    }
                                    catch (AudioTranscodingServiceMissingUrlException) {
                                        log.Error("Bulk Export of Pritatro Astro P25 calls not supported");
                                        bReading = false;
                                        iReturnValue = CD_INVALID_STREAM;
                                    }
                                    catch(System.OutOfMemoryException oex)
                                    {
                                        log.Error("ERROR Not possible to export CallId: " + callID.ToString() + " due to its size & format! Error Message: " + oex.Message);
                                        bReading = false;
                                        iReturnValue = CD_INVALID_STREAM;
                                    }
                                    catch (Exception e) 
                                    {
                                        log.Error("Failed to decode audio CallId: " + callID.ToString() + " Error Message: " + e.Message);
                                        bReading = false;
                                        iReturnValue = CD_INVALID_STREAM;
                                    }
                                }
                            }
                        }
                        break;

                    case CHUNK_ID_CALLEXPORT:
                        if (System.BitConverter.ToUInt32(pReturn, 0) <= 0)
                        {
                            bReading = false;
                            iReturnValue = RS_NO_PERMISSION;
                        }
                        break;
                    case CHUNK_ID_UNDEFINED:
                        bReading = false;
                        iReturnValue = CD_COMMS_ERROR;
                        break;
                }

                if(bReading && m_bIsApplicationClosing == false)
                    uiCmdType = m_Communications.ReadChunk(out pReturn);
            }

            m_Communications.TidySocket();

            // Marks the container complete only after a successful replay.
            if(iReturnValue == RS_REPLAY_COMPLETE && m_ExportingCallContainer != null)
                m_ExportingCallContainer.SetCallComplete();

            return iReturnValue;
        }

        /// <summary>
        /// Fetches the detail fields of a call. Layout: status (uint32) at 0, field count at 4,
        /// then for each field an int id, a length-prefixed UTF-8 name and a length-prefixed UTF-8
        /// data value. iIndex starts at 4 and every read adds 4, so the first id is read at 8, its
        /// name length at 12 and the name from 16. Returns true only for a CHUNK_ID_CALLDETAILS
        /// reply with RS_REPLAY_COMPLETE and at least one field.
        /// </summary>
        private bool SendGetCallDetailsRequest(ref CCallContainer.sCallDetails[] sCallDetails, uint callID, int iDatabaseID, string sAddress)
        {
            if(m_bIsApplicationClosing == true)
                return false;

		    uint uiCmdType = 0;
		    byte[] pReturn = null;
		    bool bReturnValue = false;

            string sLocalOrDifferentAddress = (sAddress != "" && sAddress != null ? sAddress : m_strAddress);

            uiCmdType = m_Communications.Request( out pReturn, sLocalOrDifferentAddress, "quantify", "?id=audiodata"
                + "&action=getcalldetails"
                + "&SessionID=" + m_strSessionID
                + "&itemid=" + callID.ToString()
                + "&databaseid=" + iDatabaseID.ToString()
                + "&highprecision=" + (m_bHighPrecision ? "1" : "0"));
		    
            // Only a CHUNK_ID_CALLDETAILS reply is parsed; any other type, including login
            // expired, returns false.
            if(uiCmdType != CHUNK_ID_LOGINEXPIRED && uiCmdType == CHUNK_ID_CALLDETAILS)
		    {
			    // Get the call export info
			    uint uiStatus = System.BitConverter.ToUInt32( pReturn, 0 );
			    uint uiNumParams = System.BitConverter.ToUInt32( pReturn, 4 );
			    sCallDetails = new CCallContainer.sCallDetails[uiNumParams];

			    int iIndex = 4;
			    if( uiStatus == RS_REPLAY_COMPLETE && uiNumParams > 0 )
			    {
				    for( int x = 0 ; x < sCallDetails.Length ; x++ )
				    {
					    sCallDetails[x].iFieldID = System.BitConverter.ToInt32( pReturn, 4 + iIndex );
					    iIndex += 4;

					    uint uiFieldNameLength = System.BitConverter.ToUInt32( pReturn, 4 + iIndex );
					    sCallDetails[x].szFieldName = System.Text.Encoding.UTF8.GetString( pReturn, 8 + iIndex, (int)uiFieldNameLength ).Replace( "\0", "" );			
					    iIndex = iIndex + 4 + (int)uiFieldNameLength;

					    uint uiFieldDataLength = System.BitConverter.ToUInt32( pReturn, 4 + iIndex );
					    sCallDetails[x].szFieldData = System.Text.Encoding.UTF8.GetString( pReturn, 8 + iIndex, (int)uiFieldDataLength ).Replace( "\0", "" );	
					    iIndex = iIndex + 4 + (int)uiFieldDataLength;
				    }
				    bReturnValue = true;
			    }
            }
                    
		    m_Communications.TidySocket();

		    return bReturnValue;
        }
        #endregion
        #region Registry Methods
        /******************************************
        * Name:    SetRegistrySubKey
        * Inputs:  string - recorder address
        * Inputs:  string - username
        * Inputs:  bool   - bStoreInBase
        * Outputs: n/a
        * Info:    Sets the registry value at the correct subkey
        * 
		********************************************/
        public void SetRegistrySubKey( string sRecorder, string sUsername, bool bStoreInBase )
        {
            if( bStoreInBase )
                m_Registry.SubKey = m_sRegistryLocation;
            else
                m_Registry.SubKey = m_sRegistryLocation + "\\" + sRecorder + "\\" + sUsername;
        }

        /// <summary>
        /// objDefault is passed to Read as the fallback for a missing value; the callers cast the
        /// result to the type of that default.
        /// </summary>
        public object GetRegistryValue(string sRecorder, string sUsername, string sSetting, object objDefault, bool bStoreInBase )
        {
            SetRegistrySubKey( sRecorder, sUsername, bStoreInBase );
            return (m_Registry.Read(sSetting, objDefault));
        }
	
	    public object SetRegistryValue(string sRecorder, string sUsername, string sSetting, object objValue, bool bStoreInBase)
	    {
		    SetRegistrySubKey( sRecorder, sUsername, bStoreInBase );
		    return (m_Registry.Write(sSetting, objValue));
	    }

        public object DeleteRegistryValue(string sRecorder, string sUsername, string sSetting, bool bStoreInBase)
        {
            SetRegistrySubKey( sRecorder, sUsername, bStoreInBase );
            return (m_Registry.Delete(sSetting));
        }
	
        /*
        *	Get the info from the last pending export. If the app crashed while we were exporting
        *	the calls will be stored & we can attempt an export. 
        */
        public bool GetLastUsedList(string sRecorder, string sUsername)
        {
            bool bResult = false;

            // Resumes only when a call count is saved and IsExportComplete is 0. LastCallID must
            // parse as a number, and its position in the list becomes the resume index.
            int iStored = (int)GetRegistryValue(sRecorder, sUsername, "NumberOfCalls", 0, false);
            int iIsCompleted = (int)GetRegistryValue(sRecorder, sUsername, "IsExportComplete", 0, false);
            uint uiLastExportedCallID = 0;
            if(UInt32.TryParse((string)GetRegistryValue(m_strAddress, m_strUsername, "LastCallID", "0", false), out uiLastExportedCallID))
            {
                // Only continue if there is a package saved
                if(iStored > 0 && iIsCompleted == 0)
                {
                    // Get the list of calls...
                    m_CurrentExportList = new CExportItem[iStored];

                    m_strPackageName = (string)GetRegistryValue(sRecorder, sUsername, "Name", "", false);
                    m_strPackageType = (string)GetRegistryValue(sRecorder, sUsername, "Type", "", false);
                    // An empty or escaping package name stops the resume, because the path check
                    // fails when the combined path is the export location itself or lies outside
                    // it.
                    if(!IsPathInsideFolder(m_strExportLocation, m_strExportLocation + "\\" + m_strPackageName))
                    {
                        m_strPackageName = null;
                        return false;
                    }

                    for(int i = 0; i < m_CurrentExportList.Length; i++)
                    {
                        m_CurrentExportList[i] = new CExportItem();

                        uint uiCallID = 0;
                        if(UInt32.TryParse((string)(GetRegistryValue(sRecorder, sUsername, "Call" + (i + 1).ToString(), "0", false)), out uiCallID))
                        {
                            m_CurrentExportList[i].SetCallID(uiCallID);
                            m_CurrentExportList[i].SetRecorderID((int)(GetRegistryValue(sRecorder, sUsername, "Recorder" + (i + 1).ToString(), 0, false)));
                            m_CurrentExportList[i].SetPackageType(m_strPackageType);

                            // Matches LastCallID to its position in the list. If the id appears
                            // more than once the last position wins; if it is absent the resume
                            // index keeps its current value.
                            if(uiLastExportedCallID == m_CurrentExportList[i].GetCallID())
                                m_iLastExportCallIDPosition = i;
                        }
                    }

                    m_iCurrentExportPackageID = (int)GetRegistryValue(sRecorder, sUsername, "ExportPackageIDNumber", 0, false);
                    m_iDatabaseID = (int)GetRegistryValue(sRecorder, sUsername, "DatabaseID", 0, false);
                    m_iMediaID = (int)GetRegistryValue(sRecorder, sUsername, "MediaID", 0, false);
                    m_iWorkspace = (int)GetRegistryValue(sRecorder, sUsername, "Workspace", 0, false);
                    m_sWorkspaceName = (string)GetRegistryValue(sRecorder, sUsername, "WorkspaceName", "", false);
                    m_iRecorderID = (int)GetRegistryValue(sRecorder, sUsername, "RecorderID", 0, false);
                    m_iUserID = (int)GetRegistryValue(sRecorder, sUsername, "UserID", 0, false);

                    bResult = true;
                    // Shows the resumed state on the export screen and tells the server the
                    // package is in progress again.
                    lblPackageName.Content = CorrectPackageNameForDisplay(m_strPackageName);
                    lblExportingCall.Content = string.Format(strings.IDS_DOWNLOADING_CALL_DATA, m_iLastExportCallIDPosition);
                    lblCallsExported.Content = string.Format(strings.IDS_EXPORT_SUMMARY, m_iLastExportCallIDPosition, m_CurrentExportList.Length);
                    pbExportingCall.Value = m_iLastExportCallIDPosition - 1;
                    pbCallsExported.Value = m_iLastExportCallIDPosition;
                    m_iExportPosition = m_iLastExportCallIDPosition;                    
                    SetTitle(string.Format(strings.IDS_BULK_EXPORT_PROGRESS_PERCENT, 0));

                    // Make sure Replay Service knows that we're already exporting these calls - if it didn't we would just create more temp files
                    SendPackageStatusRequest(m_iCurrentExportPackageID, PACKAGE_IN_PROGRESS);
                }
            }
            return bResult;
        }

        // Removes the last package used, generally called after an export has been successfully completed
        public void RemoveLastPackageUsed()
        {
            // Deletes every key that SendGetPackageListRequest and GetLastUsedList use, for the
            // current list length, under the current recorder and user. The saved password is left
            // in place.
            for(int i = 0; i < m_CurrentExportList.Length; i++)
            {
                DeleteRegistryValue(m_strAddress, m_strUsername, "Call" + ( i + 1 ).ToString(), false );
                DeleteRegistryValue(m_strAddress, m_strUsername, "Recorder" + ( i + 1 ).ToString(), false );
            }
            DeleteRegistryValue(m_strAddress, m_strUsername, "IsExportComplete", false );
            DeleteRegistryValue(m_strAddress, m_strUsername, "NumberOfCalls", false );
            DeleteRegistryValue(m_strAddress, m_strUsername, "LastCallID", false );
            DeleteRegistryValue(m_strAddress, m_strUsername, "Name", false );
            DeleteRegistryValue(m_strAddress, m_strUsername, "Type", false );
            DeleteRegistryValue(m_strAddress, m_strUsername, "ExportPackageIDNumber", false );
            DeleteRegistryValue(m_strAddress, m_strUsername, "DatabaseID", false );
            DeleteRegistryValue(m_strAddress, m_strUsername, "MediaID", false );
            DeleteRegistryValue(m_strAddress, m_strUsername, "Workspace", false );
            DeleteRegistryValue(m_strAddress, m_strUsername, "WorkspaceName", false );
            DeleteRegistryValue(m_strAddress, m_strUsername, "RecorderID", false );
            DeleteRegistryValue(m_strAddress, m_strUsername, "UserID", false );
        }

        /// <summary>
        /// The position is saved only when the window is not minimized.
        /// </summary>
        public void SaveWindowPosition()
        {
            if(this.WindowState != WindowState.Minimized)
            {
                SetRegistryValue("", "", "WindowLeft", (int)Left, true);
                SetRegistryValue("", "", "WindowTop", (int)Top, true);
            }
        }

        /// <summary>
        /// 0,0 counts as never saved, so a window placed exactly at the top-left corner is centred
        /// the next time.
        /// </summary>
        public void GetWindowPosition()
        {
            int iLeft = (int)GetRegistryValue("", "", "WindowLeft", 0, true);
            int iTop = (int)GetRegistryValue("", "", "WindowTop", 0, true);

            // Checks to see if the position was saved before attempting to restore it
            if(iLeft == 0 && iTop == 0)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            else
            {
                Left = iLeft;
                Top = iTop;
            }
        }

        /// <summary>
        /// Queue entries under the Queued subkey are numbered from 1. The new entry takes count + 1
        /// and holds ADDRESS-USER-PACKAGEn in upper case, for example HOST-USER-PACKAGE7.
        /// </summary>
        public void AddPackageToQueue(string sRecorder, string sUsername, int iPackageNumber)
        {
            CRegistry Registry = new CRegistry();
            Registry.BaseKey = Microsoft.Win32.Registry.CurrentUser;
            Registry.SubKey = m_sRegistryLocation + "\\Queued";

            int iNumberOfPackages = (int)Registry.Read( "NumberOfPackages", 0 );
            Registry.Write( (iNumberOfPackages + 1).ToString(), sRecorder.ToUpper() + "-" + sUsername.ToUpper() + "-PACKAGE" + iPackageNumber.ToString() );
            Registry.Write( "NumberOfPackages", iNumberOfPackages + 1 );
        }

        /// <summary>
        /// Finds the exact entry for the package, deletes it and shifts the later entries down one
        /// so the numbering stays contiguous. Example: 1:A, 2:B, 3:C, remove B: the entry is found
        /// at 2, C moves to 2, and the count becomes 2. When no entry matches, i ends at count + 1
        /// and nothing changes.
        /// </summary>
        public void RemovePackageFromQueue(string sRecorder, string sUsername, int iPackageNumber)
        {
            CRegistry Registry = new CRegistry();
            Registry.BaseKey = Microsoft.Win32.Registry.CurrentUser;
            Registry.SubKey = m_sRegistryLocation + "\\Queued";

            string sPackageToRemove = sRecorder.ToUpper() + "-" + sUsername.ToUpper() + "-PACKAGE" + iPackageNumber.ToString();
            int iNumberOfPackages = (int)Registry.Read("NumberOfPackages", 0);

            // Try and find the exact package - no arguement with "TMT.0.0.0.0-USERNAME-PACKAGE1" matching with "TMT.0.0.0.0-USERNAME-PACKAGE12"
            int i = 0;
            for(; i <= iNumberOfPackages; i++)
            {
                if((string)Registry.Read(i.ToString(), "") == sPackageToRemove)
                {
                    Registry.Delete(i.ToString());
                    break;
                }
            }

            // The package isn't queued, so there is nothing to remove
            if(i > iNumberOfPackages)
                return;

            // Tidy up, move the entries above it down one
            i++; // First package we're going to move is the one after the one we delete
            for(; i <= iNumberOfPackages; i++)
            {
                string temp = (string)Registry.Read( i.ToString(), "" );
                Registry.Delete( i.ToString() );
                Registry.Write( ( i - 1 ).ToString(), temp );
            }

            Registry.Write( "NumberOfPackages", iNumberOfPackages - 1 );
        }

        /// <summary>
        /// Doubles the underscores, because a WPF Label treats a single underscore as an access key
        /// marker and would hide it.
        /// </summary>
        private String CorrectPackageNameForDisplay( String sPackageName )
        {
            sPackageName = sPackageName.Replace( "_", "__" );
            return sPackageName;
        }
        #endregion

        #region General Functions
        /// <summary>
        /// Composes the about text from a branding line chosen by m_bIsPartialBrandedSystem,
        /// followed by the assembly version. In the partial branding case the label also moves 15
        /// units down each time this runs.
        /// </summary>
        private void SetupAboutInfo()
        {
            string sPartialBrandingInfo = "";
            if(m_bIsPartialBrandedSystem)
            {
                sPartialBrandingInfo += "Powered by Fabrikam\n\n";
                Canvas.SetTop(lblAboutInfo, Canvas.GetTop(lblAboutInfo) + 15);
            }
            else
            {
                sPartialBrandingInfo += "Copyright © 2009 ObriTra Limited\n\n";
            }
            sPartialBrandingInfo += "Bulk Export Version:  " + AssemblyVersion();
            lblAboutInfo.Text =
                sPartialBrandingInfo;
        }

        /// <summary>
        /// Maps the server's language code to a culture; codes without a translation, including de,
        /// it and no, fall back to en-GB. The culture is applied to the UI thread and the worker
        /// thread, and then all strings and the sample resources are reloaded.
        /// </summary>
        private void SetupLanguageCultureInfo()
        {
            switch(m_strLangID)
            {
                case "fr":
                    m_CultureInfo = CultureInfo.GetCultureInfo("fr-FR");
                    break;
                case "br":
                    m_CultureInfo = CultureInfo.GetCultureInfo("pt-BR");
                    break;
                case "es":
                    m_CultureInfo = CultureInfo.GetCultureInfo("es-ES");
                    break;
                case "zh_CN":
                    m_CultureInfo = CultureInfo.GetCultureInfo("zh-CN");
                    break;
                case "zh_TW":
                    m_CultureInfo = CultureInfo.GetCultureInfo("zh-TW");
                    break;
                // Default if language code is not defined or not translated
                case "de":
                case "it":
                case "no":
                case "eng":
                case "en":
                case "gbr":
                case "gb":
                default:
                    m_CultureInfo = CultureInfo.GetCultureInfo("en-GB");
                    break;
            }

            Thread.CurrentThread.CurrentUICulture = m_CultureInfo;
            m_ResourceManager = new ResourceManager("BulkExport.strings", System.Reflection.Assembly.GetExecutingAssembly());
            m_tExportingCalls.CurrentUICulture = m_CultureInfo;

            SetupTranslatableUIElements();
            SetSampleResources();
        }

        /// <summary>
        /// Applies the localized strings to each labelled control; it runs after the culture
        /// changes.
        /// </summary>
        private void SetupTranslatableUIElements()
        {
            // UI Windows
            Title = strings.IDS_BULK_EXPORT_TITLE;

            // About Screen
            lblAboutOk.Content = strings.IDS_OK;
            SetupAboutInfo();

            // Output Log Screen
            lblOutputOk.Content = strings.IDS_OK;

            // Login Screen
            lblLoginRecorderIP.Content = strings.IDS_RECORDER_IP;
            lblLoginUsername.Content = strings.IDS_USERNAME;
            lblLoginPassword.Content = strings.IDS_PASSWORD;
            lblLoginButton.Content = strings.IDS_LOGIN;
            lblLoginCancelButton.Content = strings.IDS_CANCEL;

            // ExportLocation Screen
            lblExportSpecifyLocation.Content = strings.IDS_SPECIFY_EXPORT_LOCATION;
            lblAutoName.Content = strings.IDS_AUTONAMING_HEADER;
            AN_StartTimeSet.Content = strings.IDS_AUTONAME_START_TIME;
            AN_NoneBtn.Content = strings.IDS_AUTONAME_NONE;
            AN_ChannelNameBtn.Content = strings.IDS_AUTONAME_CHANNEL_NAME;
            AN_ExtnBtn.Content = strings.IDS_AUTONAME_EXTENSION;
            AN_LogicalChBtn.Content = strings.IDS_AUTONAME_LOGICAL_CHANNEL;
            lblExportLocOK.Content = strings.IDS_OK;

            // Busy Screen
            lblLoginStatus.Content = strings.IDS_LOGIN_IN_PROGRESS;
            
            // Export Screen
            lblExportingTerminate.Content = strings.IDS_TERMINATE;
            lblPackageNameTitle.Content = strings.IDS_PACKAGE_NAME_TITLE;
            lblExportLocationTitle.Content = strings.IDS_EXPORT_LOCATION_TITLE;

            // Terminate Screen
            lblTerminateDelete.Content = strings.IDS_TERMINATE_DELETE;
            lblTerminateKeep.Content = strings.IDS_TERMINATE_KEEP;
            lblTerminateContinue.Content = strings.IDS_TERMINATE_CONTINUE;

            // Complete Screen
            lblChangeLoginButton.Content = strings.IDS_CHANGE_LOGIN_DETAILS;
            lblEditSettingsButton.Content = strings.IDS_EDIT_EXPORT_SETTINGS;
            lblCloseExportButton.Content = strings.IDS_CLOSE_BULK_EXPORT;
            hlShowErrorLog.Content = strings.IDS_VIEW_ERROR_LOG;

            // Navigation Bar
            lblWindowTitle.Content = strings.IDS_BULK_EXPORT_TITLE;
            imgClose.ToolTip = strings.IDS_CLOSE_TOOLTIP;
            imgMinimize.ToolTip = strings.IDS_MINIMIZE_TOOLTIP;
            imgAbout.ToolTip = strings.IDS_ABOUT_TOOLTIP;
        }

        /// <summary>
        /// Gives all three progress bars the same red foreground.
        /// </summary>
        private void SetProgressBarColours()
        {
            SolidColorBrush progressBarColour = new SolidColorBrush();
            progressBarColour.Color = Color.FromRgb(224, 43, 54);
            pbCallsExported.Foreground = progressBarColour;
            pbMessage.Foreground = progressBarColour;
            pbExportingCall.Foreground = progressBarColour;
        }

        /// <summary>
        /// Gives every screen canvas the same light grey background and sets the dark grey window
        /// border.
        /// </summary>
        private void SetCanvasBackgroundsAndBorder()
        {
            SolidColorBrush CanvasColour = new SolidColorBrush();
            CanvasColour.Color = Color.FromRgb(249, 249, 249);
            pAbout.Background = CanvasColour;
            pError.Background = CanvasColour;
            pLogin.Background = CanvasColour;
            pLocation.Background = CanvasColour;
            pMessage.Background = CanvasColour;
            pBulkExport.Background = CanvasColour;
            pExportComplete.Background = CanvasColour;
            pTerminateOptions.Background = CanvasColour;
            pOutputLog.Background = CanvasColour;
            lblAutoName.Background = CanvasColour;
            lblMiscSettings.Background = CanvasColour;

            SolidColorBrush RecBorderColour = new SolidColorBrush();
            RecBorderColour.Color = Color.FromRgb(97, 97, 97);
            recWindowBorder.Stroke = RecBorderColour;
        }
        #endregion

        #region Export Info text
        private void SetTitle(string sTitle)
        {
            Title = sTitle;
            lblWindowTitle.Content = sTitle;
        }
        /// <summary>
        /// Creates the current package's folder and sizes the overall bar before a new package
        /// starts.
        /// </summary>
        private void SetupExportLocation()
        {
            string sPackageExportName = m_strExportLocation + "\\" + m_strPackageName;
            if(!Directory.Exists(sPackageExportName))
                Directory.CreateDirectory(sPackageExportName);

            pbCallsExported.Maximum = m_CurrentExportList.Length;
        }

        /// <summary>
        /// Clears the counters and bars for a new package. It also zeroes the resume index, so
        /// calling it after GetLastUsedList would restart the package from its first call.
        /// </summary>
        public void ResetWindowForNewExport(bool bSetTitle)
        {
            lblPackageName.Content = m_strPackageName;
            lblExportingCall.Content = string.Format(strings.IDS_EXPORTING_CALL_NUMBER, 1);
            lblCallsExported.Content = string.Format(strings.IDS_EXPORT_SUMMARY, 0, m_CurrentExportList.Length);

            pbExportingCall.Value = 0;
            pbCallsExported.Value = 0;

            m_iExportPosition = 0;
            m_iLastExportCallIDPosition = 0;

            if(bSetTitle == true)
                SetTitle( string.Format( strings.IDS_BULK_EXPORT_PROGRESS_PERCENT, 0 ));
        }
        #endregion

        /// <summary>
        /// Reads the export settings, then picks the first screen. The settings screen appears when
        /// the saved folder is missing, the login screen when no address or username is known, and
        /// otherwise a login is tried with the stored password. The login fields are filled in
        /// either case.
        /// </summary>
        public void SetupWindow()
        {
            // Setup the first 'screen' of the window, either asking for login details or showing who
            // we're logged in as, where we are exporting packages to.
            m_strExportLocation = (string)GetRegistryValue("", "", "ExportLocation", "", true);
            m_iAutoNamingMode = (int)GetRegistryValue("", "", "AutoNamingMode", AN_NONE, true);
            m_bAutoNameCallStart = Convert.ToBoolean(GetRegistryValue("", "", "AutoNamingStartTime", true, true));

            if (m_strExportLocation != "" && Directory.Exists(m_strExportLocation))
            {
                if ((m_strUsername == null && m_strAddress == null) || (m_strUsername == "" && m_strAddress == ""))
                {
                    ShowSection(pLogin);
                }
                else
                {
                    TriggerLogin();
                    lblExportLocation.Content = m_strExportLocation;
                    lblBulkExportLocation.Content = GetExportLocation();

                    // Populate Auto Naming settings
                    if (m_iAutoNamingMode == AN_NONE)
                        AN_NoneBtn.IsChecked = true;
                    else if (m_iAutoNamingMode == AN_CHANNEL_NAME)
                        AN_ChannelNameBtn.IsChecked = true;
                    else if (m_iAutoNamingMode == AN_EXTENSION)
                        AN_ExtnBtn.IsChecked = true;
                    else if (m_iAutoNamingMode == AN_LOGICAL_CH)
                        AN_LogicalChBtn.IsChecked = true;
                    AN_StartTimeSet.IsChecked = m_bAutoNameCallStart;
                    m_bExportCTIAudioCallsOnly = Convert.ToBoolean(GetRegistryValue(m_strAddress, m_strUsername, "ExportCTIAudiioCallsOnly", false, false));
                    CTI_Audio_Only.IsChecked = m_bExportCTIAudioCallsOnly;
                }
            }
            else
            {
                ShowSection(pLocation);
                lblExportLocation.Content = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Bulk Export";
            }

            txtRecorder.Text = m_strAddress;
            txtUsername.Text = m_strUsername;
		    chkUseSecureConnection.IsChecked = m_bUsingSSLConnection;
		    lblLoginStatus.Content = "";
        }

        /// <summary>
        /// Logs in without prompting when an encrypted password is saved for this recorder and
        /// user. The decrypted text fills the password box, while m_strPassword keeps the encrypted
        /// form that the login request sends.
        /// </summary>
        public void TriggerLogin()
        {
            string sStoredPassword = (string)GetRegistryValue(m_strAddress, m_strUsername, "Password", "", false);
            if (sStoredPassword != "")
            {
                txtPassword.Password = Decrypt(sStoredPassword);
                m_strPassword = sStoredPassword;

                Login();
            }
            else
            {
                ShowSection(pLogin);
            }
        }

        /// <summary>
        /// Shows one main screen and hides the others, leaving the about and output log overlays
        /// alone. Nothing happens when the target is already visible, so focus is not moved again.
        /// </summary>
        public void ShowSection(Canvas cSection)
        {
            if (cSection.Visibility != Visibility.Visible)
            {
                pLogin.Visibility = Visibility.Hidden;
                pError.Visibility = Visibility.Hidden;
                pLocation.Visibility = Visibility.Hidden;
                pMessage.Visibility = Visibility.Hidden;
                pBulkExport.Visibility = Visibility.Hidden;
                pTerminateOptions.Visibility = Visibility.Hidden;
                pExportComplete.Visibility = Visibility.Hidden;

                cSection.Visibility = Visibility.Visible;

                if (cSection == pLogin)
                    txtRecorder.Focus();
            }
        }

        #region Export Info
        /// <summary>
        /// Shortens paths longer than 40 characters for the labels by keeping the drive part and
        /// the last folder; for example C:\Users\someone\Documents\Archive\Exports becomes
        /// C:\...\Exports. If the result is still too long, it is cut to 37 characters followed by
        /// "...".
        /// </summary>
        public string GetExportLocation()
        {
            string sExportLocation = m_strExportLocation;
            if (m_strExportLocation.Length > 40)
            {
                int index = m_strExportLocation.LastIndexOf('\\');
                sExportLocation = m_strExportLocation.Substring(0, 3) + "..." + m_strExportLocation.Substring(index);
                if (sExportLocation.Length > 40)
                    sExportLocation = sExportLocation.Substring(0, 37) + "...";
            }

            return sExportLocation;
        }

        /// <summary>
        /// Appends a line to the error log text shown after the run.
        /// </summary>
        public void WriteOutputLog(string sLog)
        {
            if(m_sExportErrorLog == "")
                m_sExportErrorLog = sLog;
            else
                m_sExportErrorLog = m_sExportErrorLog + "\n" + sLog;
        }

        /// <summary>
        /// Deletes the package folder recursively, but only when it resolves inside the export
        /// location.
        /// </summary>
        private void DeleteCalls()
        {
            string sPackageExportName = m_strExportLocation + "\\" + m_strPackageName;
            if(IsPathInsideFolder(m_strExportLocation, sPackageExportName) && Directory.Exists(sPackageExportName))
                Directory.Delete(sPackageExportName, true);
        }

        /// <summary>
        /// Returns true only when sPath resolves to something strictly below sFolder, after ..\
        /// parts are resolved, ignoring case. Example: C:\Exports with C:\Exports\Pkg gives true,
        /// while C:\Exports\..\Other or C:\Exports itself gives false. A path that makes
        /// GetFullPath throw gives false.
        /// </summary>
        private static bool IsPathInsideFolder(string sFolder, string sPath)
        {
            try
            {
                string sBase = Path.GetFullPath(sFolder + "\\");
                if(!sBase.EndsWith("\\"))
                    sBase = sBase + "\\";
                string sFull = Path.GetFullPath(sPath).TrimEnd('\\');
                return sFull.Length >= sBase.Length && sFull.StartsWith(sBase, StringComparison.OrdinalIgnoreCase);
            }
            catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces each character that is not allowed in file names with '_'; null is returned
        /// unchanged.
        /// </summary>
        private static string ToFileNameComponent(string sText)
        {
            if(sText == null)
                return sText;
            foreach(char c in Path.GetInvalidFileNameChars())
                sText = sText.Replace(c, '_');
            return sText;
        }
        #endregion

    }
}

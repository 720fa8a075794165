/*
 * Client for a license server that logs a user in, keeps the session alive and syncs the user's
 * settings files between a per-user folder and the server. All state is held in static fields: the
 * token, the last error, the last raw reply, the file list and the local XML record of files. Most
 * public calls reset m_sResult and m_Error, make one or more HTTP calls, then return whether
 * m_Error is still ERROR_SUCCESS, with details in LastError and ErrorMessage. Replies are
 * classified by parseResultMsg (flat JSON, either an error or a login token) or parseXmlMsg (an
 * XML file list). File transfers run one thread per file through ALTALIXWebLicenseSettings, which
 * report back under m_oSyncLock while the caller polls every 500 ms until all threads end. Login
 * sets the token, language and folders, so it comes before LoadProfile, KeepAlive and
 * StoreSettings, and Logout stores settings before ending the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using System.ComponentModel;
using System.Web;
using System.Globalization;

namespace TorviRa
{
    public static partial class ALTALIXWebLicense
    {
        #region Fields
        #region LOCAL

        // Server address (on server)
        private static string ALTALIX_ADDRESS = "https://license.example";

        // User info
        private static string m_sUserName = "";
        /// <summary>
        /// Set together with m_sUserName, and only after a successful login.
        /// </summary>
        private static string m_sPassword = "";
        /// <summary>
        /// Bearer token taken from the access_token field of the login reply; every authenticated
        /// request sends it in the Authorization header, and Logout clears it.
        /// </summary>
        private static string m_sToken = "";
        private static string m_sSerial = "";

        // Last error
        private static ALTALIXError m_Error = ALTALIXError.ERROR_SUCCESS;

        // Result of last call to server
        private static string m_sErrMsg = "";

        // Profile file names
        private static string m_sVoice = "";
        /// <summary>
        /// Filled by selectProfile from the third field of the level dialog's result; LoadProfile
        /// returns it as text in sDefVBLM[2].
        /// </summary>
        private static int m_iDict = 0;
        /// <summary>
        /// Filled from the second field of the dialog's result; LoadProfile returns it as text in
        /// sDefVBLM[1].
        /// </summary>
        private static int m_iLevel = 0;

        // Result of last call to server
        private static string m_sResult = "";
        /// <summary>
        /// Three-letter UI language code set by getUILang, "eng" unless another is found; it is
        /// sent at login as Lng, passed to the level dialog and used as the language of files added
        /// without one.
        /// </summary>
        private static string m_sLanguage = "";

        // List of settings files
        private static List<ALTALIXFile> m_FileList = null;
        /// <summary>
        /// Local record of files as FILE elements under a root, each with Id, Ext, Language and
        /// LastChanged attributes and the file name as text. It is loaded from the server's list or
        /// from FileList.xml, updated by the worker threads and saved as FileList.xml in the user
        /// folder.
        /// </summary>
        private static XmlDocument m_xmlLocalFiles = new XmlDocument();
        // Guards the list, the XML and m_sResult while sync threads run
        private static readonly Object m_oSyncLock = new Object();

        // Folder to store dictionaries in
        private static string m_sUserProfileFolder = "";
        /// <summary>
        /// Program folder whose language subfolders hold Settings folders for K3S files;
        /// getK3000ProgramFolder sets it after login.
        /// </summary>
        private static string m_sK3000ProgramFolder = "";

        // License checks
        private static int m_iKeepAliveFailed = 0;
        /// <summary>
        /// Set by LoadProfile when it ends without error and cleared only by Login; Logout stores
        /// settings only while it is true.
        /// </summary>
        private static Boolean m_bProfileLoaded = false;
        /// <summary>
        /// KeepAlive2Fail is true when the failure count is above 288 and a multiple of it, e.g. at
        /// 576 and 864 but not at 288 or 577.
        /// </summary>
        private const short MAX_FAILED_KEEPALIVE = 288;

        private const short ALMOST_FAILED_KEEPALIVE = 286;

        private const string VBLM_SETTINGS = "K3000VBLMSettings.k3s";
        /// <summary>
        /// Sent as PID at login; Login picks it from the mode flag it is given.
        /// </summary>
        private static string ProductID = "";
        /// <summary>
        /// Sent as Device at login and with Kick; keepAlive sends the fixed text PC instead of this
        /// field.
        /// </summary>
        private static string DeviceID = "PC";

        // License
        private static ALTALIXLicense m_License;
        #endregion
        #endregion

        #region Properties
        #region Public
        public static string UserName
        {
            get { return m_sUserName; }
        }

        public static string Password
        {
            get { return m_sPassword; }
        }

        public static string Token
        {
            get { return m_sToken; }
        }

        public static string Serialnumber
        {
            get { return m_sSerial; }
        }

        /// <summary>
        /// Raw text of the last reply or error body; the parsers, worker threads and
        /// checkWin32Exception overwrite it, so read it right after the call that set it.
        /// </summary>
        public static string Result
        {
            get { return m_sResult; }
        }

        /// <summary>
        /// Outcome of the latest call; worker threads also write it during a sync, so after a
        /// parallel transfer it holds whichever thread wrote last.
        /// </summary>
        public static ALTALIXError LastError
        {
            get { return m_Error; }
        }

        public static string ErrorMessage
        {
            get { return m_sErrMsg; }
        }

        public static ALTALIXLicense License
        {
            get { return m_License; }
        }

        /// <summary>
        /// Throws NullReferenceException while m_FileList is null, which is before the first file
        /// list is parsed or created and after Logout.
        /// </summary>
        public static int FileCount
        {
            get { return m_FileList.Count; }
        }

        /// <summary>
        /// m_iKeepAliveFailed grows on failed keepAlive and Kick calls and goes back to zero on a
        /// successful keep-alive or login.
        /// </summary>
        public static bool KeepAlive2Fail
        {
            get { return ((m_iKeepAliveFailed > MAX_FAILED_KEEPALIVE) && (m_iKeepAliveFailed % MAX_FAILED_KEEPALIVE == 0)); }
        }
        #endregion
        #region Private

        /// <summary>
        /// Shows the level dialog modally and splits its result on ';' into voice, level and
        /// dictionary. Returns true only if m_Error is still ERROR_SUCCESS.
        /// </summary>
        private static Boolean selectProfile()
        {
            try
            {
                SelectLevelDlg frmSelectLevel = new SelectLevelDlg(m_sLanguage);
                frmSelectLevel.ShowDialog();
                // Example: a result of "v1;2;5" gives m_sVoice "v1", m_iLevel 2 and m_iDict 5;
                // fewer than three fields or a non-number throws, and checkWin32Exception turns
                // that into ERROR_TRY_CATCH.
                string[] sResult = frmSelectLevel.GetDlgResult().Split(';');

                // Save result
                m_sVoice = sResult[0];
                m_iLevel = System.Convert.ToInt16(sResult[1]);
                m_iDict = System.Convert.ToInt16(sResult[2]);
            }
            catch (Exception ex)
            {
                writeWLLog("EXCEPTION selectProfile :", ex);
                checkWin32Exception(ex);
            }
            return (m_Error == ALTALIXError.ERROR_SUCCESS);
        }
        /// <summary>
        /// Used when the server lists no files for the user; success depends only on m_Error, not
        /// on the value getDefaultToolbarSets returns.
        /// </summary>
        private static Boolean loadDefaultProfile()
        {
            getDefaultToolbarSets();
            return (m_Error == ALTALIXError.ERROR_SUCCESS);
        }
        /// <summary>
        /// Downloads the files that parseSettingsFiles marked NEW or CHANGED, one thread each, and
        /// leaves SYNCED ones alone. It returns true in every case, so callers read the outcome
        /// from m_Error. FileList.xml is saved even when the connection check failed, because the
        /// HttpException is caught before the save.
        /// </summary>
        private static Boolean loadProfile()
        {
            try
            {
                // Check internet connection
                if (!checkInternetConnection())
                    throw new HttpException();

                // Thread array to wait for synch to be done
                List<Thread> tArray = new List<Thread>();

                // Load each dictionary
                for (short i = 0; i < m_FileList.Count; i++)
                {
                    ALTALIXFile altalixFile = m_FileList[i];

                    // NEW means no local copy exists and CHANGED means the local copy is older
                    // than the server's LastChanged.
                    if ((altalixFile.FileStatus == ALTALIXFileStatus.NEW) || (altalixFile.FileStatus == ALTALIXFileStatus.CHANGED))
                    {
                        // The loop index is the entry's list position, which the worker passes
                        // back to setFileSynched and the list helpers.
                        ALTALIXWebLicenseSettings altalixSetting = new ALTALIXWebLicenseSettings(altalixFile, i);
                        ThreadStart tsSetting = new ThreadStart(altalixSetting.LoadSettings);
                        Thread tSetting = new Thread(tsSetting);
                        tArray.Add(tSetting);
                        tSetting.Start();
                    }
                }

                // Wait for all threads to end
                Boolean bActive;
                // Polls IsAlive every 500 ms instead of joining; with no threads the loop still
                // runs once, so the wait is 1 s in total counting the sleep after the loop.
                do
                {
                    bActive = false;
                    for (int i = 0; i < tArray.Count; i++)
                    {
                        if (tArray[i].IsAlive)
                        {
                            bActive = true;
                            break;
                        }
                    }
                    Thread.Sleep(500);
                }
                while (bActive);
                Thread.Sleep(500);
            }
            catch (HttpException ex)
            {
                writeWLLog("HTTP EXCEPTION loadProfile: ", ex);
                checkWin32Exception(ex);
            }

            // Save info file
            m_xmlLocalFiles.Save(m_sUserProfileFolder + "\\FileList.xml");

            return true;
        }

        /// <summary>
        /// Reads the server's XML index of shipped files and adds one list entry per TOOLBARSET,
        /// skipping those under MODERNUI_TOOLBARSETS, then downloads every entry in m_FileList in
        /// parallel with DownloadServerFile. The entries go into the list LoadProfile has already
        /// created.
        /// </summary>
        private static Boolean getDefaultToolbarSets()
        {
            /// Get server filelist
            string sFileList = getServerFile("K3v15_ServerFiles.xml");
            // An empty reply, from a failed request or an empty file, returns false before any
            // parsing.
            if (sFileList.Length == 0) return false;

            XmlDocument xmlDoc = new XmlDocument();
            // Malformed text makes LoadXml throw, and the exception leaves this method.
            xmlDoc.LoadXml(sFileList);

            // //TOOLBARSET matches at any depth; the parent element's name gives the UI kind and
            // its Language attribute the language folder.
            foreach (XmlNode n in xmlDoc.SelectNodes("//TOOLBARSET"))
            {
                // Get values 
                String sType = n.ParentNode.Name;
                String sLng = n.ParentNode.Attributes["Language"].Value;
                String s = n.InnerText;

                /// Add file to list
                ALTALIXFile altalixToolbarSet = new ALTALIXFile();

                /// Dont use modern UI toolbarsets
                if (sType.Equals("MODERNUI_TOOLBARSETS"))
                    continue;
                else if (sType.Equals("CLASSIC_TOOLBARSETS"))
                {
                    // getFileFolder maps only K3S to a language folder, so for T_K3S this gives
                    // the user profile folder and sLng has no effect on the path.
                    altalixToolbarSet.FilePath = getFileFolder(ALTALIXFileType.T_K3S, sLng);
                    altalixToolbarSet.FileType = ALTALIXFileType.T_K3S;
                }

                altalixToolbarSet.FileName = s;
                altalixToolbarSet.Language = sLng;
                // Id 0 marks a file not yet in the user's server storage; DownloadServerFile later
                // passes 0 to addFileToList, which sets the entry NEW.
                altalixToolbarSet.FileID = 0;
                m_FileList.Add(altalixToolbarSet);
            }

            // Error check
            if (m_FileList.Count == 0) return false;

            /// Thread array to wait for synch to be done
            List<Thread> tArray = new List<Thread>();

            /// Load each dictionary
            for (short i = 0; i < m_FileList.Count; i++)
            {
                // Every entry in the list is downloaded here, and the loop index is its list
                // position.
                ALTALIXFile altalixFile = m_FileList[i];
                ALTALIXWebLicenseSettings altalixSetting = new ALTALIXWebLicenseSettings(altalixFile, i);
                ThreadStart tsSetting = new ThreadStart(altalixSetting.DownloadServerFile);
                Thread tSetting = new Thread(tsSetting);
                tArray.Add(tSetting);
                tSetting.Start();
            }

            /// Wait for all threads to end
            Boolean bActive;
            // Same 500 ms polling wait as in loadProfile.
            do
            {
                bActive = false;
                for (int i = 0; i < tArray.Count; i++)
                {
                    if (tArray[i].IsAlive)
                    {
                        bActive = true;
                        break;
                    }
                }
                Thread.Sleep(500);
            }
            while (bActive);
            Thread.Sleep(500);

            return (m_Error == ALTALIXError.ERROR_SUCCESS);
        }

        /// <summary>
        /// Deletes the files directly in the user folder, not its subfolders, and the
        /// ToolbarSet_*.K3s files in the Settings folder of each program subfolder that has one.
        /// </summary>
        private static void deleteUserProfile()
        {
            /// Delete files in user folder
            string folderPath = m_sUserProfileFolder;
            if (Directory.Exists(folderPath))
            {
                foreach (string filePath in Directory.GetFiles(folderPath))
                {
                    File.Delete(filePath);
                }
            }

            /// Delete toolbarsets
            folderPath = m_sK3000ProgramFolder;
            if (Directory.Exists(folderPath))
            {
                foreach (string foldername in Directory.GetDirectories(folderPath))
                {
                    // GetDirectories returns full paths, and Path.Combine returns its second part
                    // when that part is rooted, so the search below runs inside that Settings
                    // folder.
                    string[] settingsFolders = Directory.GetDirectories(foldername, "Settings");

                    if (settingsFolders.Length > 0)
                    {
                        string[] toolbarSetFiles = Directory.GetFiles(Path.Combine(foldername, settingsFolders[0]), "ToolbarSet_*.K3s", SearchOption.TopDirectoryOnly);

                        foreach (string filePath in toolbarSetFiles)
                        {
                            File.Delete(filePath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pieces of the last JSON reply split on ,"; parseResultMsg fills it, parseErrorMsg
        /// replaces it with the halves of the second piece, and parseLoginToken walks it.
        /// </summary>
        private static String[] m_sSplitResult;
        /// <summary>
        /// Classifies m_sResult by its first character: '&lt;' goes to parseXmlMsg, and anything
        /// else is read as a flat JSON object and dispatched on the key of its first member.
        /// Example: the canned reply {"error":"invalid grant","error_description":"9998. Server not
        /// found - %s"} splits into "error":"invalid grant" and error_description":"9998. Server
        /// not found - %s", so the key is error and parseErrorMsg runs.
        /// </summary>
        private static void parseResultMsg()
        {
            if (m_sResult.Length == 0) return;

            if (m_sResult[0] == '<')  /// We're receiving XML
            {
                parseXmlMsg();
                return;
            }

            // Make sure we're dealing with JSON
            char[] chDelim = { '{', '}' };
            // Only braces at the two ends are removed, so the reply is expected to be one flat
            // object whose values contain no ,".
            m_sResult = m_sResult.Trim(chDelim);

            //Separate parts
            String[] delim = { ",\"" };
            // Splitting on ," rather than on a bare comma keeps commas inside values together, but
            // it also removes the opening quote of each later key, which the Trim('"') calls then
            // tolerate.
            m_sSplitResult = m_sResult.Split(delim, StringSplitOptions.None);

            //Tags
            String[] t = m_sSplitResult[0].Split(':');
            // Only the text before the first colon is taken as the key.
            String f = t[0].Trim('"');
            String v = t[1].Trim('"');

            // A first key other than these two leaves m_Error as it was.
            switch (f)
            {
                case "error":
                    parseErrorMsg();
                    break;
                case "access_token":
                    parseLoginToken();
                    break;
            }
        }
        /// <summary>
        /// Reads the second JSON part, expected to look like "error_description":"NNN. text", and
        /// maps the number NNN to a ALTALIXError.
        /// </summary>
        private static void parseErrorMsg()
        {
            if (m_sSplitResult.Length == 0) return;

            // Check error message
            m_sSplitResult = m_sSplitResult[1].Split(':');
            // Splitting the second piece on ':' puts the description in part 1; a description that
            // itself contains ':' is cut at that colon.
            String s = m_sSplitResult[1].Trim('"');

            try
            {
                // Example: "9998. Server not found - %s" has its dot at index 4, so the code is
                // "9998" and the message starts two characters later at "Server", past the dot and
                // the space.
                int r = s.IndexOf('.');
                // A description with no dot gives r = -1, Substring throws, and the catch records
                // ERROR_TRY_CATCH.
                String c = s.Substring(0, r);

                m_sErrMsg = s.Substring(r + 2);

                // A code not listed here leaves m_Error unchanged, while m_sErrMsg still holds the
                // server's text.
                switch (c)
                {
                    case "200":
                        m_Error = ALTALIXError.ERROR_SUBSCRIPTION_EXPIRED;
                        break;
                    case "300":
                        m_Error = ALTALIXError.ERROR_INVALID_USER_PWD;
                        break;
                    case "400":
                        m_Error = ALTALIXError.ERROR_SN_BLOCKED;
                        break;
                    case "500":
                        m_Error = ALTALIXError.ERROR_ACCOUNT_DISABLED;
                        break;
                    case "501":
                        m_Error = ALTALIXError.ERROR_ACCOUNT_EXPIRED;
                        break;
                    case "600":
                        m_Error = ALTALIXError.ERROR_MAX_LOGIN;
                        break;
                    case "601":
                        m_Error = ALTALIXError.ERROR_OTHER_MACHINE;
                        break;
                    case "720":
                        m_Error = ALTALIXError.ERROR_FILES_NONE;
                        break;
                    case "723":
                        m_Error = ALTALIXError.ERROR_FILES_DOWNLOAD_FAILED;
                        break;
                    case "724":
                        m_Error = ALTALIXError.ERROR_FILES_MIME_ERROR;
                        break;
                    case "725":
                        m_Error = ALTALIXError.ERROR_FILES_INVALID_ID;
                        break;
                    case "726":
                        m_Error = ALTALIXError.ERROR_FILES_UPLOAD_FAILED;
                        break;
                    case "727":
                        m_Error = ALTALIXError.ERROR_FILES_DELETE_FAILED;
                        break;
                    case "9997":
                        m_Error = ALTALIXError.ERROR_WEB_BAD_REQUEST;
                        break;
                    case "9998":
                        m_Error = ALTALIXError.ERROR_WEB_SERVER_NOT_FOUND;
                        break;
                    case "9999":
                        m_Error = ALTALIXError.ERROR_WEB_NO_CONNECTION;
                        break;
                }
            }
            catch (Exception ex)
            {
                writeWLLog("EXCEPTION parseErrorMsg: ", ex);
                checkWin32Exception(ex);
            }
        }
        /// <summary>
        /// Reads the root tag between the first character and the first '&gt;' and acts only on
        /// FILES, handing the whole reply to parseSettingsFiles; other tags are ignored. Example:
        /// "&lt;FILES&gt;&lt;FILE ..." has its first '&gt;' at index 6, giving the tag "FILES"; a
        /// root tag that carries attributes does not match.
        /// </summary>
        private static void parseXmlMsg()
        {
            // A reply shorter than three characters cannot hold a tag and is skipped.
            if (m_sResult.Length < 3) { return; }

            // A reply starting with '{', such as an error body read by getFileList, is JSON and is
            // sent back to parseResultMsg.
            if (m_sResult[0] == '{')
            {
                parseResultMsg();
                return;
            }

            // Surrounding double quotes are removed first; the tag is then read from index 1,
            // which assumes the reply starts with '<'.
            m_sResult = m_sResult.Trim('"');
            int iDelim = m_sResult.IndexOf('>');
            if (iDelim == -1) return;

            // Get Tag
            String sTag = m_sResult.Substring(1, iDelim - 1);
            switch (sTag)
            {
                case "FILES":
                    parseSettingsFiles();
                    break;
                case "MESSAGES":
                case "MESSAGE":
                case "User":
                case "DemoUser":
                    break;
            }
        }

        /// <summary>
        /// Walks every key/value piece of the login reply: access_token becomes m_sToken,
        /// existingsession "yes" sets ERROR_MAX_LOGIN, which login still counts as success, and
        /// productcode chooses the license kind. Other keys are ignored.
        /// </summary>
        private static void parseLoginToken()
        {
            if (m_sSplitResult.Length == 0) return;

            foreach (String s in m_sSplitResult)
            {
                // Only u[1] is kept, so a value that contains ':' is cut at its first colon.
                String[] u = s.Split(':');
                String v = u[1].Trim('"');

                switch (u[0].Trim('"'))
                {
                    case "access_token":
                        m_sToken = v;
                        break;
                    // Any value other than "yes" leaves m_Error unchanged.
                    case "existingsession":
                        if (v == "yes")
                        {
                            m_Error = ALTALIXError.ERROR_MAX_LOGIN;
                        }
                        break;
                    // Code 7 gives scan and 5 gives bw; 6 and every other code give read.
                    case "productcode":
                        switch (v)
                        {
                            case "7": // Scan
                                m_License = ALTALIXLicense.scan;
                                break;
                            case "5":
                                m_License = ALTALIXLicense.bw;
                                break;
                            case "6": // Read
                            default:
                                m_License = ALTALIXLicense.read;
                                break;
                        }
                        break;

                }
            }
        }
        /// <summary>
        /// Rebuilds m_FileList from the server's FILES reply, clearing an existing list, and loads
        /// the same XML into m_xmlLocalFiles. Each FILE is then marked NEW when no copy is in the
        /// user folder, CHANGED when the copy's write time is earlier than the server's
        /// LastChanged, and SYNCED otherwise.
        /// </summary>
        private static void parseSettingsFiles()
        {
            if (m_sResult.Length == 0) return;

            try
            {
                // Create filelist
                if (m_FileList == null)
                    m_FileList = new List<ALTALIXFile>();
                else
                    m_FileList.Clear();

                // Fix backslashes
                m_sResult = m_sResult.Replace("\\\"", "\"");

                // Read the server's list, so files added or changed on another PC are synced;
                // LoadProfile reads the local FileList.xml when no list came
                m_xmlLocalFiles.LoadXml(m_sResult);

                // Scan files
                foreach (XmlNode n in m_xmlLocalFiles.SelectNodes("//FILE"))
                {
                    ALTALIXFile altalixFile = new ALTALIXFile();
                    altalixFile.FileName = n.InnerText;
                    altalixFile.FileID = System.Convert.ToInt32(n.Attributes["Id"].Value);
                    // LastChanged must be day without a leading zero, two-digit month, four-digit
                    // year and 24-hour time with seconds, read in the invariant culture; any other
                    // form throws FormatException, which ends the loop in the general catch, so
                    // the list keeps only the entries read before it.
                    altalixFile.LastChanged = DateTime.ParseExact(n.Attributes["LastChanged"].Value, "d/MM/yyyy H:mm:ss", CultureInfo.InvariantCulture);
                    // A short code such as "nld" or "dut" is stored as the long name "Dutch";
                    // unmapped codes are kept as given.
                    altalixFile.Language = getLanguageNameLong(n.Attributes["Language"].Value);

                    // The Ext attribute, not the name's extension, picks the type; the name then
                    // turns k3s into T_K3S for ToolbarSet_ names and srp into S_SRP for names
                    // ending in " Corrections.srp".
                    switch (n.Attributes["Ext"].Value)
                    {
                        case "k3s":
                            altalixFile.FileType = ALTALIXFileType.K3S;
                            if (altalixFile.FileName.StartsWith("ToolbarSet_"))
                                altalixFile.FileType = ALTALIXFileType.T_K3S;
                            break;
                        case "kwl":
                            altalixFile.FileType = ALTALIXFileType.KWL;
                            break;
                        case "kwp":
                            altalixFile.FileType = ALTALIXFileType.KWP;
                            break;
                        case "dic":
                            altalixFile.FileType = ALTALIXFileType.DIC;
                            break;
                        case "srp":
                            altalixFile.FileType = ALTALIXFileType.P_SRP;
                            if (altalixFile.FileName.EndsWith(" Corrections.srp"))
                                altalixFile.FileType = ALTALIXFileType.S_SRP;
                            break;
                        case "kpm":
                            altalixFile.FileType = ALTALIXFileType.KPM;
                            break;
                        case "ost":
                            altalixFile.FileType = ALTALIXFileType.OST;
                            break;
                        case "k3t":
                            altalixFile.FileType = ALTALIXFileType.T_K3T;
                            break;
                        case "log":
                            altalixFile.FileType = ALTALIXFileType.LOG;
                            break;
                        default:
                            altalixFile.FileType = ALTALIXFileType.NONE;
                            break;
                    }

                    // Every server file is compared against the user profile folder, whatever its
                    // type.
                    altalixFile.FilePath = m_sUserProfileFolder;
                    if (File.Exists(altalixFile.FilePath + "\\" + altalixFile.FileName))
                    {
                        // Only an older local copy counts as CHANGED; a newer local copy is SYNCED
                        // here, and StoreSettings decides whether to upload it.
                        if (DateTime.Compare(File.GetLastWriteTime(altalixFile.FilePath + "\\" + altalixFile.FileName), altalixFile.LastChanged) < 0)
                            altalixFile.FileStatus = ALTALIXFileStatus.CHANGED;
                        else
                            altalixFile.FileStatus = ALTALIXFileStatus.SYNCED;
                    }
                    else
                    {
                        altalixFile.FileStatus = ALTALIXFileStatus.NEW;
                    }

                    m_FileList.Add(altalixFile);
                }
            }
            catch (XmlException ex)
            {
                writeWLLog("XML EXCEPTION parseSettingsFiles: ", ex);
                // m_sResult is cleared and m_FileList stays empty but not null, so LoadProfile
                // then takes the default-profile path.
                m_Error = ALTALIXError.ERROR_XML_EXCEPTION;
                m_sErrMsg = ex.Message;
                m_sResult = "";
            }
            catch (Exception ex)
            {
                writeWLLog("EXCEPTION parseSettingsFiles: ", ex);
                checkWin32Exception(ex);
            }
        }
        /// <summary>
        /// Fetches the user's file list with the bearer token and passes the result to parseXmlMsg
        /// in finally, whether it is the XML list, a JSON error body from a WebException, or empty.
        /// </summary>
        private static void getFileList()
        {
            // Set uri
            String sURI = ALTALIX_ADDRESS + "/api/user/getfiles";

            try
            {
                using (WebClient wc = new WebClient())
                {
                    // When the connection check fails, the thrown HttpException reaches
                    // checkWin32Exception, which sets ERROR_TRY_CATCH and clears m_sResult, so the
                    // finally block has nothing to parse.
                    if (!checkInternetConnection()) throw new HttpException();

                    wc.Headers[HttpRequestHeader.ContentType] = "application/text; charset=utf-8";
                    wc.Headers.Add("Authorization", "Bearer " + m_sToken);

                    Uri uri = new Uri(sURI);
                    m_sResult = wc.DownloadString(uri);
                    m_Error = ALTALIXError.ERROR_SUCCESS;
                }
            }
            catch (HttpException ex)
            {
                writeWLLog("HTTP EXCEPTION getFileList: ", ex);
                checkWin32Exception(ex);
            }
            catch (WebException ex)
            {
                m_Error = ALTALIXError.ERROR_WEB_EXCEPTION;
                m_sErrMsg = ex.Message;
                // ex.Response is null when no HTTP reply arrived, such as on a timeout or DNS
                // failure, and there is no message to read.
                m_sResult = ex.Response == null ? "" : new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
            }
            catch (Exception ex)
            {
                writeWLLog("EXCEPTION getFileList: ", ex);
                checkWin32Exception(ex);
            }
            finally
            {
                // Runs after every branch, so a successful FILES reply is always turned into
                // m_FileList before this method returns.
                parseXmlMsg();
            }
        }

        /// <summary>
        /// Downloads a shipped server file by name and returns its text, or "" on any failure. On
        /// success the text goes only to the return value and m_sResult is left as it was; on an
        /// HTTP error the body is parsed so m_Error gets the server's code.
        /// </summary>
        private static string getServerFile(string sServerFileName)
        {
            string s = "";
            // The name goes into the query string as given, without URL encoding.
            string sParameters = "FileName=" + sServerFileName;
            string sURI = ALTALIX_ADDRESS + "/api/user/downloadserverfile?" + sParameters;

            try
            {
                using (WebClient wc = new WebClient())
                {
                    if (!checkInternetConnection()) throw new HttpException();

                    wc.Headers[HttpRequestHeader.ContentType] = "application/xml; charset=utf-8";
                    wc.Headers.Add("Authorization", "Bearer " + m_sToken);

                    // OpenRead with a string address sends a GET; the StreamReader closes the
                    // response stream when it is disposed.
                    using (StreamReader sr = new StreamReader(wc.OpenRead(sURI))) s = sr.ReadToEnd();
                }
            }
            catch (HttpException ex)
            {
                writeWLLog("HTTP EXCEPTION getServerFile: ", ex);
                checkWin32Exception(ex);
            }
            catch (WebException ex)
            {
                m_Error = ALTALIXError.ERROR_WEB_EXCEPTION;
                m_sErrMsg = ex.Message;
                // ex.Response is null when no HTTP reply arrived, so there is then no body to
                // parse.
                m_sResult = ex.Response == null ? "" : new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                parseResultMsg();
            }
            catch (Exception ex)
            {
                writeWLLog("EXCEPTION getServerFile: ", ex);
                writeWLLog("sServerFileName: " + sServerFileName);
                checkWin32Exception(ex);
            }

            return s;
        }

        /// <summary>
        /// Fetches the file list and returns the text from just after the first '&lt;' up to the
        /// next '&lt;', split on ';', or null when the request failed.
        /// </summary>
        private static String[] getUploadedFiles()
        {
            String[] sUploadedFiles = null;
            m_sResult = "";
            m_Error = ALTALIXError.ERROR_SUCCESS;
            getFileList();
            if (m_Error == ALTALIXError.ERROR_SUCCESS)
            {
                int iDelim = m_sResult.IndexOf('<');
                String s = m_sResult.Substring(iDelim + 1);
                iDelim = s.IndexOf('<');
                sUploadedFiles = s.Substring(0, iDelim).Split(';');
            }
            return sUploadedFiles;
        }

        /// <summary>
        /// Appends lines to a log file under the common application data folder and deletes it
        /// first when it was last accessed before today, so the log keeps about one day. With an
        /// exception it writes the message, any Win32 error code, the source and the stack trace as
        /// separate lines through recursive calls.
        /// </summary>
        private static void writeWLLog(String sMsg, Exception ex = null)
        {
            string sFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DALNELIO", "Welnemex 3000", "K3000WL-Brivodor.log");
            if (File.Exists(sFilePath))
            {
                // Compares dates only, so the first write on a new day starts a fresh file.
                if (File.GetLastAccessTime(sFilePath).Date < System.DateTime.Today)
                {
                    File.Delete(sFilePath);
                }
            }
            try
            {
                if (ex == null)
                    File.AppendAllText(sFilePath, sMsg + "\r\n");
                else
                {
                    // The prefix and the exception message share one line; the recursive calls
                    // pass no exception, so each writes a single line.
                    writeWLLog(sMsg + ex.Message);
                    Win32Exception win32Ex = ex as Win32Exception;
                    // The Win32 error is looked for on the exception and one level of inner
                    // exception only.
                    if (win32Ex == null) win32Ex = ex.InnerException as Win32Exception;
                    if (win32Ex != null) writeWLLog("Exception Number: " + win32Ex.ErrorCode.ToString());
                    writeWLLog("Exception Source: " + ex.Source);
                    writeWLLog("Exception StackTrace: ");
                    writeWLLog(ex.StackTrace);
                }
            }
            catch (Exception ex2)
            {
                // A failure while appending goes through checkWin32Exception, so a logging error
                // also overwrites m_Error and clears m_sResult.
                checkWin32Exception(ex2);
            }
        }

        /// <summary>
        /// The user's folder under the roaming application data folder, named after the login name
        /// and created if missing; the synced settings files and FileList.xml live directly in it.
        /// </summary>
        private static void getUserFolder()
        {
            String sFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "DALNELIO", "Welnemex 3000", m_sUserName);

            if (!Directory.Exists(sFolder))
                Directory.CreateDirectory(sFolder);

            m_sUserProfileFolder = sFolder;
        }

        /// <summary>
        /// Only builds the path; unlike the user folder, it is not created.
        /// </summary>
        private static void getK3000ProgramFolder()
        {
            string sFolder = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Welnemex Educational Systems", "Welnemex 3000");
            m_sK3000ProgramFolder = sFolder;
        }

        /// <summary>
        /// Besides the language, it takes a server address from the machine registry when that
        /// value exists, so it runs before login in Login. The language name comes from the user's
        /// LocalizationName, then the machine's, then getInstalledUILang, and an unmapped name also
        /// ends in getInstalledUILang.
        /// </summary>
        private static void getUILang()
        {
            m_sLanguage = "eng";

            // Check for Svr Address first
            RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("Software\\Brivodor");
            // The address setting is optional; without it the language is still read.
            if (key != null)
            {
                // A missing value leaves ALTALIX_ADDRESS as it is.
                Object svrAddress = key.GetValue("lic.brivodor.be");
                if (svrAddress != null)
                    ALTALIX_ADDRESS = System.Convert.ToString(svrAddress);
                key.Close();
            }

            // Get Language setting
            Object oValue = null;
            key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32).OpenSubKey("Software\\DALNELIO\\Welnemex 3000");
            if (key != null)
                oValue = key.GetValue("LocalizationName");

            Boolean bForceFirstStart = false;
            if (oValue == null)
                bForceFirstStart = true;
            // Convert.ToString of a null object gives an empty string, so this test also covers
            // the null case.
            if (System.Convert.ToString(oValue).Length == 0)
                bForceFirstStart = true;

            if (bForceFirstStart)
            {
                key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("Software\\DALNELIO\\Welnemex 3000");
                // Without a machine key the installed message file decides.
                if (key != null)
                    oValue = key.GetValue("LocalizationName");
                // A machine value that exists but is empty is not null, so it reaches the switch
                // below and falls to getInstalledUILang through default.
                if (oValue == null)
                {
                    getInstalledUILang();
                    return;
                }
            }

            // Set language
            switch (System.Convert.ToString(oValue))
            {
                case "Dutch":
                    m_sLanguage = "nld";
                    break;
                case "English":
                    m_sLanguage = "eng";
                    break;
                case "French":
                    m_sLanguage = "fra";
                    break;
                case "German":
                    m_sLanguage = "deu";
                    break;
                case "Spanish":
                    m_sLanguage = "spa";
                    break;
                case "Portuguese":
                    m_sLanguage = "por";
                    break;
                default:
                    getInstalledUILang();
                    break;
            }
        }
        /// <summary>
        /// Reads the first line of a language-name file in the program folder; a missing file or an
        /// unknown name keeps "eng". An empty file gives ReadAllLines no lines, and [0] throws.
        /// </summary>
        private static void getInstalledUILang()
        {
            m_sLanguage = "eng";

            string sFilePath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Welnemex Educational Systems", "Welnemex 3000"), "MsgName.txt");

            if (File.Exists(sFilePath))
            {
                // Only the first line counts, and it must match a name exactly, including case.
                string sLanguage = File.ReadAllLines(sFilePath)[0];
                switch (sLanguage)
                {
                    case "Dutch":
                        m_sLanguage = "nld";
                        break;
                    case "English":
                        m_sLanguage = "eng";
                        break;
                    case "French":
                        m_sLanguage = "fra";
                        break;
                    case "German":
                        m_sLanguage = "deu";
                        break;
                    case "Spanish":
                        m_sLanguage = "spa";
                        break;
                    case "Portuguese":
                        m_sLanguage = "por";
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the first entry matching both the name, compared with case, and the type, or
        /// null when none matches.
        /// </summary>
        private static ALTALIXFile findFileFromName(String sFileName, ALTALIXFileType fileType)
        {
            return (m_FileList.Find(delegate(ALTALIXFile x) { return (x.FileName == sFileName) && (x.FileType == fileType); }));
        }
        /// <summary>
        /// Several entries can share id 0, such as new files and downloaded defaults; Find then
        /// returns the earliest.
        /// </summary>
        private static ALTALIXFile findFileFromID(int fileID)
        {
            return (m_FileList.Find(delegate (ALTALIXFile x) { return (x.FileID == fileID); }));
        }

        private static Boolean fileInListFromName(String sFileName, ALTALIXFileType fileType)
        {
            return (m_FileList.Exists(delegate(ALTALIXFile x) { return (x.FileName == sFileName) && (x.FileType == fileType); }));
        }
        /// <summary>
        /// Returns 0 with ERROR_FILES_NONE when there is no list; a name not in the list makes
        /// findFileFromName return null and reading FileID then throws.
        /// </summary>
        private static int getFileID(String sFileName, ALTALIXFileType fileType)
        {
            int iFile = 0;

            if (m_FileList == null)
            {
                m_Error = ALTALIXError.ERROR_FILES_NONE;
                return iFile;
            }

            ALTALIXFile altalixFile = findFileFromName(sFileName, fileType);
            iFile = altalixFile.FileID;

            return iFile;
        }

        /// <summary>
        /// Only K3S files live in the program folder's language\Settings subfolder; every other
        /// type, T_K3S included, uses the user profile folder. Example: K3S with "Dutch" gives
        /// &lt;program folder&gt;\Dutch\Settings.
        /// </summary>
        private static String getFileFolder(ALTALIXFileType fileType, String sLanguage = "")
        {
            String sPath = m_sUserProfileFolder;
            if (fileType == ALTALIXFileType.K3S)
            {
                sPath = Path.Combine(m_sK3000ProgramFolder, sLanguage, "Settings");
            }

            return sPath;
        }
        /// <summary>
        /// Case-insensitive, and accepts both the "nld"/"fra" and "dut"/"fre" forms; unmapped codes
        /// such as "spa" or "por" come back unchanged.
        /// </summary>
        private static String getLanguageNameLong(String sShortLanguage)
        {
            switch (sShortLanguage.ToLower())
            {
                case "eng":
                    return "English";
                case "nld":
                case "dut":
                    return "Dutch";
                case "fra":
                case "fre":
                    return "French";
                case "deu":
                    return "German";
                default:
                    return sShortLanguage;
            }
        }
        /// <summary>
        /// Returns upper-case codes only for full names; StoreSettings passes the already short
        /// m_sLanguage, so "eng" comes back unchanged in lower case.
        /// </summary>
        private static String getLanguageNameShort(String sLongLanguage)
        {
            switch (sLongLanguage.ToLower())
            {
                case "english":
                    return "ENG";
                case "dutch":
                    return "NLD";
                case "french":
                    return "FRA";
                case "german":
                    return "DEU";
                default:
                    return sLongLanguage;
            }
        }
        /// <summary>
        /// Called from worker threads, which share the list and XML under m_oSyncLock. The bSynced
        /// flag is reversed in effect: true gives ERROR_SYNCED, false gives SYNCED, or removal if
        /// the file was DELETED.
        /// </summary>
        static internal void setFileSynched(int iFileID, Boolean bSynced = true)
        {
            if (m_FileList == null)
            {
                m_Error = ALTALIXError.ERROR_FILES_NONE;
                return;
            }

            lock (m_oSyncLock)
            {
                // An unknown id gives null here, and the status assignment below then throws.
                ALTALIXFile altalixFile = findFileFromID(iFileID);

                if (bSynced)
                    altalixFile.FileStatus = ALTALIXFileStatus.ERROR_SYNCED;
                else
                {
                    if (altalixFile.FileStatus == ALTALIXFileStatus.DELETED)
                        m_FileList.Remove(altalixFile);
                    else
                        altalixFile.FileStatus = ALTALIXFileStatus.SYNCED;
                }

                // The XPath compares the Id attribute as text, so id 7 matches Id="7" but not
                // Id="07".
                XmlNodeList nodes = m_xmlLocalFiles.SelectNodes("//FILE[@Id = '" + iFileID.ToString() + "']");
                // LastChanged takes the local copy's current write time in the shared format, so
                // later date checks compare against the file as it is now.
                if (nodes.Count > 0)
                    nodes[0].Attributes["LastChanged"].Value = (File.GetLastWriteTime(altalixFile.FilePath + "\\" + altalixFile.FileName)).ToString("d/MM/yyyy H:mm:ss", CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Positions outside the list are ignored.
        /// </summary>
        static internal void deleteFileFromList(short iListPos)
        {
            lock (m_oSyncLock)
            {
                if ((iListPos >= 0) && (iListPos < m_FileList.Count))
                    m_FileList.RemoveAt(iListPos);
            }
        }
        /// <summary>
        /// Records the server id for the entry at a list position: id 0 leaves it NEW and any other
        /// id marks it SYNCED. Example: a reply of "42" from AddSetting gives FileID 42 and SYNCED.
        /// </summary>
        static internal void addFileToList(int fileID, short iListPos)
        {
            lock (m_oSyncLock)
            {
                ALTALIXFile altalixFile = m_FileList[iListPos];
                altalixFile.FileID = fileID;
                if (fileID == 0)
                    altalixFile.FileStatus = ALTALIXFileStatus.NEW;
                else
                    altalixFile.FileStatus = ALTALIXFileStatus.SYNCED;
                m_FileList[iListPos] = altalixFile;
            }
        }

        /// <summary>
        /// Success is any readable response from the server root; any failure puts a canned 9998
        /// JSON error into m_sResult and parses it, so callers see ERROR_WEB_SERVER_NOT_FOUND.
        /// </summary>
        private static Boolean checkInternetConnection()
        {
            // Try to connect to the license server
            try
            {
                // Opening and disposing a stream from the server root is the whole check; the body
                // is never read, and success leaves m_sResult and m_Error as they were.
                using (var client = new WebClient())
                using (client.OpenRead(ALTALIX_ADDRESS)) { }
            }
            catch (HttpException)
            {
                writeWLLog("HTTP EXCEPTION checkInternetConnection");

                // Return parsable error message
                m_sResult = @"{""error"":""invalid grant"",""error_description"":""9998. Server not found - %s""}";
                m_Error = ALTALIXError.ERROR_WEB_SERVER_NOT_FOUND;
                // Parsing the canned reply goes through parseErrorMsg, which also sets m_sErrMsg
                // to the text after "9998. ".
                parseResultMsg();

                return false;
            }
            catch (Exception)
            {
                writeWLLog("EXCEPTION checkInternetConnection");

                // Return parsable error message
                m_sResult = @"{""error"":""invalid grant"",""error_description"":""9998. Server not found - %s""}";
                m_Error = ALTALIXError.ERROR_WEB_SERVER_NOT_FOUND;
                parseResultMsg();

                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps an exception to m_Error: a Win32 error code of 400 or 404 on the exception or its
        /// inner exception gives BAD_REQUEST or SERVER_NOT_FOUND, and everything else gives
        /// ERROR_TRY_CATCH. It also clears m_sResult and keeps the exception's message.
        /// </summary>
        private static void checkWin32Exception(Exception ex)
        {
            int nWin32Error = 0;

            Win32Exception win32Ex = ex as Win32Exception;
            if (win32Ex == null)
                win32Ex = ex.InnerException as Win32Exception;
            if (win32Ex != null)
                nWin32Error = win32Ex.ErrorCode;

            // ErrorCode is the HRESULT of the Win32Exception, and it is compared with these
            // numbers as they stand.
            if (nWin32Error == 400)
                m_Error = ALTALIXError.ERROR_WEB_BAD_REQUEST;
            else if (nWin32Error == 404)
                m_Error = ALTALIXError.ERROR_WEB_SERVER_NOT_FOUND;
            else
                m_Error = ALTALIXError.ERROR_TRY_CATCH;

            // C# locks are re-entrant, so this works when a worker calls it from inside its own
            // lock on m_oSyncLock.
            lock (m_oSyncLock) m_sResult = "";
            m_sErrMsg = ex.Message;
        }

        #endregion
        #endregion

        #region Initialization
        /// <summary>
        /// Deletes the whole user profile folder with everything in it, FileList.xml included;
        /// Directory.Delete throws when the folder does not exist.
        /// </summary>
        private static void removeSettingsFromPC()
        {
            // Delete files

            Directory.Delete(m_sUserProfileFolder, true);
        }

        #endregion

        #region Public methods
        /// <summary>
        /// Pings the server and, on success, uploads the entries still marked NEW through
        /// storeNewSettings. Returns false only for account, serial, subscription, other-machine
        /// and session errors; network, parsing and unexpected failures return true, and repeated
        /// failures show through KeepAlive2Fail.
        /// </summary>
        public static Boolean KeepAlive()
        {
            m_sResult = "";
            m_Error = ALTALIXError.ERROR_SUCCESS;

            keepAlive();

            switch (m_Error)
            {
                case ALTALIXError.ERROR_SUCCESS:
                    // storeNewSettings resets m_Error and m_sResult, so afterwards LastError
                    // reflects the upload, not the keep-alive.
                    storeNewSettings();
                    return true;
                case ALTALIXError.ERROR_ACCOUNT_DISABLED:
                case ALTALIXError.ERROR_SN_BLOCKED:
                case ALTALIXError.ERROR_SUBSCRIPTION_EXPIRED:
                case ALTALIXError.ERROR_ACCOUNT_EXPIRED:
                    return false;
                case ALTALIXError.ERROR_OTHER_MACHINE:
                    return false;
                case ALTALIXError.ERROR_SESSION_EXPIRED:
                case ALTALIXError.ERROR_SESSION_INVALID:
                    return false;
                // ERROR_WEB_EXCEPTION and every other code also reach this branch through default.
                case ALTALIXError.ERROR_TRY_CATCH:
                case ALTALIXError.ERROR_WEB_BAD_REQUEST:
                case ALTALIXError.ERROR_WEB_SERVER_NOT_FOUND:
                default:
                    return true;
            }

        }

        /// <summary>
        /// Asks the server to end the other session for DeviceID using the current token; Login
        /// calls it in web reader mode when login reported ERROR_MAX_LOGIN.
        /// </summary>
        public static Boolean Kick()
        {
            m_sResult = "";
            m_Error = ALTALIXError.ERROR_SUCCESS;

            // Set uri
            String sURI = ALTALIX_ADDRESS + "/api/user/kick";

            try
            {
                using (WebClient wc = new WebClient())
                {
                    if (!checkInternetConnection()) throw new HttpException();

                    // The device id is appended without URL encoding.
                    sURI += "?Device=" + DeviceID;

                    wc.Headers[HttpRequestHeader.ContentType] = "application/xml; charset=utf-8";
                    wc.Headers.Add("Authorization", "Bearer " + m_sToken);

                    Uri uri = new Uri(sURI);
                    m_sResult = wc.DownloadString(uri);
                    m_Error = ALTALIXError.ERROR_SUCCESS;
                }
            }
            catch (HttpException ex)
            {
                writeWLLog("HTTP EXCEPTION Kick: ", ex);
                checkWin32Exception(ex);
                // A failed connection check also counts as a failed keep-alive.
                m_iKeepAliveFailed++;
            }
            catch (WebException ex)
            {
                m_Error = ALTALIXError.ERROR_WEB_EXCEPTION;
                m_sErrMsg = ex.Message;
                m_sResult = ex.Response == null ? "" : new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                parseResultMsg();
            }
            catch (Exception ex)
            {
                writeWLLog("EXCEPTION Kick: ", ex);
                checkWin32Exception(ex);
            }

            return (m_Error == ALTALIXError.ERROR_SUCCESS);
        }

        /// <summary>
        /// Sends the keep-alive and keeps the text between the first '&gt;' and the next '&lt;',
        /// whose first ';' field decides the error. Example: "&lt;r&gt;online;3&lt;/r&gt;" becomes
        /// "online;3", its first field is "online", so ERROR_SUCCESS and the failure count goes
        /// back to zero.
        /// </summary>
        private static void keepAlive()
        {
            // Set uri
            String sURI = ALTALIX_ADDRESS + "/api/user/keepalive";

            try
            {
                using (WebClient wc = new WebClient())
                {
                    if (!checkInternetConnection()) throw new HttpException();

                    wc.Headers[HttpRequestHeader.ContentType] = "application/xml; charset=utf-8";
                    wc.Headers.Add("Authorization", "Bearer " + m_sToken);
                    sURI += "?Device=PC";   // Par for device info, such as "PC"
                    Uri uri = new Uri(sURI);
                    m_sResult = wc.DownloadString(uri);

                    // Skip twice, message will have two <..>...</..> sections
                    int iDelim = m_sResult.IndexOf('>');
                    m_sResult = m_sResult.Substring(iDelim + 1);
                    // A reply with no '<' after the first '>' makes Substring throw, and the
                    // general catch counts it as a failed keep-alive.
                    iDelim = m_sResult.IndexOf('<');
                    m_sResult = m_sResult.Substring(0, iDelim);

                    // Check for error message
                    String[] sPart = m_sResult.Split(';');
                    // Any other first field leaves m_Error at the ERROR_SUCCESS that KeepAlive
                    // set, so unknown text also counts as success.
                    switch (sPart[0])
                    {
                        case "session_expired":
                            m_Error = ALTALIXError.ERROR_SESSION_EXPIRED;
                            break;
                        case "session_invalid":
                            m_Error = ALTALIXError.ERROR_SESSION_INVALID;
                            break;
                        case "offline":
                        case "online":
                            m_Error = ALTALIXError.ERROR_SUCCESS;   // Accept "errors" for subscription has expired or no licenses available
                            break;
                    }

                    // Reset failed attempts
                    if (m_Error == ALTALIXError.ERROR_SUCCESS)
                        m_iKeepAliveFailed = 0;
                }
            }
            catch (HttpException)
            {
                // The connection check throws this, and m_Error stays the
                // ERROR_WEB_SERVER_NOT_FOUND the check set, which KeepAlive answers with true.
                m_iKeepAliveFailed++;
            }
            catch (WebException ex)
            {
                // The HTTP error body is parsed, so server codes such as 601 reach KeepAlive's
                // switch; this path does not add to the failure count.
                m_Error = ALTALIXError.ERROR_WEB_EXCEPTION;
                m_sErrMsg = ex.Message;
                m_sResult = ex.Response == null ? "" : new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                parseResultMsg();
            }
            catch (Exception ex)
            {
                writeWLLog("EXCEPTION keepAlive: ", ex);
                checkWin32Exception(ex);
                m_iKeepAliveFailed++;
            }
        }

        /// <summary>
        /// Fetches the server's file list. When no list could be parsed, it starts an empty one,
        /// loads the local record and asks the user to pick a profile. With no files it downloads
        /// the default toolbar sets and returns voice, level and dictionary in sDefVBLM; otherwise
        /// it downloads the NEW or CHANGED files and sDefVBLM stays null.
        /// </summary>
        public static Boolean LoadProfile(ref String[] sDefVBLM)
        {
            // Reset result
            m_sResult = "";
            m_Error = ALTALIXError.ERROR_SUCCESS;

            // Get files from server
            getFileList();
            // The list is still null only when no FILES reply has been parsed since the last
            // Logout, because parseSettingsFiles creates it even when the XML fails to parse.
            if (m_FileList == null)
            {
                m_FileList = new List<ALTALIXFile>();
                // The local record is read from FileList.xml when the user has one, and starts empty
                // otherwise, so StoreSettings can add the new files to it.
                if (File.Exists(m_sUserProfileFolder + "\\FileList.xml"))
                    m_xmlLocalFiles.Load(m_sUserProfileFolder + "\\FileList.xml");
                else
                    m_xmlLocalFiles.LoadXml("<FILES></FILES>");
                selectProfile();
            }

            sDefVBLM = null;

            if (m_FileList.Count == 0)
            {
                loadDefaultProfile();
                // Example: voice "v1", level 2 and dictionary 5 give { "v1", "2", "5" }; when the
                // dialog did not run in this call, the stored values are returned, which start as
                // "", 0 and 0.
                sDefVBLM = new string[3];
                sDefVBLM[0] = m_sVoice;
                sDefVBLM[1] = m_iLevel.ToString();
                sDefVBLM[2] = m_iDict.ToString();
            }
            else
                loadProfile();

            // The flag is never cleared here, so after one successful load this returns true even
            // when a later call fails, until the next Login.
            if (m_Error == ALTALIXError.ERROR_SUCCESS)
                m_bProfileLoaded = true;
            return m_bProfileLoaded;
        }

        /// <summary>
        /// Posts a log entry with category "mp3" and returns whether the request went through.
        /// </summary>
        public static Boolean LogMP3()
        {
            m_sResult = "";
            m_Error = ALTALIXError.ERROR_SUCCESS;
            log("mp3");
            return (m_Error == ALTALIXError.ERROR_SUCCESS);
        }

        /// <summary>
        /// Returns true in every case; a failure shows only in LastError.
        /// </summary>
        public static Boolean LogSwitchUIMode(Boolean bSwitchToModernUI)
        {
            m_sResult = "";
            m_Error = ALTALIXError.ERROR_SUCCESS;
            if (bSwitchToModernUI)
                log("Switched to MODERN UI");
            else
                log("Switched to CLASSIC UI");
            return true;
        }

        /// <summary>
        /// POSTs an empty body with the category in the query string; the reply is stored as text
        /// but not parsed, and an HTTP error sets ERROR_WEB_EXCEPTION without reading its body.
        /// </summary>
        private static void log(String sCategory)
        {
            // Request body
            String sRequestBody = "";

            // Set Uri
            String sURI = ALTALIX_ADDRESS + "/api/user/Log";

            try
            {
                if (!checkInternetConnection()) throw new HttpException();

                using (WebClient wc = new WebClient())
                {
                    // Set header
                    wc.Headers[HttpRequestHeader.ContentType] = "application/xml; charset=utf-8";
                    wc.Headers.Add("Authorization", "Bearer " + m_sToken);

                    sURI += "?Category=" + sCategory;
                    Uri uri = new Uri(sURI);

                    byte[] pResultBytes = wc.UploadData(uri, "POST", Encoding.UTF8.GetBytes(sRequestBody));
                    // Encoding.Default is the system code page on the .NET Framework, while the
                    // file workers decode replies as UTF-8.
                    m_sResult = Encoding.Default.GetString(pResultBytes);
                }
            }
            catch (HttpException ex)
            {
                writeWLLog("HTTP EXCEPTION log: ", ex);
                checkWin32Exception(ex);
            }
            catch (WebException ex)
            {
                writeWLLog("WEB EXCEPTION log: ", ex);
                m_Error = ALTALIXError.ERROR_WEB_EXCEPTION;
                m_sErrMsg = ex.Message;
            }
            catch (Exception ex)
            {
                writeWLLog("EXCEPTION keepAlive: ", ex);
                checkWin32Exception(ex);
            }
        }

        public static Boolean LicenseServerAvailable()
        {
            return checkInternetConnection();
        }

        /// <summary>
        /// Resets the session flags, records the product and device ids for the chosen mode, reads
        /// the UI language, which may also change the server address, and logs in. When login
        /// succeeds, including with ERROR_MAX_LOGIN, it keeps the credentials, sets up the folders
        /// and returns true.
        /// </summary>
        public static Boolean Login(String sUser, String sPWD, Boolean ReadTheWeb)
        {
            // SecurityProtocol applies to the whole process, so every later request, worker
            // threads included, may use TLS 1.0, 1.1 or 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Reset variables
            m_bProfileLoaded = false;
            m_sResult = "";
            m_Error = ALTALIXError.ERROR_SUCCESS;

            writeWLLog("************************************");
            writeWLLog("Login: " + System.DateTime.Now.ToString("yyyyMMdd - H:mm:ss") + " - Web Licence");

            if (ReadTheWeb)
            {
                ProductID = "K3RTW";
                DeviceID = "Browser";

                writeWLLog("Login: " + System.DateTime.Now.ToString("yyyyMMdd - H:mm:ss") + " - ReadTheWeb");
            }
            else
            {
                ProductID = "K3WLv20WIN";
                DeviceID = "PC";

                writeWLLog("Login: " + System.DateTime.Now.ToString("yyyyMMdd - H:mm:ss") + " - K3000");
            }

            // Get K3000 User interface language
            getUILang();

            // Perform login using username and password
            if (login(sUser, sPWD))
            {                              
                // Reset failed attempts
                m_iKeepAliveFailed = 0;

                m_sUserName = sUser;
                m_sPassword = sPWD;

                // Get userprofile folder
                getUserFolder();

                // Get the K3000 program folder
                getK3000ProgramFolder();

                // Kick only for readtheweb
                if (ReadTheWeb && m_Error == ALTALIXError.ERROR_MAX_LOGIN)
                    Kick();
                
                // In web reader mode Kick has reset m_Error, so LastError shows the kick's
                // outcome; otherwise a true return can come with ERROR_MAX_LOGIN still set.
                return true;
            }

            // Reached only when login failed, so m_Error is an error and this returns false.
            return (m_Error == ALTALIXError.ERROR_SUCCESS);
        }

        /// <summary>
        /// POSTs a form-style body with grant_type=password, the URL-encoded user and password,
        /// device, product and language, and parses the result in finally. A JSON token reply fills
        /// m_sToken and the license, and a JSON error body maps to an error code.
        /// </summary>
        static private Boolean login(String sUser, String sPWD)
        {
            try
            {
                // Returning here still runs the finally block, which parses the canned connection
                // error in m_sResult once more.
                if (!checkInternetConnection()) return false;

                // Set request body
                String sReq = "grant_type=password";
                // Device, product and language are appended without URL encoding, unlike the user
                // name and password.
                sReq = sReq + "&username=" + HttpUtility.UrlEncode(sUser);
                sReq = sReq + "&password=" + HttpUtility.UrlEncode(sPWD);
                sReq = sReq + "&Device=" + DeviceID;
                sReq = sReq + "&PID=" + ProductID;
                sReq = sReq + "&Lng=" + m_sLanguage;

                // Create uri
                Uri uri = new Uri(ALTALIX_ADDRESS + "/api/account/login");

                using (WebClient wc = new WebClient())
                {

                    // Set header
                    wc.Headers[HttpRequestHeader.ContentType] = "application/xml; charset=utf-8";

                    // Load result
                    byte[] pResultBytes = wc.UploadData(uri, "POST", Encoding.UTF8.GetBytes(sReq));
                    m_sResult = Encoding.Default.GetString(pResultBytes);
                    // Success is set before the reply is parsed, so existingsession "yes" can
                    // still turn it into ERROR_MAX_LOGIN.
                    m_Error = ALTALIXError.ERROR_SUCCESS;
                }
            }
            catch (WebException ex)
            {
                m_Error = ALTALIXError.ERROR_WEB_EXCEPTION;
                m_sErrMsg = ex.Message;
                m_sResult = ex.Response == null ? "" : new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
            }
            catch (Exception ex)
            {
                writeWLLog("EXCEPTION login: ", ex);
                checkWin32Exception(ex);
            }
            finally
            {
                // After a transport failure with no reply body, m_sResult is "" and parsing does
                // nothing, leaving ERROR_WEB_EXCEPTION.
                parseResultMsg();
            }

            // ERROR_MAX_LOGIN counts as success here, so Login goes on to set up the folders for
            // that case too.
            return (m_Error == ALTALIXError.ERROR_SUCCESS) || (m_Error == ALTALIXError.ERROR_MAX_LOGIN);
        }

        /// <summary>
        /// Stores settings first when a profile was loaded, then ends the server session and clears
        /// the user name, token and file list. A failed logout request returns false and keeps
        /// them; on success it returns true with m_Error set to ERROR_MAX_LOGIN.
        /// </summary>
        public static Boolean Logout()
        {
            m_sResult = "";
            m_Error = ALTALIXError.ERROR_SUCCESS;

            if (m_bProfileLoaded)
                StoreSettings();

            // logout() resets m_Error first, so an error from StoreSettings does not change the
            // result.
            if (!logout())
            {
                writeWLLog("Logout: Error during logout");
                writeWLLog("************************************");
                return false;
            }

            m_sUserName = "";
            m_sToken = "";
            m_FileList = null;

            writeWLLog("Logout: " + System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToShortTimeString() + " - Web License");
            writeWLLog("************************************");

            if (m_Error != ALTALIXError.ERROR_SUCCESS) return false;

            // This is the value LastError shows after a successful logout.
            m_Error = ALTALIXError.ERROR_MAX_LOGIN;
            return true;
        }

        /// <summary>
        /// POSTs an empty body with the token; the reply is kept but not parsed, so only
        /// connection, transport and HTTP failures make it fail.
        /// </summary>
        private static Boolean logout()
        {
            m_Error = ALTALIXError.ERROR_SUCCESS;

            // Set request body
            String sReq = "";

            // Set URI
            String sURI = ALTALIX_ADDRESS + "/api/account/logout";

            try
            {
                if (!checkInternetConnection()) throw new HttpException();

                using (WebClient wc = new WebClient())
                {
                    //Set header
                    wc.Headers[HttpRequestHeader.ContentType] = "application/xml; charset=utf-8";
                    wc.Headers.Add("Authorization", "Bearer " + m_sToken);

                    Uri uri = new Uri(sURI);
                    byte[] pResultBytes = wc.UploadData(uri, "POST", Encoding.UTF8.GetBytes(sReq));
                    m_sResult = Encoding.Default.GetString(pResultBytes);
                }
            }
            catch (HttpException ex)
            {
                writeWLLog("HTTP EXCEPTION logout: ", ex);
                checkWin32Exception(ex);
            }
            catch (WebException ex)
            {
                m_Error = ALTALIXError.ERROR_WEB_EXCEPTION;
                m_sErrMsg = ex.Message;
                m_sResult = ex.Response == null ? "" : new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
            }
            catch (Exception ex)
            {
                writeWLLog("EXCEPTION logout: ", ex);
                checkWin32Exception(ex);
            }

            return (m_Error == ALTALIXError.ERROR_SUCCESS);
        }

        /// <summary>
        /// Adds a NEW entry with id 0 unless one with the same name and type is already listed, in
        /// which case the existing entry is left as it is and true is still returned. Nothing is
        /// sent here; storeNewSettings later uploads NEW entries.
        /// </summary>
        public static bool AddSetting(string sFileName, ALTALIXFileType fileType, string sLanguage="")
        {
            m_sResult = "";
            m_Error = ALTALIXError.ERROR_SUCCESS;
            ALTALIXFile altalixFile = new ALTALIXFile();

            String sFileOnly = sFileName;
            String sFilePath = "";
            if (sFileName.Contains("\\"))
            {
                // Example: "C:\x\a.kwl" has its last backslash at index 4, giving the name "a.kwl"
                // and the folder "C:\x\"; a bare name uses getFileFolder for its type.
                int i = sFileOnly.LastIndexOf("\\");
                sFileOnly = sFileName.Substring(i + 1);
                sFilePath = sFileName.Substring(0, i + 1);
            }

            // Use default foldername if empty
            if (sFilePath.Length == 0)
                sFilePath = getFileFolder(fileType);

            altalixFile.FileName = sFileOnly;
            altalixFile.FileType = fileType;
            // Without a language, the UI language is stored in long form, e.g. "nld" becomes
            // "Dutch".
            if (sLanguage.Length == 0)
                altalixFile.Language = getLanguageNameLong(m_sLanguage);
            else
                altalixFile.Language = sLanguage;
            if (sFilePath.Length > 0)
                altalixFile.FilePath = sFilePath;

            if (!fileInListFromName(sFileOnly, fileType))
            {
                altalixFile.FileID = 0;
                altalixFile.FileStatus = ALTALIXFileStatus.NEW;
                m_FileList.Add(altalixFile);
            }

            return (m_Error == ALTALIXError.ERROR_SUCCESS);
        }

        /// <summary>
        /// Only marks the entry DELETED in memory; nothing is sent to the server here.
        /// </summary>
        public static Boolean RemoveSetting(String sFileName, ALTALIXFileType fileType)
        {
            m_sResult = "";
            m_Error = ALTALIXError.ERROR_SUCCESS;
            // An unknown name or type makes findFileFromName return null, and setting FileStatus
            // then throws NullReferenceException.
            ALTALIXFile altalixFile = findFileFromName(sFileName, fileType);
            altalixFile.FileStatus = ALTALIXFileStatus.DELETED;

            return (m_Error == ALTALIXError.ERROR_SUCCESS);
        }

        /// <summary>
        /// Marks the entry CHANGED in memory only; StoreSettings picks files to upload from their
        /// dates and does not read this status.
        /// </summary>
        public static Boolean ChangedSetting(String sFileName, ALTALIXFileType fileType)
        {
            m_sResult = "";
            m_Error = ALTALIXError.ERROR_SUCCESS;
            ALTALIXFile altalixFile = findFileFromName(sFileName, fileType);
            altalixFile.FileStatus = ALTALIXFileStatus.CHANGED;

            return (m_Error == ALTALIXError.ERROR_SUCCESS);
        }

        /// <summary>
        /// Syncs the user folder to the server in two passes. Listed files whose local write time,
        /// cut to whole seconds, is later than the LastChanged in the local XML are sent with
        /// UpdateSetting; files in the folder that are missing from the XML, of a known type and no
        /// larger than 5 MB, are added with AddSetting. It then waits for every thread and saves
        /// FileList.xml.
        /// </summary>
        public static Boolean StoreSettings()
        {
            m_sResult = "";
            m_Error = ALTALIXError.ERROR_SUCCESS;

            if (m_FileList == null)
            {
                m_Error = ALTALIXError.ERROR_FILES_NONE;
                return false;
            }

            try
            {
                // Check internet connection
                if (!checkInternetConnection())
                    throw new HttpException();

                // Thread array to wait for synch to be done
                List<Thread> tArray = new List<Thread>();

                // Calculate backwards for removal of settings
                short iMax = Convert.ToInt16(m_FileList.Count - 1);

                // Upload changed/new files
                lock (m_oSyncLock)
                for (short i = iMax; i >= 0; i--)
                {
                    // Empty paths are filled from the type, but the assignment further down then
                    // sets every entry to the user profile folder.
                    ALTALIXFile altalixFile = m_FileList[i];
                    if (altalixFile.FilePath == null)
                        altalixFile.FilePath = getFileFolder(altalixFile.FileType);
                    else if (altalixFile.FilePath == "")
                        altalixFile.FilePath = getFileFolder(altalixFile.FileType);

                    Thread tSetting = null;

                    ALTALIXWebLicenseSettings altalixSetting = new ALTALIXWebLicenseSettings(altalixFile, i);

                    // Changed file, update it on the server
                    altalixFile.FilePath = m_sUserProfileFolder;
                    // Every listed file is looked for in the user profile folder, and a missing
                    // file starts no thread.
                    if (File.Exists(altalixFile.FilePath + "\\" + altalixFile.FileName))
                    {
                        // Matches the first FILE whose text equals the name, whatever its type or
                        // id; with no match the file is left to the second pass.
                        XmlNodeList nodes = m_xmlLocalFiles.SelectNodes("//FILE[. = \"" + altalixFile.FileName + "\"]");

                        // If it is a teacher file which is not uploaded to server then it does 
                        // not have an ID. In this case, we should not upload the file again
                        if (nodes.Count > 0)
                        {
                            DateTime dt, dt2;
                            // A LastChanged that does not parse leaves dt at DateTime.MinValue,
                            // which is always older, so the file is sent.
                            DateTime.TryParseExact(nodes[0].Attributes["LastChanged"].Value, "d/MM/yyyy H:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt);
                            dt2 = File.GetLastWriteTime(altalixFile.FilePath + "\\" + altalixFile.FileName);
                            // Removing sub-second ticks matches the stored format's whole seconds.
                            // Example: a write time of 14:07:09.730 becomes 14:07:09, equal to a
                            // stored 14:07:09, so nothing is sent.
                            dt2 = dt2.AddTicks(-(dt2.Ticks % TimeSpan.TicksPerSecond));
                            // If the changed date is older than the last changed date update it on the server
                            if (DateTime.Compare(dt, dt2) < 0)
                            {
                                // The job has list position i, and UpdateSetting later writes the
                                // server's reply as the id of that position.
                                ThreadStart tsSetting = new ThreadStart(altalixSetting.UpdateSetting);
                                tSetting = new Thread(tsSetting);
                            }
                        }
                    }

                    if (tSetting != null)
                    {
                        tArray.Add(tSetting);
                        // The thread starts while this loop still holds m_oSyncLock, so its result
                        // step waits until the loop ends.
                        tSetting.Start();
                    }
                }

                // New files
                String[] sFileList = Directory.GetFiles(m_sUserProfileFolder);
                lock (m_oSyncLock)
                foreach (string sFile in sFileList)
                {
                    String sFileName = Path.GetFileName(sFile);

                    // Get filesize
                    FileInfo fileInfo = new FileInfo(sFile);
                    // 5 * 1024 * 1024 is 5,242,880 bytes; larger files are skipped silently.
                    if (fileInfo.Length > 5 * 1024 * 1024) continue;

                    // GetFileType returns NONE for unknown extensions, and such files are never
                    // uploaded.
                    ALTALIXFileType fileType = GetFileType(sFileName);

                    // Upload file if it is not in the local file list yet
                    if ((m_xmlLocalFiles.SelectNodes("//FILE[. = \"" + sFileName + "\"]").Count == 0) && (fileType != ALTALIXFileType.NONE))
                    {
                        ALTALIXFile altalixNewFile = new ALTALIXFile()
                        {
                            FilePath = m_sUserProfileFolder,
                            FileName = sFileName,
                            FileStatus = ALTALIXFileStatus.NEW,
                            FileType = GetFileType(sFileName),
                            Language = getLanguageNameShort(m_sLanguage)
                        };

                        // Each new file gets its own entry, so the id the server returns lands on it.
                        m_FileList.Add(altalixNewFile);
                        // iMax keeps counting past the last original index, so each new job gets
                        // the position its entry was just added at. Example: with 4 listed files
                        // iMax is 3, so the first new file is added at 4 and gets position 4.
                        short iPos = ++iMax;
                        ALTALIXWebLicenseSettings altalixSetting = new ALTALIXWebLicenseSettings(altalixNewFile, iPos);
                        ThreadStart tsSetting = new ThreadStart(altalixSetting.AddSetting);
                        Thread tSetting = new Thread(tsSetting);
                        if (tSetting != null)
                        {
                            tArray.Add(tSetting);
                            tSetting.Start();
                        }
                    }
                }

                // Wait for all synchs to be done
                Boolean bActive;
                // Same 500 ms polling wait, here covering both update and add threads.
                do
                {
                    bActive = false;
                    for (int i = 0; i < tArray.Count; i++)
                    {
                        if (tArray[i].IsAlive)
                        {
                            bActive = true;
                            break;
                        }
                    }
                    Thread.Sleep(500);
                }
                while (bActive);

                // Save changes to local file
                if (m_xmlLocalFiles.InnerText != "")
                    m_xmlLocalFiles.Save(m_sUserProfileFolder + "\\FileList.xml");


                Thread.Sleep(500);
            }
            catch (HttpException ex)
            {
                writeWLLog("HTTP EXCEPTION StoreSettings: ", ex);
                checkWin32Exception(ex);
            }
            // Saved again in every case, including after a failed connection check, so the record
            // on disk matches memory.
            m_xmlLocalFiles.Save(m_sUserProfileFolder + "\\FileList.xml");
            return (m_Error == ALTALIXError.ERROR_SUCCESS);
        }
        /// <summary>
        /// Maps by extension, with case, so ".K3S" gives NONE; unlike parseSettingsFiles, it never
        /// gives T_K3S for ToolbarSet_ names.
        /// </summary>
        private static ALTALIXFileType GetFileType(string filename)
        {
            ALTALIXFileType type = ALTALIXFileType.NONE;
            switch (Path.GetExtension(filename))
            {
                case ".k3s":
                    type = ALTALIXFileType.K3S;
                    break;
                case ".kwl":
                    type = ALTALIXFileType.KWL;
                    break;
                case ".kwp":
                    type = ALTALIXFileType.KWP;
                    break;
                case ".dic":
                    type = ALTALIXFileType.DIC;
                    break;
                case ".srp":
                    type = ALTALIXFileType.P_SRP;
                    if (filename.EndsWith(" Corrections.srp"))
                        type = ALTALIXFileType.S_SRP;
                    break;
                case ".kpm":
                    type = ALTALIXFileType.KPM;
                    break;
                case ".ost":
                    type = ALTALIXFileType.OST;
                    break;
                case ".k3t":
                    type = ALTALIXFileType.T_K3T;
                    break;
                case ".log":
                    type = ALTALIXFileType.LOG;
                    break;
                default:
                    type = ALTALIXFileType.NONE;
                    break;
            }

            return type;
        }

        /// <summary>
        /// Handles only entries still marked NEW: an entry whose file exists at its path is
        /// uploaded with UploadSetting, and one whose file is gone is passed to DeleteSetting.
        /// Entries with other statuses, CHANGED and DELETED included, are not sent here.
        /// </summary>
        private static Boolean storeNewSettings()
        {
            m_sResult = "";
            m_Error = ALTALIXError.ERROR_SUCCESS;

            if (m_FileList == null)
            {
                m_Error = ALTALIXError.ERROR_FILES_NONE;
                return false;
            }

            try
            {
                // Check internet connection
                if (!checkInternetConnection())
                    throw new HttpException();

                // Thread array to wait for synch to be done
                List<Thread> tArray = new List<Thread>();

                // Calculate backwards for removal of settings
                short iMax = Convert.ToInt16(m_FileList.Count - 1);

                // Upload changed/new files
                lock (m_oSyncLock)
                for (short i = iMax; i >= 0; i--)
                {
                    ALTALIXFile altalixFile = m_FileList[i];
                    if (altalixFile.FilePath == null)
                        altalixFile.FilePath = getFileFolder(altalixFile.FileType);
                    else if (altalixFile.FilePath == "")
                        altalixFile.FilePath = getFileFolder(altalixFile.FileType);

                    ALTALIXWebLicenseSettings altalixSetting = new ALTALIXWebLicenseSettings(altalixFile, i);

                    Thread tSetting = null;

                    // Entries added by AddSetting or downloaded as defaults are NEW, and so are
                    // entries a worker gave id 0.
                    if (altalixFile.FileStatus == ALTALIXFileStatus.NEW)
                    {
                        if (File.Exists(Path.Combine(altalixFile.FilePath, altalixFile.FileName)))
                        {
                            ThreadStart tsSetting = new ThreadStart(altalixSetting.UploadSetting);
                            tSetting = new Thread(tsSetting);
                        }
                        else
                        {
                            // The delete request uses the entry's id, which is 0 for an entry
                            // never uploaded.
                            ThreadStart tsSetting = new ThreadStart(altalixSetting.DeleteSetting);
                            tSetting = new Thread(tsSetting);
                        }
                    }

                    if (tSetting != null)
                    {
                        tArray.Add(tSetting);
                        tSetting.Start();
                    }
                }

                // Wait for all synchs to be done
                Boolean bActive;
                do
                {
                    bActive = false;
                    for (int i = 0; i < tArray.Count; i++)
                    {
                        if (tArray[i].IsAlive)
                        {
                            bActive = true;
                            break;
                        }
                    }
                    Thread.Sleep(500);
                }
                while (bActive);

                Thread.Sleep(500);
            }
            catch (HttpException ex)
            {
                writeWLLog("HTTP EXCEPTION storeNewSettings: ", ex);
                checkWin32Exception(ex);
            }

            return (m_Error == ALTALIXError.ERROR_SUCCESS);
        }

        /// <summary>
        /// Public form of selectProfile that returns the dialog's three fields as text in sDefVBLM
        /// and leaves the stored voice, level and dictionary unchanged.
        /// </summary>
        public static void SelectProfile(ref String[] sDefVBLM, String sLanguage)
        {
            sDefVBLM = null;
            // Select level
            SelectLevelDlg frmSelectLevel = new SelectLevelDlg(sLanguage);
            frmSelectLevel.ShowDialog();
            // A result with fewer than three fields throws while sDefVBLM is being filled, and the
            // exception reaches the caller.
            string[] sResult = frmSelectLevel.GetDlgResult().Split(';');

            // Save result
            sDefVBLM = new String[3];
            sDefVBLM[0] = sResult[0];
            sDefVBLM[1] = sResult[1];
            sDefVBLM[2] = sResult[2];
        }
        #endregion
    }
}

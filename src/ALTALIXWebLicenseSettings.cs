/*
 * Worker jobs for settings-file sync: each object holds one file entry and its position in
 * m_FileList, and one of its methods runs as a thread's entry point to download, upload, update,
 * add or delete a file or fetch a shipped default. They use the outer class's address, token and
 * shared fields, taking m_oSyncLock when they write m_sResult, m_xmlLocalFiles or the list.
 * Results go back through setFileSynched, addFileToList and deleteFileFromList, and errors go to
 * the shared m_Error, so with several threads the last writer decides what the caller sees.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Web;
using System.Globalization;

namespace TorviRa
{
    public static partial class ALTALIXWebLicense
    {
        #region Class ALTALIXWebLicenseSettings
        /// <summary>
        /// Nested in the static class so it can reach its private static members; its own state is
        /// one file entry and one list position.
        /// </summary>
        public class ALTALIXWebLicenseSettings
        {
            /// <summary>
            /// File entry this job works on; the upload methods write FilePath back into it when it
            /// is empty.
            /// </summary>
            private ALTALIXFile m_File;
            /// <summary>
            /// Position of m_File in m_FileList when the job was created, used by addFileToList and
            /// deleteFileFromList.
            /// </summary>
            private short m_iListPos;

            public ALTALIXWebLicenseSettings(ALTALIXFile altalixFile, short iListPos)
            {
                this.m_File = altalixFile;
                this.m_iListPos = iListPos;
            }

            /// <summary>
            /// Throws UnauthorizedAccessException unless sPath, fully resolved, lies inside
            /// sFolder, compared without case; an empty folder stands for the current directory.
            /// </summary>
            private static void checkPathInFolder(string sFolder, string sPath)
            {
                // The trailing separator keeps a sibling folder from passing: with base C:\data\
                // the path C:\dataX\a.k3s fails while C:\data\a.k3s passes.
                string sBase = Path.GetFullPath(string.IsNullOrEmpty(sFolder) ? "." : sFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string sFull = Path.GetFullPath(sPath);
                if (!sFull.StartsWith(sBase, StringComparison.OrdinalIgnoreCase))
                    throw new UnauthorizedAccessException("File name points outside of its folder: " + sPath);
            }

            /// <summary>
            /// Downloads one file by id into FilePath\FileName and marks it synced. Id 0 is refused
            /// with ERROR_FILES_INVALID_ID, and nothing else is recorded for that file.
            /// </summary>
            public void LoadSettings()
            {
                // Check for file id
                if (m_File.FileID == 0)
                {
                    m_Error = ALTALIXError.ERROR_FILES_INVALID_ID;
                    return;
                }

                // Path to save file to
                string sPath = Path.Combine(m_File.FilePath, m_File.FileName);

                // Set uri
                String sParameters = "FileID=" + m_File.FileID.ToString();
                String sURI = ALTALIX_ADDRESS + "/api/user/downloadfile?" + sParameters;

                try
                {
                    // A file name with ".." or a rooted name is stopped here before anything is
                    // downloaded.
                    checkPathInFolder(m_File.FilePath, sPath);

                    using (WebClient wc = new WebClient())
                    {
                        wc.Headers.Add("Authorization", "Bearer " + m_sToken);

                        // The whole body is buffered before the file is written, so a download
                        // that fails midway leaves the old copy as it was.
                        Stream stream = wc.OpenRead(sURI);
                        MemoryStream ms = new MemoryStream();
                        stream.CopyTo(ms);
                        stream.Close();
                        File.WriteAllBytes(sPath, ms.ToArray());
                        // The copy takes the server's date, so the next load and store see it as
                        // in step and neither sends it again.
                        File.SetLastWriteTime(sPath, m_File.LastChanged);
                    }
                    m_Error = ALTALIXError.ERROR_SUCCESS;

                    // setFileSynched also copies the file's write time into the XML record, which
                    // now equals the server's LastChanged set just above.
                    setFileSynched(m_File.FileID);
                }
                catch (HttpException ex)
                {
                    setFileSynched(m_File.FileID, false);
                    writeWLLog("HTTP EXCEPTION loadSettings: ", ex);
                    checkWin32Exception(ex);
                }
                catch (WebException ex)
                {
                    setFileSynched(m_File.FileID, false);
                    m_Error = ALTALIXError.ERROR_WEB_EXCEPTION;
                    m_sErrMsg = ex.Message;
                    // ex.Response is null when no HTTP reply came, and there is no message to read.
                    lock (m_oSyncLock)
                    {
                        m_sResult = ex.Response == null ? "" : new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                        parseResultMsg();
                    }
                }
                catch (Exception ex)
                {
                    setFileSynched(m_File.FileID, false);
                    writeWLLog("EXCEPTION loadSettings: ", ex);
                    writeWLLog("sFileName: " + m_File.FileName);
                    checkWin32Exception(ex);
                }
            }

            /// <summary>
            /// Uploads the file with WebClient.UploadFile, a multipart POST, passing its language
            /// and, for a file already on the server, its id; the reply is read as the file's id. A
            /// missing local file is deleted on the server instead.
            /// </summary>
            public void UploadSetting()
            {
                //File must be no larger than 5 MB (5.242.880 bytes) and of a these types: *.k3s, *.kwl, *.kwp, *.dic, *.srp, *.kpm, *.ost, *.k3t
                String sURI = ALTALIX_ADDRESS + "/api/user/uploadfile?";

                try
                {
                    String sPath = "";

                    if (m_File.FilePath == null)
                        m_File.FilePath = getFileFolder(m_File.FileType);
                    else if (m_File.FilePath == "")
                        m_File.FilePath = getFileFolder(m_File.FileType);
                    sPath = Path.Combine(m_File.FilePath, m_File.FileName);

                    if (File.Exists(sPath))
                    {
                        using (WebClient wc = new WebClient())
                        {
                            wc.Headers[HttpRequestHeader.ContentType] = "application/xml; charset=utf-8";
                            wc.Headers.Add("Authorization", "Bearer " + m_sToken);

                            // The language text is appended without URL encoding.
                            sURI += "Language=" + m_File.Language;

                            // If update for existing file, provide id
                            if (m_File.FileID != 0)
                            {
                                sURI += "&";
                                sURI += "FileID=" + m_File.FileID.ToString();
                            }

                            Uri uri = new Uri(sURI);

                            byte[] pResultBytes = wc.UploadFile(uri, sPath);
                            lock (m_oSyncLock)
                            {
                                // The reply is the file's id as text; addFileToList below converts
                                // it with Convert.ToInt32, which throws on anything but a number,
                                // and the general catch then records ERROR_TRY_CATCH.
                                m_sResult = Encoding.UTF8.GetString(pResultBytes);

                                // The XML record is found by the id the file had before this
                                // upload.
                                XmlNodeList nodes = m_xmlLocalFiles.SelectNodes("//FILE[@Id = '" + m_File.FileID.ToString() + "']");
                                if (nodes.Count > 0)
                                {
                                    DateTime dt;
                                    // Formatting the write time as text and parsing it back drops
                                    // the sub-second part, so the stored value has whole seconds
                                    // like the server format.
                                    DateTime.TryParse(File.GetLastWriteTime(m_File.FilePath + "\\" + m_File.FileName).ToString(), out dt);
                                    nodes[0].Attributes["LastChanged"].Value = dt.ToString("d/MM/yyyy H:mm:ss", CultureInfo.InvariantCulture);
                                }

                                // Set new list position
                                addFileToList(Convert.ToInt32(m_sResult), m_iListPos);

                                m_Error = ALTALIXError.ERROR_SUCCESS;
                            }
                        }
                    }
                    else
                        DeleteSetting();
                }
                catch (HttpException ex)
                {
                    setFileSynched(m_File.FileID, false);
                    writeWLLog("HTTP EXCEPTION uploadSetting: ", ex);
                    checkWin32Exception(ex);
                }
                catch (WebException ex)
                {
                    setFileSynched(m_File.FileID, false);
                    m_Error = ALTALIXError.ERROR_WEB_EXCEPTION;
                    m_sErrMsg = ex.Message;
                    lock (m_oSyncLock)
                    {
                        m_sResult = ex.Response == null ? "" : new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                        parseResultMsg();
                    }
                }
                catch (Exception ex)
                {
                    setFileSynched(m_File.FileID, false);
                    writeWLLog("EXCEPTION uploadSetting: ", ex);
                    checkWin32Exception(ex);
                }
            }


            /// <summary>
            /// Like UploadSetting but posts to the update endpoint and, for a file with an id, also
            /// sends the local write time as LastChanged. The same time is stored in the XML
            /// record, so the next StoreSettings sees the file as sent.
            /// </summary>
            public void UpdateSetting()
            {
                //File must be no larger than 5 MB (5.242.880 bytes) and of a these types: *.k3s, *.kwl, *.kwp, *.dic, *.srp, *.kpm, *.ost, *.k3t
                String sURI = ALTALIX_ADDRESS + "/api/user/updatefile?";

                try
                {
                    String sPath = "";

                    if (m_File.FilePath == null)
                        m_File.FilePath = getFileFolder(m_File.FileType);
                    else if (m_File.FilePath == "")
                        m_File.FilePath = getFileFolder(m_File.FileType);
                    sPath = Path.Combine(m_File.FilePath, m_File.FileName);

                    if (File.Exists(sPath))
                    {
                        using (WebClient wc = new WebClient())
                        {
                            wc.Headers[HttpRequestHeader.ContentType] = "application/xml; charset=utf-8";
                            wc.Headers.Add("Authorization", "Bearer " + m_sToken);

                            sURI += "Language=" + m_File.Language;

                            // If update for existing file, provide id
                            DateTime dt;
                            // The text round trip gives whole seconds, matching what StoreSettings
                            // compares after cutting its own ticks.
                            DateTime.TryParse(File.GetLastWriteTime(m_File.FilePath + "\\" + m_File.FileName).ToString(), out dt);

                            if (m_File.FileID != 0)
                            {
                                sURI += "&";
                                sURI += "FileID=" + m_File.FileID.ToString();
                                // Without an id, neither FileID nor LastChanged is sent.
                                sURI += "&LastChanged=" + dt.ToString("d/MM/yyyy H:mm:ss", CultureInfo.InvariantCulture);
                            }

                            Uri uri = new Uri(sURI);


                            byte[] pResultBytes = wc.UploadFile(uri, sPath);
                            lock (m_oSyncLock)
                            {
                                // As in UploadSetting, the reply is taken as the file's id in the
                                // addFileToList call below.
                                m_sResult = Encoding.UTF8.GetString(pResultBytes);

                                // Update list
                                XmlNodeList nodes = m_xmlLocalFiles.SelectNodes("//FILE[@Id = '" + m_File.FileID.ToString() + "']");
                                if (nodes.Count > 0)
                                {
                                    nodes[0].Attributes["LastChanged"].Value = dt.ToString("d/MM/yyyy H:mm:ss", CultureInfo.InvariantCulture);
                                }

                                // Set new list position
                                addFileToList(Convert.ToInt32(m_sResult), m_iListPos);

                                m_Error = ALTALIXError.ERROR_SUCCESS;
                            }
                        }
                    }
                    else
                        DeleteSetting();
                }
                catch (HttpException ex)
                {
                    setFileSynched(m_File.FileID, false);
                    writeWLLog("HTTP EXCEPTION uploadSetting: ", ex);
                    checkWin32Exception(ex);
                }
                catch (WebException ex)
                {
                    setFileSynched(m_File.FileID, false);
                    m_Error = ALTALIXError.ERROR_WEB_EXCEPTION;
                    m_sErrMsg = ex.Message;
                    lock (m_oSyncLock)
                    {
                        m_sResult = ex.Response == null ? "" : new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                        parseResultMsg();
                    }
                }
                catch (Exception ex)
                {
                    setFileSynched(m_File.FileID, false);
                    writeWLLog("EXCEPTION uploadSetting: ", ex);
                    checkWin32Exception(ex);
                }
            }


            /// <summary>
            /// Sends a file that has no server id yet with its language and local write time, then
            /// appends a FILE element with the returned id, the extension, the upper-case language,
            /// the time and the name to m_xmlLocalFiles and stores the id in the list entry. A
            /// missing local file is skipped without any request.
            /// </summary>
            public void AddSetting()
            {
                ///File must be no larger than 5 MB (5.242.880 bytes) and of a these types: *.k3s, *.kwl, *.kwp, *.dic, *.srp, *.kpm, *.ost, *.k3t
                String sURI = ALTALIX_ADDRESS + "/api/user/addfile?";

                try
                {
                    String sPath = "";
                    String f = "";
                    // The upper-case codes DUT, ENG and FRE choose a language folder name;
                    // getFileFolder uses it only for K3S files, and any other code leaves it
                    // empty.
                    switch (m_File.Language)
                    {
                        case ("DUT"):
                            f = "Dutch";
                            break;
                        case ("ENG"):
                            f = "English";
                            break;
                        case ("FRE"):
                            f = "French";
                            break;
                        default:
                            break;
                    }

                    if (m_File.FilePath == null)
                        m_File.FilePath = getFileFolder(m_File.FileType, f);
                    else if (m_File.FilePath == "")
                        m_File.FilePath = getFileFolder(m_File.FileType, f);
                    sPath = Path.Combine(m_File.FilePath, m_File.FileName);

                    // No else branch here, unlike the upload and update methods, so nothing is
                    // deleted on the server.
                    if (File.Exists(sPath))
                    {
                        using (WebClient wc = new WebClient())
                        {
                            wc.Headers[HttpRequestHeader.ContentType] = "application/xml; charset=utf-8";
                            wc.Headers.Add("Authorization", "Bearer " + m_sToken);

                            sURI += "Language=" + m_File.Language;

                            DateTime dt;
                            // The same text round trip drops the sub-second part, so the stored
                            // time has whole seconds.
                            DateTime.TryParse(File.GetLastWriteTime(m_File.FilePath + "\\" + m_File.FileName).ToString(), out dt);
                            sURI += "&LastChanged=" + dt.ToString("d/MM/yyyy H:mm:ss", CultureInfo.InvariantCulture);

                            Uri uri = new Uri(sURI);


                            // The request runs outside the lock, so uploads from several threads
                            // go out in parallel.
                            byte[] pResultBytes = wc.UploadFile(uri, sPath);

                            lock (m_oSyncLock)
                            {
                                // Server returns the new file id
                                m_sResult = Encoding.UTF8.GetString(pResultBytes);

                                // Add node to list
                                XmlNode oNode = m_xmlLocalFiles.CreateNode("element", "FILE", "");

                                XmlAttribute oAttr = m_xmlLocalFiles.CreateAttribute("Id");
                                oNode.Attributes.Append(oAttr);
                                oAttr = m_xmlLocalFiles.CreateAttribute("Ext");
                                oNode.Attributes.Append(oAttr);
                                oAttr = m_xmlLocalFiles.CreateAttribute("Language");
                                oNode.Attributes.Append(oAttr);
                                oAttr = m_xmlLocalFiles.CreateAttribute("LastChanged");
                                oNode.Attributes.Append(oAttr);

                                // The reply text becomes the Id attribute as it is, and the
                                // addFileToList call below needs it to be a plain number.
                                oNode.Attributes["Id"].Value = m_sResult;
                                // Example: "Notes.kwl" gives Ext "kwl", the form that
                                // parseSettingsFiles reads back.
                                oNode.Attributes["Ext"].Value = Path.GetExtension(m_File.FileName).Replace(".", "");
                                oNode.Attributes["Language"].Value = m_File.Language.ToUpper();
                                oNode.Attributes["LastChanged"].Value = dt.ToString("d/MM/yyyy H:mm:ss", CultureInfo.InvariantCulture);
                                oNode.InnerText = m_File.FileName;

                                // CreateNode with an empty namespace makes a plain FILE element,
                                // so the //FILE queries elsewhere find it; the root is the FILES
                                // element from the server reply, from FileList.xml or from the
                                // empty record LoadProfile creates.
                                m_xmlLocalFiles.DocumentElement.AppendChild(oNode);

                                // Set new list position
                                addFileToList(Convert.ToInt32(m_sResult), m_iListPos);

                                m_Error = ALTALIXError.ERROR_SUCCESS;
                            }
                        }
                    }
                }
                catch (HttpException ex)
                {
                    setFileSynched(m_File.FileID, false);
                    writeWLLog("HTTP EXCEPTION uploadSetting: ", ex);
                    checkWin32Exception(ex);
                }
                catch (WebException ex)
                {
                    setFileSynched(m_File.FileID, false);
                    m_Error = ALTALIXError.ERROR_WEB_EXCEPTION;
                    m_sErrMsg = ex.Message;
                    lock (m_oSyncLock)
                    {
                        m_sResult = ex.Response == null ? "" : new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                        parseResultMsg();
                    }
                }
                catch (Exception ex)
                {
                    setFileSynched(m_File.FileID, false);
                    writeWLLog("EXCEPTION uploadSetting: ", ex);
                    checkWin32Exception(ex);
                }
            }

            /// <summary>
            /// Asks the server with a GET to delete the file by id and, on success, removes the
            /// entry at this job's list position; an HTTP error body is stored but not parsed.
            /// </summary>
            public void DeleteSetting()
            {
                try
                {
                    String sURI = ALTALIX_ADDRESS + "/api/user/deletefile";

                    using (WebClient wc = new WebClient())
                    {
                        sURI += "?";
                        // The id is 0 for an entry that was never uploaded.
                        sURI += "FileID=" + m_File.FileID.ToString();

                        Uri uri = new Uri(sURI);

                        // Set header
                        wc.Headers[HttpRequestHeader.ContentType] = "application/xml; charset=utf-8";
                        wc.Headers.Add("Authorization", "Bearer " + m_sToken);

                        // The request runs outside the lock; only the stored reply and the list
                        // change are locked.
                        String sResult = wc.DownloadString(uri);
                        lock (m_oSyncLock)
                        {
                            m_sResult = sResult;
                            m_Error = ALTALIXError.ERROR_SUCCESS;

                            // Earlier removals can shift the positions other jobs hold.
                            deleteFileFromList(m_iListPos);
                        }
                    }
                }
                catch (HttpException ex)
                {
                    setFileSynched(m_File.FileID, false);
                    writeWLLog("HTTP EXCEPTION deleteSetting: ", ex);
                    checkWin32Exception(ex);
                }
                catch (WebException ex)
                {
                    setFileSynched(m_File.FileID, false);
                    m_Error = ALTALIXError.ERROR_WEB_EXCEPTION;
                    m_sErrMsg = ex.Message;
                    lock (m_oSyncLock) m_sResult = ex.Response == null ? "" : new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                }
                catch (Exception ex)
                {
                    setFileSynched(m_File.FileID, false);
                    writeWLLog("EXCEPTION deleteSetting: ", ex);
                    checkWin32Exception(ex);
                }
            }

            /// <summary>
            /// Fetches a shipped default file and writes it to FilePath\FileName. The server name
            /// is the language folder, then ToolbarSets\ for T_K3S or ModUIToolbarSets\ for T_K3T,
            /// then the file name. Example: T_K3S, language "ENG" and name "ToolbarSet_A.K3s" ask
            /// for FileName=ENG\ToolbarSets\ToolbarSet_A.K3s.
            /// </summary>
            public void DownloadServerFile()
            {
                // The name and the backslashes are appended without URL encoding.
                string sParameters = "FileName=" + m_File.Language + "\\";
                if (m_File.FileType == ALTALIXFileType.T_K3T)
                    sParameters += "ModUIToolbarSets\\";
                else if (m_File.FileType == ALTALIXFileType.T_K3S)
                    sParameters += "ToolbarSets\\";
                sParameters += m_File.FileName;

                String sURI = ALTALIX_ADDRESS + "/api/user/downloadserverfile?" + sParameters;

                try
                {
                    String sPath = Path.Combine(m_File.FilePath, m_File.FileName);
                    checkPathInFolder(m_File.FilePath, sPath);

                    string s = "";
                    using (WebClient wc = new WebClient())
                    {
                        wc.Headers.Add("Authorization", "Bearer " + m_sToken);
                        using (StreamReader sr = new StreamReader(wc.OpenRead(sURI))) s = sr.ReadToEnd();
                        // StreamReader consumes any byte order mark and Encoding.UTF8.GetBytes
                        // writes none, so the saved file is UTF-8 without one.
                        File.WriteAllBytes(sPath, Encoding.UTF8.GetBytes(s));
                    }

                    // Set new list position
                    addFileToList(0, m_iListPos);

                    // The addFileToList(0, ...) call above leaves the entry NEW, so the next
                    // storeNewSettings uploads it to the user's own storage.
                    m_Error = ALTALIXError.ERROR_SUCCESS;
                }
                catch (HttpException ex)
                {
                    setFileSynched(m_File.FileID, false);
                    writeWLLog("HTTP EXCEPTION DownloadServerFile: ", ex);
                    checkWin32Exception(ex);
                }
                catch (WebException ex)
                {
                    setFileSynched(m_File.FileID, false);
                    m_Error = ALTALIXError.ERROR_WEB_EXCEPTION;
                    m_sErrMsg = ex.Message;
                    lock (m_oSyncLock)
                    {
                        m_sResult = ex.Response == null ? "" : new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                        parseResultMsg();
                    }
                }
                catch (Exception ex)
                {
                    setFileSynched(m_File.FileID, false);
                    writeWLLog("EXCEPTION DownloadServerFile: ", ex);
                    checkWin32Exception(ex);
                }
            }
        }
        #endregion
    }
}

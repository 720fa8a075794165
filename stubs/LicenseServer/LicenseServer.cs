// Stand-in for the licence server that ALTALIXWebLicense talks to, so that the library can be run
// and tested here. It always refuses the licence: it grants no login and no session, whatever
// user, password or token it is sent. The usage log and the user's settings files are kept for
// real in its data folder; the server files it hands out ship beside it in ServerFiles.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;

namespace TorviRa.Stubs
{
    public class LicenseServer
    {
        private readonly HttpListener m_Listener = new HttpListener();
        private readonly string m_sDataFolder;
        // The index of the stored files, in the shape getfiles answers.
        private readonly string m_sFilesIndex;
        private readonly string m_sServerFiles = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServerFiles");

        /// <summary>
        /// Arguments: the prefix to listen on and the data folder.
        /// </summary>
        public static void Main(string[] args)
        {
            string sPrefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8085/";
            new LicenseServer(sPrefix, args.Length > 1 ? args[1] : "LicenseServerData").Start();
            Console.WriteLine("Licence server stand-in listening on " + sPrefix);
            Thread.Sleep(Timeout.Infinite);
        }

        public LicenseServer(string sPrefix, string sDataFolder)
        {
            m_sDataFolder = sDataFolder;
            m_sFilesIndex = Path.Combine(sDataFolder, "Files.xml");
            Directory.CreateDirectory(sDataFolder);
            m_Listener.Prefixes.Add(sPrefix);
        }

        public void Start()
        {
            m_Listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_Listener.Close();
        }

        // One request at a time, so the files index needs no lock.
        private void serve()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext context;
                try { context = m_Listener.GetContext(); }
                catch (Exception) { return; }

                try
                {
                    answer(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            NameValueCollection query = request.QueryString;
            XmlDocument xmlFiles = loadFiles();
            XmlElement file;

            switch (request.HttpMethod + " " + request.Url.AbsolutePath.ToLowerInvariant())
            {
                case "GET /":
                case "POST /api/account/logout":
                    send(context, "");
                    break;
                case "POST /api/account/login":
                    NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
                    if (string.IsNullOrEmpty(form["username"]) || string.IsNullOrEmpty(form["password"]))
                        refuse(context, "9997", "User name and password are required");
                    else
                        refuse(context, "300", "This licence server grants no licence");
                    break;
                case "GET /api/user/keepalive":
                    send(context, "<string>session_invalid;No session was granted</string>");
                    break;
                case "GET /api/user/kick":
                    refuse(context, "300", "No session was granted");
                    break;
                case "POST /api/user/log":
                    File.AppendAllText(Path.Combine(m_sDataFolder, "Log.txt"), query["Category"] + Environment.NewLine);
                    send(context, "");
                    break;
                case "GET /api/user/getfiles":
                    // An account with nothing stored is a new user.
                    if (xmlFiles.DocumentElement.SelectSingleNode("FILE") == null)
                        refuse(context, "720", "No files");
                    else
                        send(context, xmlFiles.DocumentElement.OuterXml);
                    break;
                case "GET /api/user/downloadfile":
                    file = findFile(xmlFiles, query["FileID"]);
                    if (file == null)
                        refuse(context, "725", "Unknown file id");
                    else
                        send(context, File.ReadAllBytes(contentPath(file)));
                    break;
                case "POST /api/user/uploadfile":
                case "POST /api/user/addfile":
                case "POST /api/user/updatefile":
                    storeFile(context, xmlFiles);
                    break;
                case "GET /api/user/deletefile":
                    file = findFile(xmlFiles, query["FileID"]);
                    if (file == null)
                    {
                        refuse(context, "725", "Unknown file id");
                        break;
                    }
                    File.Delete(contentPath(file));
                    xmlFiles.DocumentElement.RemoveChild(file);
                    xmlFiles.Save(m_sFilesIndex);
                    send(context, "");
                    break;
                case "GET /api/user/downloadserverfile":
                    string sPath = Path.Combine(m_sServerFiles, query["FileName"].Replace('\\', '/'));
                    if (File.Exists(sPath))
                        send(context, File.ReadAllBytes(sPath));
                    else
                        refuse(context, "723", "No such server file");
                    break;
                default:
                    context.Response.StatusCode = 404;
                    break;
            }
        }

        /// <summary>
        /// Stores the uploaded file under a new id, or under the FileID given, and answers the id.
        /// </summary>
        private void storeFile(HttpListenerContext context, XmlDocument xmlFiles)
        {
            NameValueCollection query = context.Request.QueryString;
            XmlElement file;
            if (query["FileID"] != null)
            {
                file = findFile(xmlFiles, query["FileID"]);
                if (file == null)
                {
                    refuse(context, "725", "Unknown file id");
                    return;
                }
            }
            else
            {
                int iLastID = 0;
                foreach (XmlElement e in xmlFiles.GetElementsByTagName("FILE"))
                    iLastID = Math.Max(iLastID, int.Parse(e.GetAttribute("Id")));
                file = xmlFiles.CreateElement("FILE");
                file.SetAttribute("Id", (iLastID + 1).ToString());
                xmlFiles.DocumentElement.AppendChild(file);
            }

            string sName;
            byte[] content = readUpload(context.Request, out sName);
            file.SetAttribute("Ext", Path.GetExtension(sName).TrimStart('.').ToLowerInvariant());
            file.SetAttribute("Language", query["Language"]);
            file.SetAttribute("LastChanged", query["LastChanged"] ?? DateTime.Now.ToString("d/MM/yyyy H:mm:ss", CultureInfo.InvariantCulture));
            file.InnerText = sName;
            File.WriteAllBytes(contentPath(file), content);
            xmlFiles.Save(m_sFilesIndex);
            send(context, file.GetAttribute("Id"));
        }

        /// <summary>
        /// The file name and bytes of the one file in a multipart/form-data body.
        /// </summary>
        private static byte[] readUpload(HttpListenerRequest request, out string sName)
        {
            Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
            MemoryStream ms = new MemoryStream();
            request.InputStream.CopyTo(ms);
            string sBody = latin1.GetString(ms.ToArray());
            string sBoundary = "\r\n--" + request.ContentType.Substring(request.ContentType.IndexOf("boundary=") + 9).Trim('"');

            int iName = sBody.IndexOf("filename=\"") + 10;
            sName = Encoding.UTF8.GetString(latin1.GetBytes(sBody.Substring(iName, sBody.IndexOf('"', iName) - iName)));
            int iStart = sBody.IndexOf("\r\n\r\n", iName) + 4;
            return latin1.GetBytes(sBody.Substring(iStart, sBody.IndexOf(sBoundary, iStart) - iStart));
        }

        private XmlDocument loadFiles()
        {
            XmlDocument xmlFiles = new XmlDocument();
            if (File.Exists(m_sFilesIndex))
                xmlFiles.Load(m_sFilesIndex);
            else
                xmlFiles.LoadXml("<FILES></FILES>");
            return xmlFiles;
        }

        private static XmlElement findFile(XmlDocument xmlFiles, string sID)
        {
            foreach (XmlElement file in xmlFiles.GetElementsByTagName("FILE"))
            {
                if (file.GetAttribute("Id") == sID)
                    return file;
            }
            return null;
        }

        private string contentPath(XmlElement file)
        {
            return Path.Combine(m_sDataFolder, file.GetAttribute("Id") + ".dat");
        }

        // The error shape the client parses: {"error":"…","error_description":"NNN. text"}.
        private static void refuse(HttpListenerContext context, string sCode, string sText)
        {
            context.Response.StatusCode = 400;
            send(context, "{\"error\":\"invalid_grant\",\"error_description\":\"" + sCode + ". " + sText + "\"}");
        }

        private static void send(HttpListenerContext context, string sBody)
        {
            send(context, Encoding.UTF8.GetBytes(sBody));
        }

        private static void send(HttpListenerContext context, byte[] body)
        {
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using TorviRa;
using TorviRa.Stubs;
using Xunit;

// ALTALIXWebLicense is static: its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorviRa.Tests
{
    /// <summary>
    /// Starts the licence server stand-in on a free loopback port with a fresh data folder (or
    /// leaves the port unanswered), points the library's server address setting at it and makes
    /// the log folder that the installed program provides.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public readonly string Address;
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "LicenseServer-" + Guid.NewGuid().ToString("N"));
        private readonly LicenseServer m_Server;
        private TcpListener m_Dropper;

        public StandIn(bool bListening = true)
        {
            TcpListener port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            Address = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port;
            port.Stop();

            RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey("Software\\Brivodor");
            key.SetValue("lic.brivodor.be", Address);
            key.Close();
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DALNELIO", "Welnemex 3000"));

            if (bListening)
            {
                m_Server = new LicenseServer(Address + "/", DataFolder);
                m_Server.Start();
            }
            // Login reads the address setting; the stand-in refuses it.
            ALTALIXWebLicense.Login("reader", "secret", false);
        }

        /// <summary>
        /// The state a granted login leaves, on a fresh start of the program with an empty profile
        /// folder; the stand-in never grants one.
        /// </summary>
        public static string Grant(string sUser)
        {
            Set("m_sUserName", sUser);
            Set("m_sToken", "token-of-" + sUser);
            Set("m_FileList", null);
            Call("getUserFolder");
            Call("getK3000ProgramFolder");
            string sFolder = (string)Get("m_sUserProfileFolder");
            Directory.Delete(sFolder, true);
            Directory.CreateDirectory(sFolder);
            return sFolder;
        }

        /// <summary>
        /// On a port the stand-in leaves unanswered: answers the connection check, and the file
        /// list when one is given, and closes every other connection with no reply, as a network
        /// failure does.
        /// </summary>
        public void DropReplies(string sFileList = null)
        {
            TcpListener dropper = m_Dropper = new TcpListener(IPAddress.Loopback, new Uri(Address).Port);
            dropper.Start();
            new System.Threading.Thread(() =>
            {
                // Runs until Dispose stops the listener, which makes AcceptTcpClient throw.
                try
                {
                    while (true)
                    {
                        using (TcpClient client = dropper.AcceptTcpClient())
                        {
                            NetworkStream stream = client.GetStream();
                            string sRequest = new StreamReader(stream).ReadLine();
                            string sBody = sRequest.StartsWith("GET / ") ? "" : sRequest.StartsWith("GET /api/user/getfiles ") ? sFileList : null;
                            if (sBody == null) continue;
                            byte[] reply = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + Encoding.UTF8.GetByteCount(sBody) + "\r\nConnection: close\r\n\r\n" + sBody);
                            stream.Write(reply, 0, reply.Length);
                        }
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public string Log
        {
            get { return File.ReadAllText(Path.Combine(DataFolder, "Log.txt")); }
        }

        public string ServerFiles
        {
            get { return File.ReadAllText(Path.Combine(DataFolder, "Files.xml")); }
        }

        public DateTime ServerFilesWritten
        {
            get { return File.GetLastWriteTimeUtc(Path.Combine(DataFolder, "Files.xml")); }
        }

        public string Stored(int iFileID)
        {
            return File.ReadAllText(Path.Combine(DataFolder, iFileID + ".dat"));
        }

        public static void Set(string sField, object value)
        {
            typeof(ALTALIXWebLicense).GetField(sField, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
        }

        public static object Get(string sField)
        {
            return typeof(ALTALIXWebLicense).GetField(sField, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        }

        public static void Call(string sMethod)
        {
            typeof(ALTALIXWebLicense).GetMethod(sMethod, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
        }

        /// <summary>
        /// Once the level dialog is open on this thread, fills it in and presses OK or Cancel.
        /// </summary>
        public static void AnswerLevelDialog(string sVoice, int iLevel, int iDict, bool bOK)
        {
            Timer timer = new Timer() { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (!(form is SelectLevelDlg)) continue;
                    timer.Stop();
                    form.Controls["Voice"].Text = sVoice;
                    ((NumericUpDown)form.Controls["Level"]).Value = iLevel;
                    ((NumericUpDown)form.Controls["Dictionary"]).Value = iDict;
                    ((Button)form.Controls[bOK ? "btnOK" : "btnCancel"]).PerformClick();
                    return;
                }
            };
            timer.Start();
        }

        public void Dispose()
        {
            if (m_Server != null)
                m_Server.Stop();
            if (m_Dropper != null)
                m_Dropper.Stop();
            if (Directory.Exists(DataFolder))
                Directory.Delete(DataFolder, true);
        }
    }
}

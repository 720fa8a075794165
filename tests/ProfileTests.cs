/*
 * Drives the profile cycle of ALTALIXWebLicense: LoadProfile, StoreSettings, and the AddSetting,
 * ChangedSetting and RemoveSetting list calls. It checks the files in the folder Grant returns,
 * that folder's FileList.xml, and the server copies. AnswerLevelDialog sets what the level dialog
 * will return, so it has to be called before a LoadProfile that asks for the level. StandIn.Set
 * and Get reach m_FileList by name, and clearing it makes the next LoadProfile start over. The
 * write helper fixes a file's write time, which the tests use to make StoreSettings see a file as
 * changed or unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Xml;
using TorviRa;
using Xunit;

namespace TorviRa.Tests
{
    public class ProfileTests
    {
        // Days past the 12th, which only the stored "d/MM/yyyy" order reads.
        private static readonly DateTime SAVED = new DateTime(2026, 11, 25, 10, 0, 0);
        /// <summary>
        /// A later write time than SAVED, used to mark a local file as edited since it was stored.
        /// </summary>
        private static readonly DateTime CHANGED = new DateTime(2026, 11, 26, 9, 30, 0);

        private static void write(string sFolder, string sName, string sText, DateTime dtWritten)
        {
            string sPath = Path.Combine(sFolder, sName);
            File.WriteAllText(sPath, sText);
            // The write time is set after the text is written, because writing sets it to now. Any
            // later write would overwrite dtWritten.
            File.SetLastWriteTime(sPath, dtWritten);
        }

        private static ALTALIXFile entry(string sName)
        {
            // Find returns the first entry whose FileName matches exactly, or null if there is
            // none.
            return ((List<ALTALIXFile>)StandIn.Get("m_FileList")).Find(f => f.FileName == sName);
        }

        private static string[] listed(string sFolder)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(Path.Combine(sFolder, "FileList.xml"));
            List<string> names = new List<string>();
            // //FILE matches FILE elements at any depth. Sorting the names makes the assertions
            // independent of the order in the file.
            foreach (XmlNode n in xmlDoc.SelectNodes("//FILE"))
                names.Add(n.InnerText);
            names.Sort();
            return names.ToArray();
        }

        // A user's first session: a new profile with a word list in it, stored.
        private static string storeWords(string sUser)
        {
            string[] sDefVBLM = null;
            string sFolder = StandIn.Grant(sUser);
            // Called before LoadProfile, which for a user with nothing stored is expected to ask
            // for the level.
            StandIn.AnswerLevelDialog("Ava", 4, 7, true);
            ALTALIXWebLicense.LoadProfile(ref sDefVBLM);
            write(sFolder, "Words.kwl", "my words", SAVED);
            // Words.kwl is the first file stored, so it is expected to get FileID 1. The update
            // and delete requests in the tests below name that id.
            Assert.True(ALTALIXWebLicense.StoreSettings());
            return sFolder;
        }

        [Fact]
        public void NewUserGetsTheClassicToolbarSets()
        {
            using (new StandIn())
            {
                string sFolder = StandIn.Grant("newuser");
                string[] sDefVBLM = null;
                StandIn.AnswerLevelDialog("Ava", 4, 7, true);

                Assert.True(ALTALIXWebLicense.LoadProfile(ref sDefVBLM));

                Assert.Equal(ALTALIXError.ERROR_SUCCESS, ALTALIXWebLicense.LastError);
                // The dialog's "Ava;4;7" comes back split on the semicolons.
                Assert.Equal(new[] { "Ava", "4", "7" }, sDefVBLM);
                // The content check and the count of 2 pin which toolbar sets a new user gets:
                // both K3s sets and not the Modern K3t.
                Assert.Equal("Basic toolbar set (placeholder)\n", File.ReadAllText(Path.Combine(sFolder, "ToolbarSet_Basic.K3s")));
                Assert.True(File.Exists(Path.Combine(sFolder, "ToolbarSet_Full.K3s")));
                Assert.False(File.Exists(Path.Combine(sFolder, "ToolbarSet_Modern.K3t")));
                Assert.Equal(2, ALTALIXWebLicense.FileCount);
            }
        }

        [Fact]
        public void StoredFilesLoadIntoAFreshProfile()
        {
            using (StandIn server = new StandIn())
            {
                string[] sDefVBLM = null;
                storeWords("firstpc");

                // secondpc gets its own folder, so its Words.kwl can only come from what firstpc
                // stored.
                string sFolder = StandIn.Grant("secondpc");
                Assert.True(ALTALIXWebLicense.LoadProfile(ref sDefVBLM));

                // A profile with stored files is expected to skip the level dialog, so sDefVBLM
                // stays null.
                Assert.Null(sDefVBLM);
                Assert.Equal("my words", File.ReadAllText(Path.Combine(sFolder, "Words.kwl")));
                Assert.Equal(new[] { "Words.kwl" }, listed(sFolder));

                // The dates it wrote read back, so nothing is sent again, now or after the next load.
                DateTime dtServer = server.ServerFilesWritten;
                Assert.True(ALTALIXWebLicense.StoreSettings());
                // With m_FileList cleared, LoadProfile rebuilds the list from FileList.xml and the
                // server, as it would on a fresh start.
                StandIn.Set("m_FileList", null);
                Assert.True(ALTALIXWebLicense.LoadProfile(ref sDefVBLM));
                Assert.True(ALTALIXWebLicense.StoreSettings());
                Assert.Equal(dtServer, server.ServerFilesWritten);

                // The first PC stores a newer copy; the next load brings it down.
                string sNewer = Path.Combine(server.DataFolder, "Words.kwl");
                File.WriteAllText(sNewer, "newer words");
                // Sends the update directly, as the first PC would. It uses FileID 1, Words.kwl's
                // id, and a LastChanged five minutes in the future in the stored d/MM/yyyy H:mm:ss
                // format, so the server copy is the newer one.
                new WebClient().UploadFile(server.Address + "/api/user/updatefile?Language=ENG&FileID=1&LastChanged="
                    + DateTime.Now.AddMinutes(5).ToString("d/MM/yyyy H:mm:ss", CultureInfo.InvariantCulture), sNewer);
                StandIn.Set("m_FileList", null);
                Assert.True(ALTALIXWebLicense.LoadProfile(ref sDefVBLM));
                Assert.Equal("newer words", File.ReadAllText(Path.Combine(sFolder, "Words.kwl")));
            }
            using (StandIn server = new StandIn(false))
            {
                string[] sDefVBLM = null;
                // The XML is a one-entry list in the shape getfiles answers: id 1, Words.kwl. The
                // later call to entry finds this entry in m_FileList.
                server.DropReplies("<FILES><FILE Id=\"1\" Ext=\"kwl\" Language=\"ENG\" LastChanged=\"25/11/2026 10:00:00\">Words.kwl</FILE></FILES>");
                StandIn.Grant("dropped");

                Assert.False(ALTALIXWebLicense.LoadProfile(ref sDefVBLM));
                Assert.Equal(ALTALIXError.ERROR_WEB_EXCEPTION, ALTALIXWebLicense.LastError);
                // The download thread's job again, on this thread, where an exception that would
                // end the host program shows.
                new ALTALIXWebLicense.ALTALIXWebLicenseSettings(entry("Words.kwl"), 0).LoadSettings();
                Assert.Equal(ALTALIXError.ERROR_WEB_EXCEPTION, ALTALIXWebLicense.LastError);
            }
        }

        [Fact]
        public void UnreachableServerAsksForTheLevel()
        {
            using (new StandIn(false))
            {
                string sFolder = StandIn.Grant("offline");
                string[] sDefVBLM = null;
                // The local copy's write time and the LastChanged recorded for it in FileList.xml
                // are the same moment.
                write(sFolder, "Words.kwl", "my words", SAVED);
                File.WriteAllText(Path.Combine(sFolder, "FileList.xml"),
                    "<FILES><FILE Id=\"1\" Ext=\"kwl\" Language=\"ENG\" LastChanged=\"25/11/2026 10:00:00\">Words.kwl</FILE></FILES>");
                // Even with a file record on disk, an unreachable server is expected to make
                // LoadProfile ask for the level.
                StandIn.AnswerLevelDialog("Heather", 3, 2, true);

                ALTALIXWebLicense.LoadProfile(ref sDefVBLM);

                Assert.Equal(new[] { "Heather", "3", "2" }, sDefVBLM);
                // The server is still down; the user's record must survive the store.
                ALTALIXWebLicense.StoreSettings();
                Assert.Equal(new[] { "Words.kwl" }, listed(sFolder));
            }
        }

        [Fact]
        public void StoreSettingsSendsChangedAndNewFiles()
        {
            using (StandIn server = new StandIn())
            {
                string[] sDefVBLM = null;
                string sFolder = storeWords("storer");
                Assert.Equal(1, entry("Words.kwl").FileID);

                // Words.kwl gets new content and a later write time. Mine.dic is created on disk
                // without AddSetting. StoreSettings is expected to send both.
                write(sFolder, "Words.kwl", "more words", CHANGED);
                write(sFolder, "Mine.dic", "my dictionary", SAVED);
                Assert.True(ALTALIXWebLicense.StoreSettings());

                Assert.Equal("more words", server.Stored(1));
                Assert.Equal(1, entry("Words.kwl").FileID);
                // The new file takes id 2, one more than the highest id stored, which is how
                // LicenseServer.storeFile numbers new files.
                Assert.Equal(2, entry("Mine.dic").FileID);
                Assert.Equal("my dictionary", server.Stored(2));
                Assert.Equal(new[] { "Mine.dic", "Words.kwl" }, listed(sFolder));

                // Nothing changed: nothing is sent.
                DateTime dtServer = server.ServerFilesWritten;
                Assert.True(ALTALIXWebLicense.StoreSettings());
                Assert.Equal(dtServer, server.ServerFilesWritten);
                Assert.Equal("my dictionary", server.Stored(2));

                // The saved profile loads again.
                StandIn.Set("m_FileList", null);
                Assert.True(ALTALIXWebLicense.LoadProfile(ref sDefVBLM));
                Assert.Equal(ALTALIXError.ERROR_SUCCESS, ALTALIXWebLicense.LastError);
                Assert.Equal(2, ALTALIXWebLicense.FileCount);
            }
        }

        [Fact]
        public void SettingsListKeepsOneEntryAFile()
        {
            using (new StandIn())
            {
                string[] sDefVBLM = null;
                StandIn.Grant("lister");
                StandIn.AnswerLevelDialog("Ava", 4, 7, true);
                ALTALIXWebLicense.LoadProfile(ref sDefVBLM);
                int iCount = ALTALIXWebLicense.FileCount;

                Assert.True(ALTALIXWebLicense.AddSetting("Mine.dic", ALTALIXFileType.DIC));
                // Adding DIC a second time is expected to change nothing. The same name with type
                // KWL adds a second entry, so entries are told apart by both name and type. entry
                // returns the first Mine.dic entry.
                Assert.True(ALTALIXWebLicense.AddSetting("Mine.dic", ALTALIXFileType.DIC));
                Assert.True(ALTALIXWebLicense.AddSetting("Mine.dic", ALTALIXFileType.KWL));
                Assert.Equal(iCount + 2, ALTALIXWebLicense.FileCount);
                Assert.Equal(ALTALIXFileStatus.NEW, entry("Mine.dic").FileStatus);
                Assert.Equal("English", entry("Mine.dic").Language);

                Assert.True(ALTALIXWebLicense.ChangedSetting("Mine.dic", ALTALIXFileType.DIC));
                Assert.Equal(ALTALIXFileStatus.CHANGED, entry("Mine.dic").FileStatus);
                // RemoveSetting marks the entry DELETED but leaves it in the list.
                Assert.True(ALTALIXWebLicense.RemoveSetting("Mine.dic", ALTALIXFileType.DIC));
                Assert.Equal(ALTALIXFileStatus.DELETED, entry("Mine.dic").FileStatus);
            }
        }

        [Fact]
        public void FailedUpdateOfARemovedSettingDropsItsEntry()
        {
            using (StandIn server = new StandIn())
            {
                string sFolder = storeWords("remover");
                int iCount = ALTALIXWebLicense.FileCount;
                // After id 1 is deleted on the server, any request naming id 1 is refused with
                // code 725, which maps to ERROR_FILES_INVALID_ID. On that failure, the removed
                // entry is expected to leave the list, so FileCount drops by one.
                new WebClient().DownloadString(server.Address + "/api/user/deletefile?FileID=1");

                ALTALIXWebLicense.RemoveSetting("Words.kwl", ALTALIXFileType.KWL);
                write(sFolder, "Words.kwl", "more words", CHANGED);
                Assert.False(ALTALIXWebLicense.StoreSettings());

                Assert.Equal(ALTALIXError.ERROR_FILES_INVALID_ID, ALTALIXWebLicense.LastError);
                Assert.Null(entry("Words.kwl"));
                Assert.Equal(iCount - 1, ALTALIXWebLicense.FileCount);
            }
        }

        [Fact]
        public void SelectProfileReturnsTheDialogsValues()
        {
            string[] sDefVBLM = null;
            StandIn.AnswerLevelDialog("Ava", 4, 12, true);
            // No StandIn is used here. Only the dialog answer matters, and it comes back split as
            // "Ava;4;12".
            ALTALIXWebLicense.SelectProfile(ref sDefVBLM, "eng");
            Assert.Equal(new[] { "Ava", "4", "12" }, sDefVBLM);

            StandIn.AnswerLevelDialog("Ava", 4, 12, false);
            Assert.Throws<IndexOutOfRangeException>(() => ALTALIXWebLicense.SelectProfile(ref sDefVBLM, "eng"));
        }
    }
}

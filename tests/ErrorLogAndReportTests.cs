/*
 * Tests the ErrorLogAndReport library against real folders: per-client folder and log paths,
 * appended entries, the email question and draft, zipped logs and virtualized paths. ExpectedDir
 * rebuilds the library's folder rule, and AnswerQuestion answers the modal question box from a
 * timer. ReadZip and AssertZipHolds compare zip entries with files on disk. Because the logs
 * persist between tests, tests that append read the log first and check only the added tail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using SelvaLix;
using SendFileTo;
using Xunit;
using AppClient = SelvaLix.ErrorLogAndReport.AppClient;

namespace ErrorLogAndReportTests
{
    // Started by stubs/windows-folders.sh, so ApplicationData is <root>/C:/Users/User/AppData/Roaming
    // and a backslash in a path the library builds is a plain character of a Linux name. The tests
    // share one log folder; xunit runs the tests of one class one at a time.
    public class ErrorLogAndReportTests
    {
        const string HiddenDir = "IxdeTro-Do Not Delete";
        static readonly string Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        static readonly string Desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        /// <summary>
        /// When the OS major version is above 5, the toolbar's folder is expected under LocalLow
        /// beside Roaming. Otherwise it shares the suite's folder.
        /// </summary>
        static readonly bool ToolbarInLocalLow = Environment.OSVersion.Version.Major > 5;

        static string ExpectedDir(AppClient client)
        {
            // For Roaming "<root>/C:/Users/User/AppData/Roaming" the toolbar case gives
            // "<root>/C:/Users/User/AppData\LocalLow\KeyPadIEToolbar", where each backslash is
            // part of one name.
            return client == AppClient.KeyPadIEToolbar && ToolbarInLocalLow
                ? Path.GetDirectoryName(Roaming) + @"\LocalLow\KeyPadIEToolbar"
                : Roaming + @"\IxdeTro Privacy Suite";
        }

        static string Log(AppClient client)
        {
            return ErrorLogAndReport.GetLogLocation(client, HiddenDir);
        }

        static string ReadOrEmpty(string path)
        {
            // A log not yet written counts as empty, so on a first run the whole file is new
            // content.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        static List<KeyValuePair<string, string>> ReadZip(string path)
        {
            var entries = new List<KeyValuePair<string, string>>();
            // Each entry is read to the end while the zip is open, so the list can be used after
            // the file is closed.
            using (var zip = new ZipFile(path))
            {
                foreach (ZipEntry entry in zip)
                {
                    using (var reader = new StreamReader(zip.GetInputStream(entry)))
                    {
                        entries.Add(new KeyValuePair<string, string>(entry.Name, reader.ReadToEnd()));
                    }
                }
            }
            return entries;
        }

        // Each file is zipped under its parent folder's name and its own name.
        static void AssertZipHolds(List<KeyValuePair<string, string>> entries, string file)
        {
            // Any backslash left in the built name becomes '/', the separator the zip entry names
            // use.
            string name = (Path.GetFileName(Path.GetDirectoryName(file)) + "/" + Path.GetFileName(file)).Replace('\\', '/');
            string content = File.ReadAllText(file);
            Assert.Contains(entries, e => e.Key == name && e.Value == content);
        }

        // Calls EmailSupport while a timer reads the question box and clicks the button named by answer.
        static string[] AnswerQuestion(string customerMessage, string answer)
        {
            string[] seen = null;
            // A Windows Forms timer ticks on the UI thread while the modal box runs its message
            // loop, so it can reach the box that EmailSupport is blocked on.
            var timer = new Timer { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    // The question box is found by reflection on its private field msgbox_text;
                    // every other open form is skipped.
                    var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text == null)
                    {
                        continue;
                    }
                    // The timer stops before the click, so each call answers one box only.
                    timer.Stop();
                    seen = new[] { form.Text, (string)text.GetValue(form) };
                    // Single throws unless exactly one button carries the answer's text.
                    form.Controls.OfType<Button>().Single(b => b.Text == answer).PerformClick();
                }
            };
            timer.Start();
            try
            {
                ErrorLogAndReport.EmailSupport(AppClient.IxdeTroMain, "last error", customerMessage, "support@example.com", HiddenDir);
            }
            finally
            {
                timer.Dispose();
            }
            // The result stays null if no question box appeared before EmailSupport returned.
            return seen;
        }

        [Fact]
        public void GetAppDataDir_GivesAndCreatesEachClientsFolder()
        {
            foreach (AppClient client in Enum.GetValues(typeof(AppClient)))
            {
                if (Directory.Exists(ExpectedDir(client)))
                {
                    // Deleting the folder first proves that GetAppDataDir creates it rather than
                    // only finding it.
                    Directory.Delete(ExpectedDir(client), true);
                }
                Assert.Equal(ExpectedDir(client), ErrorLogAndReport.GetAppDataDir(client, HiddenDir));
                Assert.True(Directory.Exists(ExpectedDir(client)));
            }
        }

        [Fact]
        public void GetLogLocation_GivesEachClientsFileInItsFolder()
        {
            Assert.Equal(ExpectedDir(AppClient.IxdeTroMain) + @"\IxdeTroSuiteMainAppLog.txt", Log(AppClient.IxdeTroMain));
            Assert.Equal(ExpectedDir(AppClient.KeyPadIEToolbar) + @"\KeyPadIEToolbarLog.txt", Log(AppClient.KeyPadIEToolbar));
            Assert.Equal(ExpectedDir(AppClient.RegApp) + @"\RegAppLog.txt", Log(AppClient.RegApp));
        }

        [Fact]
        public void WriteDataToAppLog_KeepsEachEntryWithTimeAndVersion()
        {
            string before = ReadOrEmpty(Log(AppClient.RegApp));
            ErrorLogAndReport.WriteDataToAppLog("first entry", AppClient.RegApp);
            ErrorLogAndReport.WriteDataToAppLog("second entry", AppClient.RegApp);

            string log = File.ReadAllText(Log(AppClient.RegApp));
            // Earlier content must stay as the log's prefix, so writing only appends.
            Assert.StartsWith(before, log);
            // Each entry is a header line and a text line, each ending in a newline. So "h1\nfirst
            // entry\nh2\nsecond entry\n" splits into five parts, the last one empty.
            string[] lines = log.Substring(before.Length).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal(5, lines.Length);
            Assert.Equal(new[] { "first entry", "second entry", "" }, new[] { lines[1], lines[3], lines[4] });
            foreach (string header in new[] { lines[0], lines[2] })
            {
                string suffix = " " + Application.ProductVersion;
                Assert.EndsWith(suffix, header);
                // A header is a date and time, a space and the product version. Removing the
                // suffix must leave text that DateTime parses.
                Assert.True(DateTime.TryParse(header.Substring(0, header.Length - suffix.Length), out _), header);
            }
        }

        [Fact]
        public void EmailSupport_AsksWithTheMessage_NoSendsNothing_YesOpensADraftWithTheLogs()
        {
            ErrorLogAndReport.WriteDataToAppLog("main entry", AppClient.IxdeTroMain);
            ErrorLogAndReport.WriteDataToAppLog("toolbar entry", AppClient.KeyPadIEToolbar);
            string before = File.ReadAllText(Log(AppClient.IxdeTroMain));

            // A non-empty customer message is followed by the question. An empty one shows only a
            // fixed sentence. Answering No both times must leave no draft.
            Assert.Equal(new[] { "Error Report", "Disk full. Would you like to report this via Email?" }, AnswerQuestion("Disk full.", "No"));
            Assert.Equal(new[] { "Error Report", "An Error has occurred." }, AnswerQuestion("", "No"));
            Assert.Null(MAPI.LastPopup);

            AnswerQuestion("Disk full.", "Yes");
            // Only the main and toolbar logs are attached, in that order; the RegApp log is not.
            Assert.Equal(new[] { Log(AppClient.IxdeTroMain), Log(AppClient.KeyPadIEToolbar) }, MAPI.LastPopup.Attachments);
            Assert.Equal(new[] { "support@example.com" }, MAPI.LastPopup.RecipientsTo);
            Assert.Equal("Error Report for version" + Application.ProductVersion, MAPI.LastPopup.Subject);
            // Asking for and drafting the report adds nothing to the main log.
            Assert.Equal(before, File.ReadAllText(Log(AppClient.IxdeTroMain)));
        }

        [Fact]
        public void CollectLocalLogs_ZipsEachLogToTheDesktop()
        {
            foreach (AppClient client in Enum.GetValues(typeof(AppClient)))
            {
                ErrorLogAndReport.WriteDataToAppLog("collected from " + client, client);
            }
            // On Linux this is one file on the Desktop whose name begins with a backslash,
            // matching how the library joins the path.
            string zip = Desktop + @"\logs.zip";

            ErrorLogAndReport.CollectLocalLogs("", "logs.zip");

            var entries = ReadZip(zip);
            foreach (AppClient client in Enum.GetValues(typeof(AppClient)))
            {
                AssertZipHolds(entries, Log(client));
            }
        }

        [Fact]
        public void CollectLocalLogs_TakesUsbLogsAndTheToolbarsVirtualizedCopy()
        {
            // Under Mono the USB logs are files named "ErrorLogAndReportTests-USB\<log>" in /tmp, one folder below the root.
            string usb = "/tmp/ErrorLogAndReportTests-USB";
            var usbLogs = new[] { "IxdeTroSuiteMainAppLog.txt", "KeyPadIEToolbarLog.txt", "RegAppLog.txt" }.Select(name => usb + @"\" + name).ToList();
            foreach (string file in usbLogs)
            {
                File.WriteAllText(file, "older log at " + file);
            }
            ErrorLogAndReport.WriteDataToAppLog("toolbar entry", AppClient.KeyPadIEToolbar);
            string virtualized = ErrorLogAndReport.GetVirtualizedVersion(Log(AppClient.KeyPadIEToolbar));
            // The virtualized folder may not exist yet, so it is created before the copy is
            // written.
            Directory.CreateDirectory(Path.GetDirectoryName(virtualized));
            File.WriteAllText(virtualized, "virtualized toolbar log");

            ErrorLogAndReport.CollectLocalLogs(usb, "usb.zip");

            var entries = ReadZip(Desktop + @"\usb.zip");
            usbLogs.ForEach(file => AssertZipHolds(entries, file));
            AssertZipHolds(entries, Log(AppClient.KeyPadIEToolbar));
            // The virtualized copy is zipped exactly when the toolbar lives under LocalLow.
            Assert.Equal(ToolbarInLocalLow, entries.Any(e => e.Value == "virtualized toolbar log"));
            usbLogs.ForEach(File.Delete);
        }

        [Fact]
        public void CollectLocalLogs_LogsAZipThatCannotBeWritten()
        {
            string before = ReadOrEmpty(Log(AppClient.IxdeTroMain));
            // The '/' makes "No Such Folder" a real, missing subfolder of the Desktop, so the zip
            // cannot be created.
            string zip = Desktop + @"\No Such Folder/logs.zip";

            // The failure does not throw out of CollectLocalLogs; it is written to the main log
            // instead.
            ErrorLogAndReport.CollectLocalLogs("", "No Such Folder/logs.zip");

            Assert.False(File.Exists(zip));
            string added = File.ReadAllText(Log(AppClient.IxdeTroMain)).Substring(before.Length);
            Assert.Contains("DirectoryNotFoundException", added);
        }

        [Fact]
        public void GetVirtualizedVersion_PutsThePathUnderTheVirtualizedFolder()
        {
            string appDataRoot = Path.GetDirectoryName(Roaming);

            // "C:\Users\User\log.txt" loses the colon after its drive letter and is placed under
            // Local\Microsoft\Windows\Temporary Internet Files\Virtualized beside Roaming.
            Assert.Equal(appDataRoot + @"\Local\Microsoft\Windows\Temporary Internet Files\Virtualized\C\Users\User\log.txt",
                ErrorLogAndReport.GetVirtualizedVersion(@"C:\Users\User\log.txt"));
        }
    }
}

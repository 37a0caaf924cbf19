/*
 * Writes each text, either the arguments or one default entry, to every client's log. It then
 * prints each client's data folder and log path, and the toolbar log's virtualized path. Next it
 * zips the local logs to the Desktop and says whether the zip is there. Last, it asks for an
 * emailed error report on the last text and prints the draft, if one was made.
 */
using System;
using System.IO;
using SelvaLix;
using SendFileTo;

namespace Example
{
    static class Program
    {
        const string HiddenDir = "IxdeTro-Do Not Delete";

        static void Main(string[] args)
        {
            string[] texts = args.Length > 0 ? args : new[] { "Example log entry" };
            foreach (string text in texts)
            {
                foreach (ErrorLogAndReport.AppClient client in Enum.GetValues(typeof(ErrorLogAndReport.AppClient)))
                {
                    ErrorLogAndReport.WriteDataToAppLog(text, client);
                }
            }
            foreach (ErrorLogAndReport.AppClient client in Enum.GetValues(typeof(ErrorLogAndReport.AppClient)))
            {
                Console.WriteLine(client + " app data dir: " + ErrorLogAndReport.GetAppDataDir(client, HiddenDir));
                Console.WriteLine(client + " log: " + ErrorLogAndReport.GetLogLocation(client, HiddenDir));
            }
            string toolbarLog = ErrorLogAndReport.GetLogLocation(ErrorLogAndReport.AppClient.KeyPadIEToolbar, HiddenDir);
            Console.WriteLine("Toolbar log's virtualized copy: " + ErrorLogAndReport.GetVirtualizedVersion(toolbarLog));

            const string zipName = "ExampleLogs.zip";
            // As in the tests, an empty first argument names no extra folder of logs, so only the
            // clients' own logs go in the zip.
            ErrorLogAndReport.CollectLocalLogs("", zipName);
            // The library joins the Desktop and the name with a backslash, as on Windows.
            string zipPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + @"\" + zipName;
            Console.WriteLine("Zip: " + zipPath + (File.Exists(zipPath) ? " (there)" : " (missing)"));

            ErrorLogAndReport.EmailSupport(ErrorLogAndReport.AppClient.IxdeTroMain, texts[texts.Length - 1],
                "The example reports its last text.", "support@example.com", HiddenDir);
            Console.WriteLine("Error report asked for.");
            // LastPopup stays null when the question box is answered No, since no draft is made
            // then.
            if (MAPI.LastPopup != null)
            {
                // The MAPI stand-in keeps the draft that a mail client would show.
                Console.WriteLine("Mail draft to " + string.Join(", ", MAPI.LastPopup.RecipientsTo) + ", \"" +
                    MAPI.LastPopup.Subject + "\", attached: " + string.Join(", ", MAPI.LastPopup.Attachments));
            }
        }
    }
}

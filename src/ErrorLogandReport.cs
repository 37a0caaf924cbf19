using System;
using System.Collections.Generic;
using IxdeTroStringFunctions;
using System.IO;
using System.Windows.Forms;
using SendFileTo;
using ICSharpCode.SharpZipLib.Zip;

namespace SelvaLix
{
    public static class ErrorLogAndReport
    {
        public enum AppClient
        {
            IxdeTroMain,
            KeyPadIEToolbar,
            RegApp
        }

        /// <summary>
        /// returns the app data dir for the client, or if running from the drive, the driveexe folder
        /// </summary>
        public static string GetAppDataDir(AppClient theClient, string DriveHiddenDir)
        {
            string theAppDataDir = "";
            string curExecPath = Application.ExecutablePath;
            // Dropping the first character removes the drive letter, so the check matches on any
            // drive. For example, "E:\IxdeTro-Do Not Delete\DriveEXE\app.exe" becomes
            // ":\IxdeTro-Do Not Delete\DriveEXE", which equals ":\" + DriveHiddenDir +
            // "\DriveEXE".
            string newExecPath = curExecPath.Substring(1, curExecPath.LastIndexOf('\\') - 1);
            if (newExecPath == @":\" + DriveHiddenDir + @"\DriveEXE")
            {
                // When run from the drive, the folder holding the executable serves as the app
                // data dir and nothing is created.
                theAppDataDir = Directory.GetParent(Application.ExecutablePath).ToString();
            }
            else
            {
                theAppDataDir=Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                switch (theClient)
                {
                    case AppClient.KeyPadIEToolbar:
                        theAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                        // Major version 6 and above is Vista or later, where the toolbar's data
                        // goes under the LocalLow folder beside the roaming app data folder.
                        if (Environment.OSVersion.Version.Major > 5)
                        {
                            //vista or greater should go in locallow
                            theAppDataDir = StringFunctions.AddSlash(StringFunctions.AddSlash(Path.GetDirectoryName(theAppDataDir)) + "LocalLow") + "KeyPadIEToolbar";
                            if (!Directory.Exists(theAppDataDir))
                            {
                                // Each branch creates its folder here, so callers can write into
                                // the returned path straight away.
                                Directory.CreateDirectory(theAppDataDir);
                            }
                        }
                        else
                        {
                            theAppDataDir = StringFunctions.AddSlash(theAppDataDir) + "IxdeTro Privacy Suite";
                            if (!Directory.Exists(theAppDataDir))
                            {
                                Directory.CreateDirectory(theAppDataDir);
                            }
                        }
                        break;
                    default:
                        theAppDataDir = StringFunctions.AddSlash(theAppDataDir) + "IxdeTro Privacy Suite";
                        if (!Directory.Exists(theAppDataDir))
                        {
                            Directory.CreateDirectory(theAppDataDir);
                        }
                        break;
                }
            }
            return theAppDataDir;
        }

        /// <summary>
        /// writes passed in data in a standard format to the app log, using the default drivehiddendir name
        /// </summary>
        public static void WriteDataToAppLog(string DataToWrite, AppClient theClient)
        {
            WriteDataToAppLog(DataToWrite, theClient, "IxdeTro-Do Not Delete");
        }


        /// <summary>
        /// writes passed in data in a standard format to the app log
        /// </summary>
        public static void WriteDataToAppLog(string DataToWrite, AppClient theClient, string DriveHiddenDir)
        {
            string LogLocation = GetLogLocation(theClient, DriveHiddenDir);
            // The second argument opens the file for appending, creating it if needed, so earlier
            // entries are kept.
            using (StreamWriter sw = new StreamWriter(LogLocation, true))
            {
                // Each entry starts with the local time and the product version, followed by the
                // data on its own line.
                sw.WriteLine(DateTime.Now.ToString() + " " + Application.ProductVersion);
                sw.WriteLine(DataToWrite);
                sw.Close();
            }
        }

        /// <summary>
        /// returns location for the log file for the desired client
        /// </summary>
        public static string GetLogLocation(AppClient theClient, string DriveHiddenDir)
        {
            string theLocation = "";
            if (RunningFromDrive() == false)
            {
                // Each client gets its own app data folder from GetAppDataDir, which also creates
                // that folder.
                theLocation = StringFunctions.AddSlash(GetAppDataDir(theClient,DriveHiddenDir));
            }
            else
            {
                // When running from the drive, logs sit beside the executable.
                theLocation = StringFunctions.AddSlash(Path.GetDirectoryName(Application.ExecutablePath));
            }

            switch (theClient)
            {
                case AppClient.IxdeTroMain:
                    theLocation += "IxdeTroSuiteMainAppLog.txt";
                    break;
                case AppClient.KeyPadIEToolbar:
                    theLocation += "KeyPadIEToolbarLog.txt";
                    break;
                case AppClient.RegApp:
                    theLocation += "RegAppLog.txt";
                    break;
            }
            return theLocation;
        }

        /// <summary>
        /// creates a default email message so the customer can send the error that occurred in an email to support
        /// </summary>
        public static void EmailSupport(AppClient theClient, string lastErr, string CustomerMessage, string mailrecip, string DriveHiddenDir)
        {
            try
            {
                // An empty message falls back to a generic one. A non-empty message gets the
                // report question appended.
                if (CustomerMessage == "")
                {
                    CustomerMessage = "An Error has occurred.";
                }
                else
                {
                    CustomerMessage = CustomerMessage + " Would you like to report this via Email?";
                }
                // Nothing is sent unless the user answers Yes.
                if (MessageBox.Show(CustomerMessage, "Error Report", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    MAPI theMapi = new MAPI();
                    // Only logs that exist are attached, and only the main and toolbar logs; the
                    // RegApp log is not attached.
                    if (File.Exists(GetLogLocation(AppClient.IxdeTroMain, DriveHiddenDir)) == true)
                    {
                        theMapi.AddAttachment(GetLogLocation(AppClient.IxdeTroMain, DriveHiddenDir));
                    }
                    if (File.Exists(GetLogLocation(AppClient.KeyPadIEToolbar, DriveHiddenDir)) == true)
                    {
                        theMapi.AddAttachment(GetLogLocation(AppClient.KeyPadIEToolbar, DriveHiddenDir));
                    }

                    theMapi.AddRecipientTo(mailrecip);
                    string theSubject = "";
                    string theBody = "What I was doing:\r\n\r\n";
                    switch (theClient)
                    {
                        case AppClient.IxdeTroMain:
                            theSubject = "Error Report for version" + Application.ProductVersion;
                            break;
                        case AppClient.KeyPadIEToolbar:
                            theSubject = "Error Report for version" + Application.ProductVersion;
                            break;
                    }
                    // The mail client's draft carries the logs; the mailto link is the fallback
                    // when it cannot be opened.
                    int popupResult = theMapi.SendMailPopup(theSubject, theBody);
                    if (popupResult != 0)
                    {
                        theBody = (theBody + lastErr).Replace(@"F:\Documents for Alex\Visual Studio 2008\Projects\IxdeTro KeyPad New UI", "");
                        // The body is escaped as data so line breaks, spaces, '&' and '#' survive
                        // inside the mailto link.
                        theBody = Uri.EscapeDataString(theBody);
                        // The default mail handler opens a draft; the user still has to send it.
                        System.Diagnostics.Process.Start("mailto:" + mailrecip + "?subject=" + theSubject + "&body=" + theBody);
                    }
                }
            }
            catch(Exception er)
            {
                // Any failure is written to the log instead of being thrown, using the default
                // hidden dir name rather than the DriveHiddenDir parameter.
                WriteDataToAppLog(er.ToString(),theClient,"IxdeTro-Do Not Delete");
            }
        }

        /// <summary>
        /// collects main, toolbar, and regapp log file(s), zips them, and puts the file in the desktop by default
        /// </summary>
        public static void CollectLocalLogs(string USBDrivePath,string TargetFile)
        {
            try
            {
                //figure out where to put the final file
                if (RunningFromDrive())
                {
                    // The first three characters are the drive root, such as "E:\", so the zip
                    // lands at the top of the portable drive.
                    TargetFile = Application.ExecutablePath.Substring(0, 3) + TargetFile;
                }
                else
                {
                    // On the PC, the zip goes to the user's desktop.
                    TargetFile = StringFunctions.AddSlash(Environment.GetFolderPath(Environment.SpecialFolder.Desktop)) + TargetFile;
                }
                //generate a list of available log files
                List<string> fileLst = new List<string>();
                // An empty hidden dir is passed here; it only affects the drive-folder check in
                // GetAppDataDir.
                string curPath = ErrorLogAndReport.GetLogLocation(AppClient.KeyPadIEToolbar,"");
                if (File.Exists(curPath))
                {
                    fileLst.Add(curPath);
                }
                //if vista or greater check for virutalized location
                if (Environment.OSVersion.Version.Major > 5)
                {
                    // Vista or later can keep a virtualized copy of the toolbar log; both the real
                    // copy and the virtualized copy are collected when present.
                    curPath = GetVirtualizedVersion(curPath);
                    if (File.Exists(curPath))
                    {
                        fileLst.Add(curPath);
                    }
                }
                //regapp may not have logs
                curPath = ErrorLogAndReport.GetLogLocation(AppClient.RegApp,"");
                if (File.Exists(curPath))
                {
                    fileLst.Add(curPath);
                }
                //get the main log location
                

                //if no usbdrivepath is passed in or we're running from the drive, just get the main log from the exe's current location
                string driveHidDir = GetHiddenDirName(USBDrivePath);
                // The hidden dir name comes from the USB path, so the main log is looked up the
                // same way the main app writes it.
                curPath = GetLogLocation(AppClient.IxdeTroMain,driveHidDir);
                
                if (File.Exists(curPath))
                {
                    fileLst.Add(curPath);
                }
                
                // When running from the drive, the drive's logs were already found next to the
                // executable. Scanning the USB root only applies when running from the PC with a
                // drive path given.
                if (!RunningFromDrive() && USBDrivePath != "")
                {
                    {
                        //otherwise, search for other ones in most likely locations, if they haven't been found, yet (for instance, ran RegApp to boot media first and has older log files)
                        curPath = StringFunctions.AddSlash(USBDrivePath) + "IxdeTroSuiteMainAppLog.txt";
                        if (File.Exists(curPath))
                        {
                            fileLst.Add(curPath);
                        }
                    }
                    //check for toolbar
                    {
                        curPath = StringFunctions.AddSlash(USBDrivePath) + "KeyPadIEToolbarLog.txt";
                        if (File.Exists(curPath))
                        {
                            fileLst.Add(curPath);
                        }
                    }
                    {
                        curPath = StringFunctions.AddSlash(USBDrivePath) + "RegAppLog.txt";
                        if (File.Exists(curPath))
                        {
                            fileLst.Add(curPath);
                        }
                    }
                }

                //zip all files
                using (ZipOutputStream s = new ZipOutputStream(File.Create(TargetFile)))
                {
                    s.SetLevel(9); // 0-9, 9 being the highest level of compression
                    foreach (string curFile in fileLst)
                    {
                        //get just the filename and parent folder to mimic the folder structure (just the filename at a drive root)
                        string fileToAdd = Path.Combine(Path.GetFileName(Path.GetDirectoryName(curFile)), Path.GetFileName(curFile));
                        ZipEntry entry = new ZipEntry(fileToAdd);
                        s.PutNextEntry(entry);
                        using (FileStream fs = File.OpenRead(curFile))
                        {
                            // The whole log is read into one buffer with a single Read call, so
                            // its full size is held in memory.
                            byte[] buffer = new byte[fs.Length];
                            fs.Read(buffer, 0, buffer.Length);
                            s.Write(buffer, 0, buffer.Length);
                            fs.Close();
                        }
                    }
                    s.Finish();
                    s.Close();
                }
            }
            catch (Exception er)
            {
                // A failure while zipping is logged to the main log rather than thrown, so the
                // caller gets no zip and no exception.
                WriteDataToAppLog(er.ToString(),AppClient.IxdeTroMain,GetHiddenDirName(USBDrivePath));
            }
        }

        /// <summary>
        /// gets hidden dir name
        /// </summary>
        static string GetHiddenDirName(string USBDrivePath)
        {
            string hiddendirname = "";
            // A name is taken only when the path has at least two backslashes.
            // "E:\Hidden\DriveEXE" gives "Hidden", while "E:\" or "" gives "".
            if (USBDrivePath != "" && USBDrivePath.IndexOf(@"\") != USBDrivePath.LastIndexOf(@"\"))
            {
                int begpos = USBDrivePath.IndexOf(@"\") + 1;
                int endpos = USBDrivePath.IndexOf(@"\", begpos);
                hiddendirname = USBDrivePath.Substring(begpos, endpos - begpos);
            }
            return hiddendirname;
        }

        /// <summary>
        /// given path to a file on disk, returns the virtualized version on disk
        /// </summary>
        public static string GetVirtualizedVersion(string curFile)
        {
            //walk up from the appdata folder to the AppData root
            string newTestPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (newTestPath.EndsWith(@"\"))
            {
                newTestPath = newTestPath.Remove(newTestPath.Length - 1);
            }
            // This walks up the roaming app data path one folder at a time until the last folder
            // name ends with "AppData".
            while (!newTestPath.EndsWith("AppData"))
            {
                newTestPath = Path.GetDirectoryName(newTestPath);
                if (newTestPath.EndsWith(@"\"))
                {
                    newTestPath = newTestPath.Remove(newTestPath.Length - 1);
                }
            }
            string toRet = StringFunctions.AddSlash(newTestPath) + @"Local\Microsoft\Windows\Temporary Internet Files\Virtualized\";
            // Only the first colon is removed, so "C:\Users\x\log.txt" is appended as
            // "C\Users\x\log.txt" under the Virtualized folder.
            string newCombine = curFile.Remove(curFile.IndexOf(':'), 1);
            toRet = StringFunctions.AddSlash(toRet) + newCombine;
            return toRet;
        }
        
        static bool RunningFromDrive()
        {
            // Any executable path containing "DriveEXE" counts as running from the drive; this
            // check is looser than the one in GetAppDataDir.
            if (Application.ExecutablePath.Contains("DriveEXE"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}

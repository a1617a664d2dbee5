/*
 * Runs the Windows esentutl.exe tool from the system folder to repair, recover or defragment ESE
 * database files. Each public operation builds a command line and hands it to RunEsentUtility,
 * logging and rethrowing any exception. RunEsentUtility starts the tool through WrappedProcess and
 * waits up to MAX_RUNTIME. On timeout it closes the tool's popup dialogs and reports false, and
 * then it logs whatever stderr and stdout lines were captured. Both recovery methods skip the tool
 * and report success when the expected transaction log is missing.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using MitalixLogging;

namespace CalmeVel
{
    public class EsentUtl
    {
        // Win32 API's
        [DllImport("user32.dll", SetLastError = false)]
        static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
        [DllImport("user32.dll", SetLastError = false)]
        static extern IntPtr SendMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

        // Win32 consts
        private const uint GW_ENABLEDPOPUP = 6;
        /// <summary>
        /// Standard Win32 values: posting WM_SYSCOMMAND with SC_CLOSE asks a window to close the
        /// same way its title-bar close button does.
        /// </summary>
        private const uint WM_SYSCOMMAND = 274;
        private const int SC_CLOSE = 61536;

        //20s
        private const int MAX_RUNTIME = 20 * 1000;

        /// <summary>
        /// Holds no state, so one instance can serve any number of calls in sequence.
        /// </summary>
        public EsentUtl() { }


        public bool RepairDB(string dbName)
        {
            MitalixLogger.FunctionEnter();
            bool retVal = false;
            try
            {
                // Repair mode (/p) on the quoted database path, with /o suppressing the tool's
                // banner; the quotes keep paths containing spaces as one argument.
                retVal = RunEsentUtility(String.Format("/p \"{0}\" /o", dbName), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            }
            catch (Exception e)
            {
                MitalixLogger.Log(LoggingLevel.Error, e, "Utility repair failed");
                MitalixLogger.Log(LoggingLevel.Normal, e, "Esentutl.exe failed");
                throw;
            }
            MitalixLogger.FunctionExit();
            return retVal;
        }


        public bool RecoverDB(string dbName)
        {
            MitalixLogger.FunctionEnter();
            bool retVal = false;
            try
            {
                // if the log is not present fail the recovery avoiding a corrupt DB
                String dirpath = Path.GetDirectoryName(dbName);
                // The log name is fixed, so recovery is attempted only for databases whose V01 log
                // sits in the same folder as the database file.
                String logpath = Path.Combine(dirpath, "V01.log");

                if (File.Exists(logpath))
                {
                    // Log, system and database folders are all the database's own directory, so a
                    // database at C:\data\x.edb runs with /l, /s and /d set to "C:\data".
                    retVal = RunEsentUtility(String.Format("/r {0} /l \"{1}\" /s \"{2}\" /d \"{3}\" /t /o", "v01", dirpath, dirpath, dirpath), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                }
                else
                {
                    MitalixLogger.Log(LoggingLevel.Normal, String.Format("Recover bypassed as the log file {0} is not present", logpath));
                    // A missing log is treated as nothing to replay, so callers see success rather
                    // than a failed recovery.
                    retVal = true;
                }
            }
            catch (Exception e)
            {
                MitalixLogger.Log(LoggingLevel.Error, e, "Utility recovery failed");
                MitalixLogger.Log(LoggingLevel.Normal, e, "Esentutl.exe failed");
                throw;
            }
            MitalixLogger.FunctionExit();
            return retVal;
        }


        public bool RecoverSpartanDB(String dbName, String defaultDir)
        {
            MitalixLogger.FunctionEnter();
            bool retVal = false;
            try
            {
                string dirpath = Path.GetDirectoryName(dbName);
                // For C:\app\db.edb this checks C:\app\LogFiles\edb.log.
                string logpath = Path.Combine(Path.Combine(Path.GetDirectoryName(dbName), @"LogFiles"), "edb.log");

                // special case the spartan DB as it is stored in a diff dir
                if (File.Exists(logpath))
                {
                    // The "logfiles" path is relative, so it resolves against defaultDir, the
                    // process working directory, and not against the database's folder.
                    retVal = RunEsentUtility("/r edb /l logfiles /8", defaultDir);
                }
                else
                {
                    MitalixLogger.Log(LoggingLevel.Normal, String.Format("Recover bypassed as the log file {0} is not present", logpath));
                    retVal = true;
                }
            }
            catch (Exception e)
            {
                MitalixLogger.Log(LoggingLevel.Error, e, "Utility recovery failed");
                MitalixLogger.Log(LoggingLevel.Normal, e, "Esentutl.exe failed");
                throw;
            }
            MitalixLogger.FunctionExit();
            return retVal;
        }


        public bool DefragDB(String dbName)
        {
            MitalixLogger.FunctionEnter();
            String exe = GetEsentUtlExeName();
            bool retVal = false;
            try
            {
                // Defragmentation (/d) with verbose output (/v); like repair, it runs from the
                // local application data folder.
                retVal = RunEsentUtility(String.Format("/d \"{0}\" /v", dbName), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            }
            catch (Exception e)
            {
                MitalixLogger.Log(LoggingLevel.Error, e, "Utility defrag failed");
                MitalixLogger.Log(LoggingLevel.Normal, e, "Esentutl.exe failed");
                throw;
            }
            MitalixLogger.FunctionExit();
            return retVal;
        }


        private bool RunEsentUtility(String parameters, String defaultDir)
        {
            // Starts as true and becomes false only on timeout, so a run that exits within the
            // limit counts as success whatever the tool reported.
            bool retVal = true;
            using (var process = new System.Diagnostics.Process())
            {
                process.StartInfo = new System.Diagnostics.ProcessStartInfo(GetEsentUtlExeName(), parameters)
                {
                    WorkingDirectory = defaultDir,
                    CreateNoWindow = true
                };

                //ESENT utility does not close some of the dialog boxes appearing on error, the fix is to kill this new. ..
                WrappedProcess w = new WrappedProcess(process);
                w.Start();

                //WaitForExit() : - this returns without waiting for the utility to close
                //WaitForExit......Don't really clean up all the resources, should not be called multiple times on the same process since we end up reinitializing everything
                //WaitForInputIdle() does not work on process it is meant for UI
                //so we loop here on ESET utility

                bool exit = w.WaitForExit(MAX_RUNTIME);

                MitalixLogger.Log(LoggingLevel.Normal, String.Format("Esent utility exited with {0}", exit));
                if (!exit)
                {
                    // Closing the dialogs is attempted before the output is read, so the tool can
                    // finish writing once its popups are dismissed.
                    CloseEsentUtlDialogs(w);
                    retVal = false;
                }

                // The captured lines are read only after the wait; each line is tab-indented under
                // a header so multi-line output stays readable in the log.
                String[] err = w.standardError;
                if (err.Length > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("\tStdErr details\r\n");
                    foreach (String s in err)
                    {
                        sb.Append(String.Format("\t\t{0}\r\n", s));
                    }
                    MitalixLogger.Log(LoggingLevel.Normal, String.Format("Err: {0}", sb.ToString()));
                }

                String[] info = w.standardOutput;
                if (info.Length > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("\tStdOut details\r\n");
                    foreach (String s in info)
                    {
                        sb.Append(String.Format("\t\t{0}\r\n", s));
                    }
                    MitalixLogger.Log(LoggingLevel.Normal, String.Format("Out: {0}", sb.ToString()));
                }
            }
            return retVal;
        }

        private String GetEsentUtlExeName()
        {
            // Built from the System folder rather than a bare name, so the tool is not looked up
            // through the PATH variable.
            String utlPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "esentutl.exe");
            MitalixLogger.Log(LoggingLevel.Normal, String.Format("looking for esentutl at {0}", utlPath));
            return utlPath;
        }

        private void CloseEsentUtlDialogs(WrappedProcess wProc)
        {
            // Refresh updates the cached process information so that MainWindowHandle reflects
            // windows created after the process started.
            wProc.Refresh();

            // Enumerate windows (top-level only) to find a candiate:
            IntPtr topWindow = wProc.MainWindowHandle;
            // Repeatedly asks for the enabled popup owned by the main window and closes it. The
            // loop stops when there is none, when the main window itself is returned, or when the
            // same handle comes back twice in a row because the close did not take effect.
            for (IntPtr h = GetWindow(topWindow, GW_ENABLEDPOPUP), last = IntPtr.Zero; h != IntPtr.Zero && h != topWindow && h != last; last = h, h = GetWindow(topWindow, GW_ENABLEDPOPUP))
            {
                SendMessage(h, WM_SYSCOMMAND, (IntPtr)SC_CLOSE, IntPtr.Zero);
            }
        }
    }
}

/*
 * Wraps a System.Diagnostics.Process so that its standard output and error are collected line by
 * line into in-memory lists while it runs. Start turns on redirection and asynchronous reading,
 * each handler appends its line under the list's own lock, and the array properties hand out
 * snapshots taken under that same lock.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace CalmeVel {
    public class WrappedProcess {
        public readonly Process process;
        protected readonly List<string> vstandardError = new List<string>();

        protected readonly List<string> vstandardOutput = new List<string>();

        public WrappedProcess(Process process) {
            this.process = process;
        }

        /// <summary>
        /// ToArray inside the lock returns a copy, so callers can iterate it while the handlers
        /// keep adding lines.
        /// </summary>
        public string[] standardOutput { get { lock (vstandardOutput) { return vstandardOutput.ToArray(); } } }
        public string[] standardError { get { lock (vstandardError) { return vstandardError.ToArray(); } } }
        public bool HasExited => process.HasExited;
        public int ExitCode => process.ExitCode;
        public nint MainWindowHandle => process.MainWindowHandle;

        public void Refresh() {
            process.Refresh();
        }

        public bool Start() {
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardOutput = true;
            // Redirection requires UseShellExecute to be false, and the handlers must be attached
            // before reading begins so that no line is dropped.
            process.StartInfo.UseShellExecute = false;
            process.OutputDataReceived += outputHandler;
            process.ErrorDataReceived += errHandler;
            var s = process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return s;
        }

        /// <summary>
        /// A value of -1 waits with no limit; on a false result the process is still running and
        /// lines may still arrive.
        /// </summary>
        public bool WaitForExit(int milliseconds = -1) {
            bool exited = process.WaitForExit(milliseconds);
            if (exited) {
                // only the overload without a timeout waits for the output handlers to finish
                process.WaitForExit();
            }
            return exited;
        }

        public bool WaitForInputIdle(int milliseconds = -1) {
            return process.WaitForInputIdle(milliseconds);
        }

        // the handlers run on pool threads, and the end of a stream comes as null, which is no line
        private void outputHandler(object sender, DataReceivedEventArgs outline) {
            if (outline.Data != null) {
                lock (vstandardOutput) {
                    vstandardOutput.Add(outline.Data);
                }
            }
        }

        private void errHandler(object sender, DataReceivedEventArgs outline) {
            if (outline.Data != null) {
                lock (vstandardError) {
                    vstandardError.Add(outline.Data);
                }
            }
        }
    }
}

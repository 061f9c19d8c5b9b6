/*
 * Keeps a logon-time scheduled task in step with a setting by running schtasks.exe hidden, with
 * its output captured. Run returns the exit code and the combined output text. IsOn treats a
 * successful query as the task existing. Set creates or deletes the task and turns a nonzero exit
 * code into the tool's trimmed output.
 */
using System;
using System.Diagnostics;

namespace OvpnKlient
{
    /// <summary>
    /// Starts the program at Windows logon through a scheduled task
    /// (highest privileges, started with --tray).
    /// </summary>
    static class Autostart
    {
        /// <summary>
        /// The query, create and delete commands all use this task name, so they address the same
        /// task.
        /// </summary>
        const string Task = "OVPN Klient";

        static int Run(string args, out string output)
        {
            var psi = new ProcessStartInfo("schtasks.exe", args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var p = Process.Start(psi))
            {
                // Standard output is read to its end before standard error. The joined text is the
                // error message that Set returns.
                output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit(15000);
                return p.ExitCode;
            }
        }

        public static bool IsOn()
        {
            try { string o; return Run("/query /tn \"" + Task + "\"", out o) == 0; }
            catch { return false; }
        }

        /// <returns>null on success; otherwise the error text</returns>
        public static string Set(bool on)
        {
            try
            {
                string o;
                // /f lets create replace an existing task of the same name, and lets delete run
                // without a prompt.
                int code = on
                    ? Run("/create /f /tn \"" + Task + "\" /sc onlogon /rl highest /tr \"\\\""
                          + System.Windows.Forms.Application.ExecutablePath + "\\\" --tray\"", out o)
                    : Run("/delete /f /tn \"" + Task + "\"", out o);
                return code == 0 ? null : o.Trim();
            }
            catch (Exception e) { return e.Message; }
        }
    }
}

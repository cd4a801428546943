// Stand-in for the host platform's file helper library: opens a file or folder the engine wrote
// to every user of the machine (here through the Unix permission bits, with chmod).
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace SimplesNET
{
    public static class FileHelper
    {
        /// <summary>
        /// Lets every user read and write the file or folder (folders can also be entered). With
        /// recursive, what a folder holds gets the same. A failure is traced, not thrown: the
        /// data is written either way.
        /// </summary>
        public static void GrantAccess(string path, bool recursive)
        {
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                Trace.TraceWarning("GrantAccess: {0} does not exist.", path);
                return;
            }
            // a+rwX: read and write for all; X adds execute (enter) for folders only, and for
            // files that are executable already.
            var arguments = new StringBuilder();
            if (recursive && Directory.Exists(path))
                arguments.Append("-R ");
            arguments.Append("a+rwX -- ").Append(QuoteArgument(Path.GetFullPath(path)));
            try
            {
                var start = new ProcessStartInfo("chmod", arguments.ToString())
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                };
                using (var process = Process.Start(start))
                {
                    string errors = process.StandardError.ReadToEnd();
                    if (!process.WaitForExit(10000))
                        Trace.TraceWarning("GrantAccess: chmod on {0} did not finish in time.", path);
                    else if (process.ExitCode != 0)
                        Trace.TraceWarning("GrantAccess: chmod on {0} failed ({1}): {2}", path, process.ExitCode, errors.Trim());
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("GrantAccess: cannot change the permissions of {0}: {1}", path, ex.Message);
            }
        }

        /// <summary>
        /// Quotes one argument the way the process start splits the argument string on Unix (as a
        /// shell does): inside single quotes everything is literal, and a single quote itself is
        /// written as '\''.
        /// </summary>
        private static string QuoteArgument(string argument)
        {
            return "'" + argument.Replace("'", "'\\''") + "'";
        }
    }
}

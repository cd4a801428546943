// Stand-in for the host platform's file helper library (SimplesNET).
using System.Diagnostics;
using System.IO;

namespace SimplesNET
{
    public static class FileHelper
    {
        /// Gives every user read and write access to the file or folder (chmod a+rwX). The full
        /// path turns the engine's '\' separators into '/' as MONO_IOMAP does for its own calls.
        public static void GrantAccess(string path, bool recursive)
        {
            string arguments = (recursive ? "-R " : "") + "a+rwX \"" + Path.GetFullPath(path) + "\"";
            using (Process chmod = Process.Start("chmod", arguments))
                chmod.WaitForExit();
        }
    }
}

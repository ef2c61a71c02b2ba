/*
 * Appends timestamped error lines to installer.log in a hidden folder under the game folder.
 */
using System;
using System.IO;
using settlers_installer.shared.constants;

namespace settlers_installer.shared.log
{
    public static class Logger
    {
        private static readonly string LogFolder = Constants.S4HE_AppPath + "\\.settlers-united\\.hdpatch";

        public static void LogError(string message)
        {
            // Created on every call, so logging works before anything else has made the folder.
            Directory.CreateDirectory(LogFolder);
            File.AppendAllText(LogFolder + "\\installer.log", $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} ERROR {message}{Environment.NewLine}");
        }
    }
}

/*
 * Holds the fixed English strings shown in the installer's labels, buttons and messages. These are
 * compile-time constants, so a change takes effect only in code that is rebuilt against it.
 */
namespace settlers_installer.shared.text
{
    public static class TextRepository
    {
        public const string LabelGeneralSettings = "General settings";
        public const string LabelUninstall = "Uninstall the HD patch";
        public const string ButtonUninstall = "Uninstall";
        public const string ButtonDownloadStop = "Stop";
        public const string ButtonResume = "Resume";
        public const string LabelUpdateInstaller = "A new version of the installer is available.";
        public const string ButtonUpdateInstaller = "Update installer";
        public const string LabelUpdatesAvailable = "Updates for the HD patch are available.";
        public const string ButtonUpdatesAvailable = "Download and install";
        /// <summary>
        /// Points to the folder where Logger writes installer.log.
        /// </summary>
        public const string MessageErrorGeneric = "An error occurred. See the log in .settlers-united\\.hdpatch.";
        public const string LabelPlay = "The HD patch is up to date.";
        public const string ButtonPlay = "Play";
        public const string MessageTextDownload = "Downloading";
        public const string MessageTextInstall = "Installing";
        public const string TitleSettings = "Settings";
        public const string ButtonGeneralSettings = "General";
        /// <summary>
        /// Also used as the heading label of the troubleshoot settings page.
        /// </summary>
        public const string ButtonTroubleshootSettings = "Troubleshoot";
    }
}

using System;

namespace settlers_installer.shared.constants
{
    public static class Constants
    {
        // The game folder: the installer runs beside S4_Main.exe.
        public static readonly string S4HE_AppPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
    }
}

using System.IO;
using System.Windows;
using System.Windows.Controls;
using settlers_installer.shared.constants;
using settlers_installer.shared.text;
using Microsoft.Win32;

namespace S4HD_Installer
{
    public partial class GeneralSettingsPage : UserControl
    {
        public GeneralSettingsPage()
        {
            this.InitializeComponent();
            this.LabelGeneralSettings.Content = TextRepository.LabelGeneralSettings;
            this.LabelUnistall.Content = TextRepository.LabelUninstall;
            this.ButtonUnistall.Content = TextRepository.ButtonUninstall;
        }

        private static void RemoveFiles()
        {
            string path1 = Constants.S4HE_AppPath + "\\Plugins\\S4HD-Patch.asi";
            string path2 = Constants.S4HE_AppPath + "\\Plugins\\S4HD-Manager.dll";
            string path3 = Constants.S4HE_AppPath + "\\Plugins\\HDPatch";

            if (File.Exists(path1))
                File.Delete(path1);

            if (File.Exists(path2))
                File.Delete(path2);

            if (Directory.Exists(path3))
                Directory.Delete(path3, true);
        }

        private static void ResetRegistry()
        {
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Settlers United\S4\Game", "HDPatchAssetsVersionInstalled", "0");
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Settlers United\S4\Game", "HDPatchPluginVersionInstalled", "0");
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Settlers United\S4\Game", "HDPatchModApiVersionInstalled", "0");
        }

        private void Uninstall()
        {
            ResetRegistry();
            RemoveFiles();
        }

        private void UninstallButton_Click(object sender, RoutedEventArgs e)
        {
            Uninstall();
        }
    }
}

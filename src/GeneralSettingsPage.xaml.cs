/*
 * Settings page that shows localized labels and uninstalls the HD patch when its button is
 * clicked. Uninstalling first writes "0" to the three installed-version registry values under the
 * game's HKEY_CURRENT_USER key. It then deletes the patch plugin file, the manager DLL and the
 * HDPatch folder under the game's Plugins directory. The page keeps no state of its own, and the
 * game path comes from Constants.
 */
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
            // All visible text comes from TextRepository, so the page follows the localized
            // strings.
            this.LabelGeneralSettings.Content = TextRepository.LabelGeneralSettings;
            this.LabelUnistall.Content = TextRepository.LabelUninstall;
            this.ButtonUnistall.Content = TextRepository.ButtonUninstall;
        }

        private static void RemoveFiles()
        {
            string patchPluginPath = Constants.S4HE_AppPath + "\\Plugins\\S4HD-Patch.asi";
            string managerPath = Constants.S4HE_AppPath + "\\Plugins\\S4HD-Manager.dll";
            string hdPatchFolder = Constants.S4HE_AppPath + "\\Plugins\\HDPatch";

            // Each delete is guarded by an existence check, so items that are already gone are
            // skipped.
            if (File.Exists(patchPluginPath))
                File.Delete(patchPluginPath);

            if (File.Exists(managerPath))
                File.Delete(managerPath);

            // The recursive flag removes the folder together with all its contents.
            if (Directory.Exists(hdPatchFolder))
                Directory.Delete(hdPatchFolder, true);
        }

        private static void ResetRegistry()
        {
            // Only the Installed values are reset; the Downloaded values written by the main
            // window are left as they are.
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

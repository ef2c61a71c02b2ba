/*
 * Code-behind of a WPF control that loads its XAML, then sets the troubleshoot label's text.
 */
using System.Windows.Controls;
using settlers_installer.shared.text;

namespace S4HD_Installer.Settings
{
    public partial class TroubleshootSettingsPage : UserControl
    {
        public TroubleshootSettingsPage()
        {
            this.InitializeComponent();
            this.LabelTroubleshootSettings.Content = TextRepository.ButtonTroubleshootSettings;
        }
    }
}

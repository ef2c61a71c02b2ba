/*
 * Modal settings window with two buttons that swap the page shown in SettingsPageContainer.
 * Assigning a different value to CurrentPage builds a new page instance and highlights that page's
 * button. The constructor selects General, so a page is shown as soon as the window opens.
 */
using System;
using System.Windows;
using S4HD_Installer.Settings;
using settlers_installer.shared.text;

namespace S4HD_Installer
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public enum SettingsPage
        {
            None = 0,
            General = 1,
            Troubleshoot = 2
        }

        /// <summary>
        /// Starts as None, so the constructor's first assignment of General counts as a change.
        /// </summary>
        private SettingsPage currentPage;

        public SettingsPage CurrentPage
        {
            get
            {
                return currentPage;
            }
            set
            {
                // Selecting the page already shown does nothing, so its page object and its state
                // are kept.
                if (currentPage != value)
                {
                    OnPageChange(value);
                }
                currentPage = value;
            }
        }

        private void OnPageChange(SettingsPage value)
        {
            // Both highlights are cleared first, so only the chosen button stays coloured.
            this.GeneralSettingsButton.Background = null;
            this.TroubleshootSettingsButton.Background = null;

            switch (value)
            {
                case SettingsPage.General:
                    this.SettingsPageContainer.Content = new GeneralSettingsPage();
                    this.GeneralSettingsButton.Background = SystemColors.ActiveCaptionBrush;
                    break;

                case SettingsPage.Troubleshoot:
                    this.SettingsPageContainer.Content = new TroubleshootSettingsPage();
                    this.TroubleshootSettingsButton.Background = SystemColors.ActiveCaptionBrush;
                    break;

                // None or any undefined value throws. Because OnPageChange runs before the field
                // is assigned, currentPage keeps its previous value.
                default:
                    throw new ArgumentOutOfRangeException(nameof(value), value, null);
            }
        }

        

        public SettingsWindow()
        {
            this.InitializeComponent();
            this.Title = TextRepository.TitleSettings;
            this.GeneralSettingsButton.Content = TextRepository.ButtonGeneralSettings;
            this.TroubleshootSettingsButton.Content = TextRepository.ButtonTroubleshootSettings;
            CurrentPage = SettingsPage.General;
        }

        private void GeneralSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            CurrentPage = SettingsPage.General;
        }

        private void TroubleshootSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            CurrentPage = SettingsPage.Troubleshoot;
        }
    }
}

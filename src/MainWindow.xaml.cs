/*
 * Main launcher window that checks for HD patch updates for the game, installs them and then
 * starts it. Three ResumableDownloadable objects (Assets, Plugin, ModApi) are kept in static
 * fields and in AllDownloadables. The constructor first compares the launcher version with the
 * online one, then asks each downloadable whether it has an update, and sets uistate from the
 * result. The main button then opens the download page, starts DownloadUpdate, or launches the
 * game. DownloadUpdate handles one downloadable per call, and the Ready state calls
 * HasUpdatesAvailable again, which chains to the next update until none remain and Play is shown.
 */
using settlers_installer.shared.download;
using settlers_installer.shared.exe;
using settlers_installer.shared.html;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using settlers_installer.shared.log;
using settlers_installer.shared.text;
using System.Diagnostics;
using settlers_installer.shared.constants;
using Microsoft.Win32;

namespace S4HD_Installer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static fields, assigned anew each time the MainWindow constructor runs.
        /// </summary>
        private static IDownloadable Plugin;
        private static IDownloadable Assets;
        private static IDownloadable ModApi;

        /// <summary>
        /// Fixed order Assets, Plugin, ModApi; HasUpdatesAvailable and DownloadUpdate walk it in
        /// this order, so assets are always handled first.
        /// </summary>
        private static IDownloadable[] AllDownloadables;
        
        /// <summary>
        /// Major.minor.build of the running executable, e.g. 1.4.2, compared as a plain string with
        /// the online launcher version.
        /// </summary>
        internal static readonly string S4_HDPatchInstallerVersion = Assembly.GetEntryAssembly().GetName().Version.ToString(3);
        /// <summary>
        /// Branch name put into every API query; it falls back to "release" when the value is
        /// missing from the key.
        /// </summary>
        internal static readonly string S4_HDPatchBranch = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Settlers United\S4\Game", "HDPatchBranch", "release");

        private enum UISate
        {
            InstallerUpdate,
            UpdatesAvailable,
            Ready,
            Downloading,
            Installing,
            ResumableDownload,
            UninstallReady,
            Play,
            Error
        }

        /// <summary>
        /// Starts as Error until the constructor picks the first real state.
        /// </summary>
        private UISate uistate = UISate.Error;
        /// <summary>
        /// Token handed to every download; it is cancelled on application exit and replaced after
        /// the stop button cancels it.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();

        public MainWindow()
        {
            InitializeComponent();

            // Html.GetHTML runs here in the constructor, so the download URL for each part is
            // fetched synchronously before the window is shown.
            Assets = new ResumableDownloadable("Assets", @"\.settlers-united\.hdpatch\assets.zip",
                @"\Plugins\HDPatch", @"\Plugins\HDPatch\settings\version.txt",
                Html.GetHTML($"https://api.game-mod.example/patch/url?asset=assets&branch={S4_HDPatchBranch}"),
                $"https://api.game-mod.example/patch/version?asset=assets&branch={S4_HDPatchBranch}", cts.Token);

            Plugin = new ResumableDownloadable("Plugin", @"\.settlers-united\.hdpatch\plugin.zip",
                @"\Plugins", @"\Plugins\S4HD-Patch.asi",
                Html.GetHTML($"https://api.game-mod.example/patch/url?asset=plugin&branch={S4_HDPatchBranch}"),
                $"https://api.game-mod.example/patch/version?asset=plugin&branch={S4_HDPatchBranch}", cts.Token);

            ModApi = new ResumableDownloadable("ModApi", @"\.settlers-united\.hdpatch\modapi.zip",
                "", @"\S4ModApi.dll",
                Html.GetHTML($"https://api.game-mod.example/patch/url?asset=modapi&branch={S4_HDPatchBranch}"),
                $"https://api.game-mod.example/patch/version?asset=modapi&branch={S4_HDPatchBranch}", cts.Token);

            AllDownloadables = new IDownloadable[]{ Assets, Plugin, ModApi };
            
            Application.Current.Exit += (s, arg) => { cts.Cancel(); };

            // Handlers are registered on the ResumableDownloadable type rather than per instance,
            // so one completion handler and one progress handler serve all three downloads.
            ResumableDownloadable.AddCompleteEventHandler(DownloadFileEventCompletedHDPatch);
            ResumableDownloadable.AddProgressChangedEventHandler(DownloadProgressChanged);

            ProgressBarButton.Content = TextRepository.ButtonDownloadStop;
            ResumeButton.Content = TextRepository.ButtonResume;
            
            Application.Current.Exit += (s, arg) => { cts.Cancel(); };
            
            
            // A newer launcher takes priority over patch updates; patch updates are only checked,
            // with CheckOnly true so nothing starts yet, when the launcher is current.
            if (CheckInstallerUpdateReady())
            {
                uistate = UISate.InstallerUpdate;
                GUIUpdater(uistate);
            }
            else if (HasUpdatesAvailable(true))
            {
                uistate = UISate.UpdatesAvailable;
                GUIUpdater(uistate);
            }
            else
            {
                uistate = UISate.Play;
                GUIUpdater(uistate);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (uistate == UISate.InstallerUpdate)
            {
                OpenBrowser("https://game-mod.example/#downloads");
                // The process exits right after opening the browser, so the outdated launcher goes
                // no further.
                Environment.Exit(0);
            }
            else if (uistate == UISate.UpdatesAvailable)
            {
                // Exe.CheckandSetLaa runs every time an update is started from this button, before
                // DownloadUpdate.
                Exe.CheckandSetLaa();
                DownloadUpdate();
            }
            else
            {
                // Every other state falls through to Play, which starts the game and exits.
                Play();
            }
        }

        private bool CheckInstallerUpdateReady()
        {
            string onlineVersion = Html.GetHTML($"https://api.game-mod.example/patch/version?asset=launcher&branch={S4_HDPatchBranch}");
            // A null reply is treated as no update; any other difference, older or newer, counts
            // as an update, because the strings are only compared for equality.
            if (onlineVersion != null && onlineVersion != S4_HDPatchInstallerVersion)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Applies one state's label, button and container visibility; it never stores the state,
        /// so callers set uistate themselves when Button_Click must follow it.
        /// </summary>
        private void GUIUpdater(UISate UIState, bool OnlyCheck = false)
        {
            switch (UIState)
            {
                case UISate.InstallerUpdate:
                    DownloadLabel.Content = TextRepository.LabelUpdateInstaller;
                    Button.Content = TextRepository.ButtonUpdateInstaller;
                    Button.Visibility = Visibility.Visible;
                    ProgressBarContainer.Visibility = Visibility.Hidden;
                    ProgressResumeContainer.Visibility = Visibility.Hidden;
                    break;
                case UISate.UpdatesAvailable:
                    DownloadLabel.Content = TextRepository.LabelUpdatesAvailable;
                    Button.Content = TextRepository.ButtonUpdatesAvailable;
                    Button.Visibility = Visibility.Visible;
                    ProgressBarContainer.Visibility = Visibility.Hidden;
                    ProgressResumeContainer.Visibility = Visibility.Hidden;
                    break;
                case UISate.Ready:
                    Button.Content = TextRepository.ButtonUpdatesAvailable;
                    Button.Visibility = Visibility.Visible;
                    ProgressBarContainer.Visibility = Visibility.Hidden;
                    ProgressResumeContainer.Visibility = Visibility.Hidden;
                    // Ready immediately re-checks with CheckOnly false, so this starts the next
                    // pending download or install, or switches to Play when none remain.
                    HasUpdatesAvailable();
                    break;
                case UISate.Downloading:
                    Button.Visibility = Visibility.Hidden;
                    ProgressBarContainer.Visibility = Visibility.Visible;
                    ProgressResumeContainer.Visibility = Visibility.Hidden;
                    break;
                case UISate.Installing:
                    Button.Visibility = Visibility.Hidden;
                    ProgressBarContainer.Visibility = Visibility.Hidden;
                    ProgressResumeContainer.Visibility = Visibility.Hidden;
                    break;
                case UISate.ResumableDownload:
                    Button.Visibility = Visibility.Hidden;
                    ProgressBarContainer.Visibility = Visibility.Hidden;
                    ProgressResumeContainer.Visibility = Visibility.Visible;
                    break;
                case UISate.Error:
                    DownloadLabel.Content = TextRepository.MessageErrorGeneric;
                    Button.Visibility = Visibility.Hidden;
                    ProgressBarContainer.Visibility = Visibility.Hidden;
                    ProgressResumeContainer.Visibility = Visibility.Hidden;
                    break;
                case UISate.UninstallReady:
                    DownloadLabel.Content = TextRepository.LabelUninstall;
                    Button.Content = TextRepository.ButtonUninstall;
                    Button.Visibility = Visibility.Visible;
                    ProgressBarContainer.Visibility = Visibility.Hidden;
                    ProgressResumeContainer.Visibility = Visibility.Hidden;
                    break;
                case UISate.Play:
                    DownloadLabel.Content = TextRepository.LabelPlay;
                    Button.Content = TextRepository.ButtonPlay;
                    Button.Visibility = Visibility.Visible;
                    ProgressBarContainer.Visibility = Visibility.Hidden;
                    ProgressResumeContainer.Visibility = Visibility.Hidden;
                    break;
            }
        }

        /// <summary>
        /// Stops at the first downloadable that reports an update and, unless CheckOnly is set,
        /// starts DownloadUpdate. When none has an update, it sets uistate and the display to Play,
        /// in check-only mode too.
        /// </summary>
        public bool HasUpdatesAvailable(bool CheckOnly = false)
        {
            foreach (IDownloadable downloadable in AllDownloadables)
            {
                if (downloadable.HasUpdateAvailable())
                {
                    if (!CheckOnly)
                        DownloadUpdate();
                    return true;
                }
            }
            
            uistate = UISate.Play;
            GUIUpdater(UISate.Play);
            return false;
        }

        /// <summary>
        /// Handles only the first downloadable with an update, then breaks. If its zip is not on
        /// disk, it starts the download and completion continues in
        /// DownloadFileEventCompletedHDPatch; otherwise it installs the zip already on disk without
        /// downloading it again.
        /// </summary>
        private void DownloadUpdate()
        {
            foreach (var downloadable in AllDownloadables)
            {
                if (downloadable.HasUpdateAvailable())
                {
                    if (!downloadable.IsZipAvailable())
                    {
                        DownloadLabel.Content = TextRepository.MessageTextDownload + $" {downloadable.Name} Version: {downloadable.RemoteVersion}";
                        GUIUpdater(UISate.Downloading);
                        downloadable.DownloadFile();
                        break;
                    }
                    else
                    {
                        DownloadLabel.Content = TextRepository.MessageTextInstall + $" {downloadable.Name} - Version {downloadable.RemoteVersion}";
                        GUIUpdater(UISate.Installing);
                        InstallFileHDPatch(downloadable);
                        break;
                    }
                }
            }
        }

        void DownloadProgressChanged(object sender, DownloadbleProgressEventArgs e)
        {
            // Progress is rounded to a whole number, and Speed is divided by 1024*1024, so a Speed
            // of 3145728 shows as "3.00 MB/s".
            ProgressBar.Value = Math.Round(e.Progress, 0);
            ProgressBar_Text.Text = $"{e.Speed / (1024 * 1024):F2} MB/s";
        }

        /// <summary>
        /// Records the downloaded version under HDPatch&lt;Name&gt;VersionDownloaded, e.g.
        /// HDPatchAssetsVersionDownloaded, then installs right away.
        /// </summary>
        void DownloadFileEventCompletedHDPatch(object sender, DownloadbleCompletedEventArgs e)
        {
            var downloadable = sender as IDownloadable;
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Settlers United\S4\Game", $"HDPatch{downloadable.Name}VersionDownloaded", downloadable.RemoteVersion);
            DownloadLabel.Content = TextRepository.MessageTextInstall + $" {downloadable.Name} - Version {downloadable.RemoteVersion}";
            GUIUpdater(UISate.Installing);
            InstallFileHDPatch(downloadable);
        }

        /// <summary>
        /// Extraction runs on a thread-pool task so the UI stays responsive, and GUI updates go
        /// back through the Dispatcher. On success, both the Installed and Downloaded values get
        /// the remote version, and the Ready state triggers the next update check. On failure, or
        /// when the zip is missing, it logs, uninstalls and shows Error.
        /// </summary>
        private void InstallFileHDPatch(IDownloadable downloadTarget)
        {
            if (downloadTarget.IsZipAvailable())
            {
                Task.Run(async () =>
                {
                    if (!await downloadTarget.ExtractFile())
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Logger.LogError("Install Error " + downloadTarget.Name + " Version: " + downloadTarget.RemoteVersion);
                            // A failure in any one part removes all patch files and resets all
                            // three installed versions, not just this part's.
                            Uninstall();
                            GUIUpdater(UISate.Error);
                        });
                    }
                    else
                    {
                        // Registry writes run on the worker thread; only the GUI call needs the
                        // dispatcher.
                        Registry.SetValue(@"HKEY_CURRENT_USER\Software\Settlers United\S4\Game", $"HDPatch{downloadTarget.Name}VersionInstalled", downloadTarget.RemoteVersion);
                        Registry.SetValue(@"HKEY_CURRENT_USER\Software\Settlers United\S4\Game", $"HDPatch{downloadTarget.Name}VersionDownloaded", downloadTarget.RemoteVersion);
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            GUIUpdater(UISate.Ready);
                        });
                    }
                });
            }
                
            else
            {
                Logger.LogError("Install Error " + downloadTarget.Name + " Version: " + downloadTarget.RemoteVersion);
                Uninstall();
                GUIUpdater(UISate.Error);
            }
        }

        /// <summary>
        /// Same removal as on the settings page: the plugin, the manager DLL and the whole HDPatch
        /// folder, each only if present.
        /// </summary>
        private static void RemoveFiles()
        {
            string patchPluginPath = Constants.S4HE_AppPath + "\\Plugins\\S4HD-Patch.asi";
            string managerPath = Constants.S4HE_AppPath + "\\Plugins\\S4HD-Manager.dll";
            string hdPatchFolder = Constants.S4HE_AppPath + "\\Plugins\\HDPatch";
            
            if (File.Exists(patchPluginPath))
                File.Delete(patchPluginPath);

            if (File.Exists(managerPath))
                File.Delete(managerPath);

            if (Directory.Exists(hdPatchFolder))
                Directory.Delete(hdPatchFolder, true);
        }

        /// <summary>
        /// Sets all three Installed values to "0"; the Downloaded values keep their versions.
        /// </summary>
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


        /// <summary>
        /// Stops the running download by cancelling the shared token, then creates a fresh source
        /// and gives its token to every ResumableDownloadable, so a later resume does not start out
        /// cancelled. The Exit handlers read cts when they run, so they cancel the new source.
        /// </summary>
        private async void ProgressBarButton_Click(object sender, RoutedEventArgs e)
        {
            GUIUpdater(UISate.ResumableDownload);
            cts.Cancel();
            await Task.Run(() =>
            {
                cts = new CancellationTokenSource();
                foreach (ResumableDownloadable resumableDownloadable in AllDownloadables.OfType<ResumableDownloadable>())
                {
                    resumableDownloadable.CancellationToken = cts.Token;
                }
            });
        }

        /// <summary>
        /// Resume re-enters DownloadUpdate, which picks the first downloadable that still needs an
        /// update.
        /// </summary>
        private void ResumeButton_Click(object sender, RoutedEventArgs e)
        {
            DownloadUpdate();
        }

        private async void Play()
        {
            // Starts the game executable from the install path and ends the launcher at once.
            Process.Start(Constants.S4HE_AppPath + "\\S4_Main.exe");
            Environment.Exit(0);
        }

        private static void OpenBrowser(string url)
        {
            // cmd treats & as a command separator, so each one is escaped as ^& to keep query
            // strings whole when passed to start.
            url = url.Replace("&", "^&");
            Process.Start(new ProcessStartInfo("cmd", $"/c start {url}") { CreateNoWindow = true });
        }

        private void SettingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // ShowDialog is modal, so the main window waits until the settings window closes.
            SettingsWindow settingsWindow = new SettingsWindow();
            settingsWindow.ShowDialog();
        }
    }
}

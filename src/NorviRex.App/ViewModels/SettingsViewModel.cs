/*
 * Backs the settings page: two preference toggles that write straight to the shared settings
 * store, read-only version and data-folder text, update-check state, and commands that open paths
 * or URLs or hand off to the shell and main view models. The update properties are computed from
 * the update service's Available value, so the constructor's Changed handler is what refreshes
 * them in the UI. CheckUpdatesAsync drives only the status text, while the title and download
 * command follow the service.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using NorviRex.App.Services;
using NorviRex.App.Mvvm;
using NorviRex.Core;

namespace NorviRex.App.ViewModels
{
    /// <summary>Settings page.</summary>
    public sealed class SettingsViewModel : ObservableObject, IPage
    {
        /// <summary>
        /// Status line under the update check; it starts empty and only CheckUpdatesAsync changes
        /// it.
        /// </summary>
        private string _updateStatus = "";

        public SettingsViewModel(MainViewModel main)
        {
            OpenLogsCommand = new RelayCommand(() => Open(Paths.Logs));
            RerunOnboardingCommand = new RelayCommand(main.Shell.RestartOnboarding);
            StartTourCommand = new RelayCommand(main.StartTour);
            SupportCommand = new RelayCommand(() => Open(AppServices.Config.SupportUrl));
            CheckUpdatesCommand = new AsyncCommand(CheckUpdatesAsync);
            // With no update known, the link falls back to the support URL, and the command is
            // enabled only while UpdateAvailable is true.
            DownloadUpdateCommand = new RelayCommand(
                () => Open(AppServices.Updates.Available?.DownloadUrl ?? AppServices.Config.SupportUrl),
                () => UpdateAvailable);

            // Both properties are computed, so without this handler the UI would keep showing the
            // state from when the page was built.
            AppServices.Updates.Changed += () =>
            {
                OnPropertyChanged("UpdateAvailable");
                OnPropertyChanged("UpdateTitle");
            };
        }

        public bool RestorePointBeforeProfiles
        {
            get => AppServices.Settings.RestorePointBeforeProfiles;
            // Every write saves the whole settings store at once, before the change notification
            // goes out.
            set { AppServices.Settings.RestorePointBeforeProfiles = value; AppServices.Settings.Save(); OnPropertyChanged(); }
        }

        public bool BoosterAutoStart
        {
            get => AppServices.Settings.BoosterAutoStart;
            set { AppServices.Settings.BoosterAutoStart = value; AppServices.Settings.Save(); OnPropertyChanged(); }
        }

        /// <summary>
        /// ToString(3) keeps the first three version fields.
        /// </summary>
        public string Version => "Version " + UpdateService.Current.ToString(3);
        public string DataFolder => Paths.Root;

        public bool UpdateAvailable => AppServices.Updates.Available is not null;
        public string UpdateTitle => UpdateAvailable
            ? "Version " + AppServices.Updates.Available!.Version + " is available"
            : "NorviRex is up to date";

        public string UpdateStatus { get => _updateStatus; private set => SetProperty(ref _updateStatus, value); }

        public RelayCommand OpenLogsCommand { get; }
        public RelayCommand RerunOnboardingCommand { get; }
        public RelayCommand StartTourCommand { get; }
        public RelayCommand SupportCommand { get; }
        public AsyncCommand CheckUpdatesCommand { get; }
        public RelayCommand DownloadUpdateCommand { get; }

        private async Task CheckUpdatesAsync()
        {
            // The text reads "Checking…" while the request is awaited.
            UpdateStatus = "Checking…";
            var found = await AppServices.Updates.CheckAsync();
            // When an update is found the status is cleared, because the title already names the
            // new version; otherwise it shows the local short time, such as "Last checked 14:05".
            UpdateStatus = found ? "" : $"Last checked {DateTime.Now:t}";
        }

        /// <summary>
        /// UseShellExecute lets a folder path or URL open in its default handler instead of being
        /// started as an executable.
        /// </summary>
        private static void Open(string target) =>
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
    }
}

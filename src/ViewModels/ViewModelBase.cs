/*
 * Gives every view model one shared log front end: static helpers hand lines to the single
 * AppLogService instance, and Verbose reads and writes that service's flag. The constructor
 * subscribes each view model to the service, so a flag change made anywhere is raised again on
 * every view model.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger.Avalonia.ViewModels
{
    /// <summary>
    /// Base class for ViewModels that provides app-wide log plumbing.
    /// Every ViewModel gets Post / PostError / PostGood / PostVerbose /
    /// PostArchive methods AND a `Verbose` property that's bound to the
    /// shared AppLogService.
    /// </summary>
    public abstract class ViewModelBase : ObservableObject
    {
        protected ViewModelBase()
        {
            // Bubble AppLogService property changes (currently only
            // Verbose) through to subscribers of this VM, so that
            // `vm.Verbose` raises PropertyChanged("Verbose") on the
            // ViewModel itself.
            AppLogService.Instance.PropertyChanged += (_, e) =>
            {
                // Changes to any other service property are ignored here.
                if (e.PropertyName == nameof(AppLogService.Verbose))
                    OnPropertyChanged(nameof(Verbose));
            };
        }

        /// <summary>
        /// No backing field: a set goes straight to the service, and any change notification
        /// returns through the constructor's handler.
        /// </summary>
        public bool Verbose
        {
            get => AppLogService.Instance.Verbose;
            set => AppLogService.Instance.Verbose = value;
        }

        /// <summary>
        /// Read-only mirror of LicenseClient.DevBypassActive; exposing it
        /// here gives bindings a stable surface to key off without
        /// reaching into the static LicenseClient class.
        /// </summary>
        public bool IsDevBuild => LicenseClient.DevBypassActive;

        // --- Protected helpers for child VMs -----------------------

        protected static void Post(string line) =>
            AppLogService.Instance.Post(line);

        /// <summary>
        /// Each helper is static, so derived types can call it without an instance; the message
        /// kind is fixed by which service method is called.
        /// </summary>
        protected static void PostGood(string line) =>
            AppLogService.Instance.PostGood(line);

        protected static void PostError(string line) =>
            AppLogService.Instance.PostError(line);

        protected static void PostVerbose(string line) =>
            AppLogService.Instance.PostVerbose(line);

        protected static void PostArchive(string line) =>
            AppLogService.Instance.PostArchive(line);
    }
}

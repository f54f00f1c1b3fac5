// Stand-in for Windows.Services.Store (the Microsoft Store: updates and licences), a billing service that is
// not rebuilt. It answers as for an app the user does not own: no update, no paid licence, nothing bought.
// Only a test's own call can set another answer (the internal Test* members below, reachable from
// Welvavel.Tests alone); the program has no way to change it.
using Windows.ApplicationModel;
using Windows.Foundation;

namespace Windows.Services.Store
{
    public enum StorePackageUpdateState { Pending = 0, Completed = 3, Canceled = 4, OtherError = 5 }

    public struct StorePackageUpdateStatus { public double TotalDownloadProgress; }

    public sealed class StorePackageUpdate
    {
        internal StorePackageUpdate(Package package) => Package = package;
        public Package Package { get; }
    }

    public sealed class StorePackageUpdateResult
    {
        internal StorePackageUpdateResult(StorePackageUpdateState state) => OverallState = state;
        public StorePackageUpdateState OverallState { get; }
    }

    public sealed class StoreLicense
    {
        internal StoreLicense(bool active) => IsActive = active;
        public bool IsActive { get; }
    }

    public sealed class StoreAppLicense
    {
        internal StoreAppLicense(IReadOnlyDictionary<string, StoreLicense> addOns) => AddOnLicenses = addOns;
        /// <summary>Eklenti (add-on) Store kimliğine göre lisanslar; satın alınmamışsa boş.</summary>
        public IReadOnlyDictionary<string, StoreLicense> AddOnLicenses { get; }
    }

    public sealed class StoreContext
    {
        // Yalnızca testler değiştirir (InternalsVisibleTo Welvavel.Tests); program hep varsayılanı görür.
        internal static IReadOnlyList<StorePackageUpdate> TestUpdates = Array.Empty<StorePackageUpdate>();
        internal static StorePackageUpdateState TestInstallState = StorePackageUpdateState.Canceled;

        StoreContext() { }

        public static StoreContext GetDefault() => new();

        /// <summary>Silent downloads need a packaged app with the update rights; an unowned one has none.</summary>
        public bool CanSilentlyDownloadStorePackageUpdates => false;

        public IAsyncOperation<IReadOnlyList<StorePackageUpdate>> GetAppAndOptionalStorePackageUpdatesAsync() => Async.Done(TestUpdates);

        public IAsyncOperation<StoreAppLicense> GetAppLicenseAsync() =>
            Async.Done(new StoreAppLicense(new Dictionary<string, StoreLicense>()));

        public IAsyncOperationWithProgress<StorePackageUpdateResult, StorePackageUpdateStatus> TrySilentDownloadStorePackageUpdatesAsync(IEnumerable<StorePackageUpdate> storePackageUpdates) =>
            Finish(TestInstallState);

        public IAsyncOperationWithProgress<StorePackageUpdateResult, StorePackageUpdateStatus> TrySilentDownloadAndInstallStorePackageUpdatesAsync(IEnumerable<StorePackageUpdate> storePackageUpdates) =>
            Finish(TestInstallState);

        public IAsyncOperationWithProgress<StorePackageUpdateResult, StorePackageUpdateStatus> RequestDownloadAndInstallStorePackageUpdatesAsync(IEnumerable<StorePackageUpdate> storePackageUpdates) =>
            Finish(TestInstallState);

        static IAsyncOperationWithProgress<StorePackageUpdateResult, StorePackageUpdateStatus> Finish(StorePackageUpdateState state) =>
            new ProgressOp<StorePackageUpdateResult, StorePackageUpdateStatus>(Task.FromResult(new StorePackageUpdateResult(state)));
    }
}

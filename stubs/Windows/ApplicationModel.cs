// Stand-in for Windows.ApplicationModel (Package, StartupTask) and Windows.Management.Deployment.PackageManager:
// this machine has no MSIX package identity and no package registry. As on an unpackaged Windows process,
// Package.Current and StartupTask.GetAsync fail with APPMODEL_ERROR_NO_PACKAGE, and PackageManager finds
// no packages.
using Windows.Foundation;

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major, Minor, Build;
    }

    public sealed class PackageId
    {
        internal PackageId(string name, string familyName, PackageVersion version) { Name = name; FamilyName = familyName; Version = version; }
        public string Name { get; }
        public string FamilyName { get; }
        public PackageVersion Version { get; }
    }

    public sealed class Package
    {
        internal Package(PackageId id, string displayName) { Id = id; DisplayName = displayName; }
        public PackageId Id { get; }
        public string DisplayName { get; }

        /// <summary>Paket kimliği olmayan süreçte Windows gibi hata verir.</summary>
        public static Package Current => throw NoPackage();

        // 0x80073D54 APPMODEL_ERROR_NO_PACKAGE
        internal static InvalidOperationException NoPackage() =>
            new("The process has no package identity. (0x80073D54)");
    }

    public enum StartupTaskState { Disabled = 0, Enabled = 2, EnabledByPolicy = 4 }

    public sealed class StartupTask
    {
        StartupTask() { }
        public StartupTaskState State { get; private set; }

        public static IAsyncOperation<StartupTask> GetAsync(string taskId) => Async.Fail<StartupTask>(Package.NoPackage());

        // Paket kimliği olmadan görev alınamadığından bu iki üyeye çağrı ulaşmaz.
        public void Disable() => State = StartupTaskState.Disabled;
        public IAsyncOperation<StartupTaskState> RequestEnableAsync() => Async.Done(State);
    }
}

namespace Windows.Management.Deployment
{
    using Windows.ApplicationModel;

    public sealed class PackageManager
    {
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId) => Array.Empty<Package>();
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId, string packageName, string packagePublisher) =>
            Array.Empty<Package>();
    }
}

using Windows.ApplicationModel;
using Windows.Services.Store;

namespace Welvavel.Tests;

// The Store's answers come from the billing stand-in; only these tests set an update or an install
// result, and put the unpaid / no-update answer back afterwards.
public class StoreUpdateTests : IDisposable
{
    static StorePackageUpdate Update(ushort major, ushort minor, ushort build) =>
        new(new Package(new PackageId("Welvavel", "Welvavel_test", new PackageVersion { Major = major, Minor = minor, Build = build }), "Welvavel"));

    public void Dispose()
    {
        StoreContext.TestUpdates = Array.Empty<StorePackageUpdate>();
        StoreContext.TestInstallState = StorePackageUpdateState.Canceled;
        StoreUpdate.FindAsync().GetAwaiter().GetResult();
    }

    [Fact]
    public async Task Without_an_update_the_store_answers_latest()
    {
        Assert.False(await StoreUpdate.FindAsync());
        Assert.Null(StoreUpdate.Next);
        Assert.False(await StoreUpdate.DownloadAsync());
        Assert.Equal("latest", await StoreUpdate.InstallAsync(_ => { }, () => { }));
    }

    [Fact]
    public async Task An_update_is_named_by_its_version_and_a_failed_install_says_why()
    {
        StoreContext.TestUpdates = [Update(2, 1, 7), Update(1, 0, 0)];
        Assert.True(await StoreUpdate.FindAsync());
        Assert.Equal("2.1.7", StoreUpdate.Next);
        // No silent-download rights: nothing is downloaded and Downloaded stays false.
        Assert.False(await StoreUpdate.DownloadAsync());
        Assert.False(StoreUpdate.Downloaded);

        bool exited = false;
        Assert.Equal("canceled", await StoreUpdate.InstallAsync(_ => { }, () => exited = true));
        StoreContext.TestInstallState = StorePackageUpdateState.OtherError;
        Assert.Equal("error", await StoreUpdate.InstallAsync(_ => { }, () => exited = true));
        Assert.False(exited);
    }
}

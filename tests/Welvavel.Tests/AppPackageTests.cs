namespace Welvavel.Tests;

public class AppPackageTests
{
    // Restarter, Updater and HdrVideoSource.BorderlessAsync take their packaged (Store, AUMID) path
    // only when this is true; a process without package identity must take the plain exe path.
    [Fact]
    public void Unpackaged_process_is_not_packaged()
    {
        Assert.False(AppPackage.IsPackaged);
    }
}

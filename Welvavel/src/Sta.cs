namespace Welvavel;

/// <summary>COM bileşenlerinin kabuk iş parçacığını bloklamaması için işi özel bir
/// STA iş parçacığında çalıştırır.</summary>
static class Sta
{
    public static Task<T> Run<T>(Func<T> work)
    {
        // Continuations run asynchronously, so awaiting code does not continue on this short-lived
        // STA thread.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Ad, hata ayıklarken iş parçacığını tanımak için.
        var thread = new Thread(() => { try { tcs.SetResult(work()); } catch (Exception e) { tcs.SetException(e); } })
        { IsBackground = true, Name = "Welvavel kabuk işi" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }
}

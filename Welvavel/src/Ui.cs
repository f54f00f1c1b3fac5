namespace Welvavel;

/// <summary>WebView2 ve pencere olayları kabuk iş parçacığındadır. Arka plan işleri
/// sonucu buradan gönderir; panele komutlar kabuk iş parçacığında kuyruklanır.</summary>
static class Ui
{
    static SynchronizationContext? context;

    /// <summary>
    /// This must be called on the UI thread. Until then, Post silently drops work and Send runs
    /// inline.
    /// </summary>
    public static void Init() => context = SynchronizationContext.Current;

    public static void Post(Action action) => context?.Post(_ =>
    {
        try { action(); } catch (Exception e) { Log.Write("ui", e.ToString()); }
    }, null);

    public static T Send<T>(Func<T> work)
    {
        // Running inline on the UI thread avoids a deadlock from Send waiting on itself.
        if (context is null || SynchronizationContext.Current == context) return work();
        T result = default!;
        Exception? error = null;
        context.Send(_ => { try { result = work(); } catch (Exception e) { error = e; } }, null);
        // The exception is rethrown on the calling thread, but its original stack trace is
        // replaced.
        if (error is not null) throw error;
        return result;
    }
}

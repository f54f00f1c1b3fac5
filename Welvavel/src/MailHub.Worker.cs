using System.Net.Sockets;
using MailKit;
using MailKit.Net.Imap;

namespace Welvavel;

// The worker connection: the one-off jobs (list, bodies, flags, moves) of an account share one
// connection beside the watch, one job at a time (Box.Gate). DropWorkerAsync is its counterpart.
internal sealed partial class MailHub
{
    // Servers close a quiet session on their own; one left unused this long, or open this long,
    // is replaced before the next job instead of failing it.
    private static readonly TimeSpan WorkerIdle = TimeSpan.FromMinutes(4), WorkerLife = TimeSpan.FromMinutes(30);

    /// <summary>Runs the job on the account's connected, signed-in worker connection (opened when
    /// there is none). A connection that turns out to have dropped is opened again and the job
    /// run once more; a second failure, or a rejected login, reaches the caller.</summary>
    private static async Task<T> WithWorker<T>(Box b, Func<ImapClient, CancellationToken, Task<T>> job)
    {
        var ct = b.Cts.Token;
        await b.Gate.WaitAsync(ct);
        try
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    var now = DateTime.UtcNow;
                    if (b.Worker is { } old && (!old.IsConnected || !old.IsAuthenticated
                        || now - b.WorkerUsed > WorkerIdle || now - b.WorkerSince > WorkerLife))
                        CloseWorker(b);
                    if (b.Worker == null)
                    {
                        var client = new ImapClient();
                        try { await ConnectAsync(client, b.Account, ct); }
                        catch { client.Dispose(); throw; }
                        b.Worker = client;
                        b.WorkerSince = DateTime.UtcNow;
                    }
                    var result = await job(b.Worker, ct);
                    b.WorkerUsed = DateTime.UtcNow;
                    return result;
                }
                catch (Exception e) when (attempt == 1 && !ct.IsCancellationRequested
                    && e is IOException or SocketException or ServiceNotConnectedException or ImapProtocolException)
                {
                    Log.Write("mail", $"{b.Account.Address}: çalışma bağlantısı koptu, yeniden bağlanılıyor ({e.GetType().Name}: {e.Message})");
                    CloseWorker(b);
                }
            }
        }
        finally { b.Gate.Release(); }
    }

    // Called while holding b.Gate.
    private static void CloseWorker(Box b)
    {
        try { b.Worker?.Dispose(); } catch { }
        b.Worker = null;
    }
}

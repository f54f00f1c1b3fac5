using System.Text;
using System.Text.RegularExpressions;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using MailKit.Search;
using MimeKit;

namespace Welvavel;

/// <summary>
/// Talks to the user's mailboxes over IMAP/SMTP — which means any
/// provider (Gmail, Outlook, iCloud, Yahoo) or their own domain.
///
/// One ImapClient per account keeps a connection in IDLE so a new mail shows here within
/// seconds. One-off jobs (reading, flags, moves) run on a separate worker connection.
///
/// Reads headers first, bodies on demand; deleting moves a mail to the provider's own
/// Trash. The credential lives in Settings, in protected form.
/// </summary>
internal sealed partial class MailHub : IDisposable
{
    private readonly Dictionary<string, Box> boxes = new();

    sealed class Box
    {
        public MailAccount Account;
        public readonly CancellationTokenSource Cts;
        public readonly SemaphoreSlim Gate;                 // one IMAP task at a time per account
        public ImapClient Worker;                           // on-demand connection, reused

        public List<MailItem> Items;                        // newest first
        public uint MaxUid;
        public bool Loaded;

        public string State;                                // connecting / online / error / off
        public string Error;

        public readonly Dictionary<uint, MimeMessage> Cache; // on-demand bodies
        public readonly Dictionary<uint, MailBody> Bodies;   // rendered for the reading pane
        public readonly Dictionary<uint, Task<MailBody>> Loading;

        public uint UidValidity;

        // Mails opened here whose \Seen flag is still on its way to the server; a refresh
        // in between keeps them read instead of restoring the old flag. Touched only while
        // holding this box's lock.
        public readonly HashSet<uint> SeenPending;

        public DateTime WorkerUsed;
        public DateTime WorkerSince;

        // The UIDNEXT a fresh worker connection was already forced for (see the watcher),
        // so a resync that didn't bring the expected higher UIDs back can't spin forcing
        // itself again on the next refresh.
        public uint ForcedFor;

        public Box(MailAccount account)
        {
            Account = account;
            Cts = new();
            Gate = new(1, 1);
            Items = new();
            State = "connecting";
            Cache = new();
            Bodies = new();
            Loading = new();
            SeenPending = new();
        }
    }

    // The reading pane's data, kept for up to 60 messages per account.
    sealed record MailBody(
        InternetAddressList From, InternetAddressList ReplyTo, InternetAddressList To,
        InternetAddressList Cc, string Subject, DateTimeOffset Date, string Text, string Html,
        List<string> Attachments);

    private const int ListSize = 40;

    /// <summary>Something changed that any account shows (a list, or a new mail).</summary>
    public event Action Changed;

    /// <summary>A mail just arrived that wasn't known before — for the pop-up.</summary>
    public event Action<MailAccount, MailItem> NewMail;

    public void Start() => Sync();

    public void Stop()
    {
        lock (boxes)
        {
            foreach (var b in boxes.Values)
                StopBox(b);
            boxes.Clear();
        }
        Changed?.Invoke();
    }

    /// <summary>Brings the running connections in line with what Settings holds.</summary>
    public void Sync()
    {
        var accounts = SettingsStore.Current.MailAccounts.ToList();
        lock (boxes)
        {
            // The keys are copied with ToList because entries are removed from the dictionary
            // while iterating.
            foreach (var id in boxes.Keys.Where(id => accounts.All(a => a.Id != id)).ToList())
            {
                StopBox(boxes[id]);
                boxes.Remove(id);
            }
            foreach (var account in accounts)
            {
                // An account in "error" is always rebuilt here. This is how an auth failure gets a
                // fresh WatchLoop after the account is saved again.
                if (boxes.TryGetValue(account.Id, out var existing))
                {
                    // An unchanged secret keeps the running connection; a new one, or an error, restarts it.
                    if (existing.Account.Secret == account.Secret && existing.State != "error")
                    {
                        existing.Account = account;
                        continue;
                    }
                    StopBox(existing);                      // harmless if it already stopped
                }

                var box = new Box(account);
                boxes[account.Id] = box;
                // Fire-and-forget. WatchLoop catches its own failures and ends only on
                // cancellation or an auth error.
                _ = Task.Run(() => WatchLoop(box));
            }
        }
        Changed?.Invoke();
    }

    private static void StopBox(Box b)
    {
        // Cancelling ends WatchLoop, whose using disposes the IDLE connection. The worker is not
        // owned by the loop, so it is disposed here.
        b.Cts.Cancel();
        try { b.Worker?.Dispose(); } catch { }
        b.Worker = null;
    }

    /// <summary>Unread count across all account (shown on the summary ball).</summary>
    public int Unread
    {
        get
        {
            lock (boxes)
                return boxes.Values.Sum(b => { lock (b) return b.Items.Count(i => !i.Seen); });
        }
    }

    /// <summary>Account list + recent mails, for the settings menu.</summary>
    public object Snapshot()
    {
        lock (boxes)
        {
            var all = boxes.Values.ToList();
            var recent = all.SelectMany(b => { lock (b) return b.Items.ToList(); })
                             .OrderByDescending(i => i.Date).Take(120).ToList();
            return new
            {
                accounts = SettingsStore.Current.MailAccounts.Select(a =>
                {
                    var b = all.FirstOrDefault(x => x.Account.Id == a.Id);
                    var unread = 0;
                    if (b != null) lock (b) unread = b.Items.Count(i => !i.Seen);
                    return new
                    {
                        id = a.Id, address = a.Address, name = a.Name, kind = a.Kind, notify = a.Notify,
                        host = a.ImapHost,
                        state = b?.State ?? "off", error = b?.Error, unread,
                    };
                }).ToList(),
                recent,
                starred = SettingsStore.Current.StarredSenders,
                unread = recent.Count(i => !i.Seen),
                google = MailOAuth.Ready("google"),
                microsoft = MailOAuth.Ready("microsoft"),
            };
        }
    }

    private void Set(Box b, string state, string error)
    {
        b.State = state;
        b.Error = error;
        Changed?.Invoke();
    }

    // --- Adding / removing accounts ---

    /// <summary>Add a Gmail or Outlook account through its own login window (OAuth);
    /// no app password to create. The hint is passed on to the provider's login.</summary>
    public async Task<MailAccount> AddOAuthAsync(string kind, string hint)
    {
        var (address, name, token) = await MailOAuth.LoginAsync(kind, hint, CancellationToken.None);
        var servers = kind == "google" ? MailServers.Google : MailServers.Microsoft;
        // Outlook.com/Hotmail/Live addresses keep the default SMTP server; any other
        // Microsoft address sends through smtp.office365.com.
        if (kind == "microsoft" && !Regex.IsMatch(address,
                @"@(outlook|hotmail|live|msn|windowslive)\.", RegexOptions.IgnoreCase))
            servers = servers with { Smtp = "smtp.office365.com" };

        var account = new MailAccount
        {
            Address = address, Name = name, Kind = kind,
            Secret = Secret.Protect(token),             // the refresh token; access tokens are fetched per connection
            ImapHost = servers.Imap, ImapPort = servers.ImapPort,
            SmtpHost = servers.Smtp, SmtpPort = servers.SmtpPort,
        };
        // A login that fails throws here, so an account is only saved after one successful
        // connect.
        await TestAsync(account);
        return Save(account);
    }

    /// <summary>Add a mailbox by address and password: a known provider by the address,
    /// otherwise whatever server details the caller supplies (a domain, or a mail host that
    /// isn't recognised yet).</summary>
    public async Task<MailAccount> AddImapAsync(string address, string password, string name,
                                                MailServers.Servers manual)
    {
        address = address.Trim();
        if (!Regex.IsMatch(address, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            throw new InvalidOperationException("Bu bir mail adresine benzemiyor.");
        if (password.Length == 0)
            throw new InvalidOperationException(L.T("Şifreyi yazmadın.", "You didn't enter the password."));

        // Server details supplied by the caller take precedence over detection. Detection is only
        // asked when none were given.
        var servers = manual ?? await MailServers.DetectAsync(address, CancellationToken.None)
            ?? throw new InvalidOperationException(L.T(
                "Bu adresin sunucusunu bulamadım. \"Sunucu ayarları\"nı açıp IMAP/SMTP sunucusunu yaz.",
                "I couldn't find this address's server. Open \"Server settings\" and enter the IMAP/SMTP server."));

        // Google shows app passwords as four groups with spaces ("abcd efgh ijkl mnop");
        // the server wants them as one continuous token.
        var cleanPassword = Regex.IsMatch(password, @"^([a-zA-Z0-9]{4} ){3}[a-zA-Z0-9]{4}$")
            ? password.Replace(" ", "") : password;
        var account = new MailAccount
        {
            Address = address, Name = name.Trim(), Kind = "imap",
            Secret = Secret.Protect(cleanPassword),
            ImapHost = servers.Imap, ImapPort = servers.ImapPort,
            SmtpHost = servers.Smtp, SmtpPort = servers.SmtpPort,
        };
        try
        {
            await TestAsync(account);
        }
        catch (AuthenticationException)
        {
            // The single most common failure, and the one the user can fix themselves —
            // start with where to get the right kind of password.
            var hint = servers.Provider switch
            {
                "google" => L.T("Google bu şifreyi kabul etmedi. Normal Google şifren değil, uygulama şifresi gerekiyor (16 harf); yeni bir tane oluşturup kopyala.", "Google didn't accept this password. You need an app password (16 letters), not your normal Google password; create a new one and copy it."),
                "microsoft" => L.T("Microsoft şifreyle girişe izin vermiyor; Outlook/Hotmail için \"Microsoft ile giriş yap\" gerekiyor.", "Microsoft doesn't allow password sign-in; Outlook/Hotmail need \"Sign in with Microsoft\"."),
                "icloud" => L.T("Apple bu şifreyi kabul etmedi. Apple hesabında \"Uygulamaya özel şifre\" oluşturup onu kopyala.", "Apple didn't accept this password. Create an \"app-specific password\" in your Apple Account and copy it."),
                _ => L.T("Sunucu şifreyi kabul etmedi. Çoğu servis normal şifre yerine \"uygulama şifresi\" ister (hesabının güvenlik ayarlarından oluşturulur).", "The server didn't accept the password. Most services require an \"app password\" instead of your normal one (create it in your account's security settings)."),
            };
            throw new InvalidOperationException(hint);
        }
        return Save(account);
    }

    /// <summary>What the add-account screen needs before it asks anything: the provider,
    /// where to get an app password, whether an OAuth login is available, and the
    /// detected server details.</summary>
    public static async Task<object> DetectAsync(string address)
    {
        var found = await MailServers.DetectAsync(address, CancellationToken.None);
        var (page, page_hint) = MailServers.AppPasswordPage(found?.Provider);
        var oauth = found?.Provider is "google" or "microsoft";
        return new
        {
            provider = found?.Provider,
            page,
            pageHint = page_hint,
            oauth = oauth && MailOAuth.Ready(found!.Provider),
            imap = found?.Imap, imapPort = found?.ImapPort,
            smtp = found?.Smtp, smtpPort = found?.SmtpPort,
        };
    }

    private MailAccount Save(MailAccount account)
    {
        SettingsStore.Update(s =>
        {
            // Re-adding the same address replaces it instead of duplicating.
            var old = s.MailAccounts.FindIndex(a => string.Equals(a.Address, account.Address, StringComparison.OrdinalIgnoreCase));
            if (old >= 0)
            {
                account.Id = s.MailAccounts[old].Id;
                account.Notify = s.MailAccounts[old].Notify;
                s.MailAccounts[old] = account;
            }
            else s.MailAccounts.Add(account);
        });
        Log.Write("mail", $"hesap bağlandı: {account.Address} ({account.Kind}, {account.ImapHost})");
        Sync();
        return account;
    }

    public void Remove(string id)
    {
        var account = SettingsStore.Current.MailAccounts.FirstOrDefault(x => x.Id == id);
        if (account == null) return;
        // Settings are updated before Sync, so Sync sees the id gone and stops its box.
        SettingsStore.Update(s => s.MailAccounts.RemoveAll(x => x.Id == id));
        MailOAuth.Forget(account.Address);
        Log.Write("mail", $"hesap kaldırıldı: {account.Address}");
        Sync();
    }

    private async Task TestAsync(MailAccount a)
    {
        using var client = new ImapClient();
        // This bounds the whole test, connect plus disconnect, to 40 seconds.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        await ConnectAsync(client, a, timeout.Token);
        await client.DisconnectAsync(true, timeout.Token);
    }

    // --- The watch: one IMAP connection in IDLE per account ---

    private async Task WatchLoop(Box b)
    {
        var ct = b.Cts.Token;
        var delay = TimeSpan.FromSeconds(15);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var idle = new ImapClient();
                await ConnectAsync(idle, b.Account, ct);
                var inbox = idle.Inbox;
                await inbox.OpenAsync(FolderAccess.ReadOnly, ct);

                async Task Refresh(string why)
                {
                    await RefreshAsync(b, ct, why);
                    // The watch sees a UID the worker's list doesn't reach: the worker's
                    // session is stale, so it is dropped and the list read again over a
                    // fresh one — once per such UID.
                    var next = inbox.UidNext?.Id ?? 0;
                    uint max;
                    // MaxUid is written under the box lock in RefreshAsync, so it is read under
                    // the same lock.
                    lock (b) max = b.MaxUid;
                    // UIDNEXT is one past the highest UID, so the mailbox's newest UID is next -
                    // 1. With UIDNEXT 503 and MaxUid 500 the worker is behind and gets forced.
                    // With UIDNEXT 501 it is not. A value of 0 or 1 means an empty or unknown
                    // mailbox and never forces.
                    if (next <= 1 || next - 1 <= max || next == b.ForcedFor) return;
                    // Recorded before the drop and resync, so the force happens once per UIDNEXT
                    // value even if the second refresh still falls short or throws.
                    b.ForcedFor = next;
                    await DropWorkerAsync(b, ct);
                    await RefreshAsync(b, ct, why + ", yeni bağlantı");
                }

                await Refresh("açılış");
                Set(b, "online", null);
                delay = TimeSpan.FromSeconds(15);

                string changed = null;
                CancellationTokenSource done = null;
                var lastRefresh = DateTime.UtcNow;
                var connectedAt = DateTime.UtcNow;
                var recycle = false;
                bool reopening = false;

                void Wake()
                {
                    // Close/open below raises CountChanged and similar events for the same mail,
                    // and these must not count as news.
                    if (reopening) return;              // our own close/open resync, not a real change
                    changed ??= "bildirim";
                    // The timer source may already be disposed when an event arrives between IDLE
                    // rounds. Losing that cancel is fine, because changed is already set and is
                    // checked after the round.
                    try { done?.Cancel(); } catch (ObjectDisposedException) { }
                }

                inbox.CountChanged += (_, _) => Wake();
                inbox.MessageExpunged += (_, _) => Wake();
                inbox.MessageFlagsChanged += (_, _) => Wake();

                while (!ct.IsCancellationRequested && idle.IsConnected)
                {
                    // This source both caps the IDLE at 15 seconds and is what Wake cancels. It
                    // stays reachable through done only while this block is alive.
                    using (done = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                    {
                        if (idle.Capabilities.HasFlag(ImapCapabilities.Idle))
                        {
                            // IDLE ends after 15 sec at the latest; a change reported
                            // by the server ends it earlier.
                            await idle.IdleAsync(done.Token, ct);
                        }
                        else
                        {
                            // Without IDLE, each pass is a 30-second wait plus a NOOP. It always
                            // counts as a change, so every pass ends in a refresh.
                            await Task.Delay(TimeSpan.FromSeconds(30), ct);
                            await idle.NoOpAsync(ct);
                            changed ??= "yoklama";
                        }
                    }
                    done = null;

                    // Reached with changed still null only when IDLE ran out its 15 seconds
                    // without any server event.
                    if (changed == null && idle.IsConnected)
                    {
                        // Some servers don't report new mail while IDLEing. Closing and
                        // reopening the folder resyncs UIDNEXT/EXISTS without refetching
                        // any headers.
                        var beforeUidNext = inbox.UidNext?.Id ?? 0;
                        var beforeExists = inbox.Count;
                        reopening = true;
                        try
                        {
                            await inbox.CloseAsync(false, ct);
                            await inbox.OpenAsync(FolderAccess.ReadOnly, ct);
                        }
                        finally { reopening = false; }
                        // Either number moving means mail arrived or vanished while the server
                        // stayed silent during IDLE.
                        if ((inbox.UidNext?.Id ?? 0) != beforeUidNext
                            || inbox.Count != beforeExists)
                            changed ??= "yoklama";
                    }

                    // Even with no events at all, the list is re-read at least every 30 seconds,
                    // which picks up flag changes made elsewhere.
                    if (changed != null || DateTime.UtcNow - lastRefresh > TimeSpan.FromSeconds(30))
                    {
                        var why = changed ?? "kontrol";
                        changed = null;
                        lastRefresh = DateTime.UtcNow;
                        await Refresh(why);
                    }

                    if (DateTime.UtcNow - connectedAt > TimeSpan.FromMinutes(5))
                    {
                        recycle = true;             // quiet accounts otherwise sit for hours on one connection
                        break;
                    }
                }

                if (recycle)
                {
                    try { await idle.DisconnectAsync(true, ct); } catch { }
                    // A recycle is not a failure. It skips the backoff delay below and leaves
                    // delay as it is.
                    continue;                       // reconnect immediately; no failure backoff
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (AuthenticationException ex)
            {
                // A revoked Google token or a changed provider password looks
                // exactly like this — the fix lives in Settings, not on screen.
                Log.Write("mail", $"{b.Account.Address}: giriş reddedildi: {ex.Message}");
                Set(b, "error", b.Account.Kind == "imap"
                    ? L.T("Giriş reddedildi: şifre değişmiş olabilir. Hesabı kaldırıp yeniden ekle.", "Sign-in was rejected: the password may have changed. Remove the account and add it again.")
                    : L.T("Giriş süresi dolmuş. Yeniden giriş yap.", "Your sign-in expired. Sign in again."));
                // Authentication errors end the loop for good. Sync restarts any box whose State
                // is "error", so saving the account again brings it back.
                break;
            }
            catch (Exception ex)
            {
                Log.Write("mail", $"{b.Account.Address}: {ex.GetType().Name}: {ex.Message}");
                Set(b, "error", Friendly(ex));
            }

            // The first retry waits 15 s, then 30, 60, 120, 240, and stays at 300. A successful
            // open resets it to 15.
            try { await Task.Delay(delay, ct); }
            catch (OperationCanceledException) { break; }
            delay = TimeSpan.FromSeconds(Math.Min(300, delay.TotalSeconds * 2));
            // The error text is kept while reconnecting, so the screen still shows why the last
            // attempt failed.
            if (b.State == "error") Set(b, "connecting", b.Error);
        }
    }

    private static string Friendly(Exception e) => e switch
    {
        System.Net.Sockets.SocketException => L.T("Mail sunucusuna ulaşılamadı (internet bağlantısını kontrol et). Yeniden deneniyor…", "Couldn't reach the mail server (check your internet connection). Retrying…"),
        IOException => L.T("Mail bağlantısı koptu. Yeniden deneniyor…", "The mail connection dropped. Retrying…"),
        ImapCommandException i => L.T("Sunucu isteği reddetti: ", "The server rejected the request: ") + i.ResponseText,
        _ => L.T("Mail bağlantısında sorun: ", "Mail connection problem: ") + e.Message,
    };

    private static async Task ConnectAsync(ImapClient c, MailAccount a, CancellationToken ct)
    {
        // The value is in milliseconds and applies to each command on this connection.
        c.Timeout = 30000;
        // Port 993 gets TLS from the first byte. Every other port connects plain and must upgrade
        // with STARTTLS.
        await c.ConnectAsync(a.ImapHost, a.ImapPort, a.ImapPort == 993 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls, ct);
        if (a.Kind == "imap")
            await c.AuthenticateAsync(a.Address, Secret.Unprotect(a.Secret) ?? "", ct);
        else
        {
            var token = await MailOAuth.AccessTokenAsync(a, ct);
            await c.AuthenticateAsync(new SaslMechanismOAuth2(a.Address, token), ct);
        }
    }

    private static async Task SmtpAsync(MailAccount a, MimeMessage message)
    {
        using var smtp = new SmtpClient { Timeout = 30000 };
        // Likewise 465 is implicit TLS for SMTP, and any other port uses STARTTLS.
        await smtp.ConnectAsync(a.SmtpHost, a.SmtpPort, a.SmtpPort == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls);
        if (a.Kind == "imap")
            await smtp.AuthenticateAsync(a.Address, Secret.Unprotect(a.Secret) ?? "");
        else
            await smtp.AuthenticateAsync(new SaslMechanismOAuth2(a.Address, await MailOAuth.AccessTokenAsync(a, CancellationToken.None)));
        await smtp.SendAsync(message);
        await smtp.DisconnectAsync(true);
    }

    private Box BoxOf(string id)
    {
        lock (boxes)
            return boxes.TryGetValue(id, out var b)
                ? b
                : throw new InvalidOperationException(L.T("Bu mail hesabı artık bağlı değil.", "This mail account is no longer connected."));
    }

    // Closes the account's worker connection once no job is running on it, so the
    // next job opens a fresh one.
    private static async Task DropWorkerAsync(Box b, CancellationToken ct)
    {
        // Waiting on Gate means a running user job keeps its connection until it finishes.
        await b.Gate.WaitAsync(ct);             // no user job is mid-flight
        try
        {
            var worker = b.Worker;
            if (worker != null && worker.IsConnected)
                try { await worker.DisconnectAsync(true, ct); } catch { }
            try { b.Worker?.Dispose(); } catch { }
            b.Worker = null;
        }
        finally { b.Gate.Release(); }
    }

    // Opens the inbox read-write, for move/store/flag work.
    private static async Task<IMailFolder> Inbox(ImapClient c, CancellationToken ct)
    {
        var f = c.Inbox;
        // The IDLE connection opens the inbox read-only, but this connection needs write access
        // for flags and moves. It reopens if the folder is closed or read-only.
        if (!f.IsOpen || f.Access != FolderAccess.ReadWrite)
            await f.OpenAsync(FolderAccess.ReadWrite, ct);
        return f;
    }

    private async Task RefreshAsync(Box b, CancellationToken ct, string why)
    {
        Dictionary<uint, MailItem> known;
        HashSet<uint> pending;
        // These are snapshots taken under the lock, so the server round-trip below runs without
        // holding it.
        lock (b) { known = b.Items.ToDictionary(i => i.Uid); pending = b.SeenPending.ToHashSet(); }

        var latest = await WithWorker(b, async (c, t) =>
        {
            var f = await Inbox(c, t);
            // A new UIDVALIDITY makes every stored UID meaningless, so nothing known is reused and
            // every mail in the window is fetched in full.
            if (f.UidValidity != b.UidValidity)         // the mailbox was rebuilt: start over
            {
                known.Clear();
                b.UidValidity = f.UidValidity;
            }
            // An empty inbox yields an empty list, which below replaces whatever was shown.
            if (f.Count == 0) return new List<MailItem>();

            // This covers the last ListSize sequence numbers, up to the end (-1). With 100 mails
            // that is indices 60 to 99. With fewer than 40, Math.Max starts at 0 and takes them
            // all.
            var head = await f.FetchAsync(Math.Max(0, f.Count - ListSize), -1,
                MessageSummaryItems.UniqueId | MessageSummaryItems.Flags, t);
            // Full details only for the mails that aren't already known.
            var missing = head.Where(s => !known.ContainsKey(s.UniqueId.Id)).Select(s => s.UniqueId).ToList();
            var full = new Dictionary<uint, IMessageSummary>();
            if (missing.Count > 0)
                foreach (var s in await f.FetchAsync(missing,
                    MessageSummaryItems.UniqueId | MessageSummaryItems.Flags | MessageSummaryItems.Envelope
                    | MessageSummaryItems.InternalDate | MessageSummaryItems.PreviewText, t))
                    full[s.UniqueId.Id] = s;
            var items = new List<MailItem>(head.Count);
            foreach (var s in head)
            {
                var flags = s.Flags ?? MessageFlags.None;
                // Mails flagged \Deleted are hidden, including those DeleteAsync flagged when no
                // Trash folder exists.
                if (flags.HasFlag(MessageFlags.Deleted)) continue;
                if (full.TryGetValue(s.UniqueId.Id, out var x))
                    items.Add(ToItem(b.Account.Id, x));
                else if (known.TryGetValue(s.UniqueId.Id, out var k))
                    items.Add(k with
                    {
                        Seen = flags.HasFlag(MessageFlags.Seen) || pending.Contains(k.Uid),
                        Answered = flags.HasFlag(MessageFlags.Answered),
                        Flagged = flags.HasFlag(MessageFlags.Flagged),
                    });
            }
            return items;
        });

        List<MailItem> fresh;
        lock (b)
        {
            // This relies on record equality of MailItem, so any flag, subject or preview
            // difference counts as a change.
            if (b.Loaded && latest.Count == b.Items.Count && latest.SequenceEqual(b.Items))
                return;                                 // nothing in the list changed

            // Only the ones newer than anything we knew are "new mail".
            fresh = b.Loaded ? latest.Where(i => i.Uid > b.MaxUid && !i.Seen).ToList() : new List<MailItem>();
            // MaxUid only grows, even when the newest mails are deleted, so a re-delivered lower
            // UID is never announced.
            if (latest.Count > 0) b.MaxUid = Math.Max(b.MaxUid, latest.Max(i => i.Uid));
            b.Loaded = true;
            b.Items = latest;
        }

        // Remember the senders of starred mails as VIPs.
        var starred = latest.Where(i => i.Flagged && i.FromAddr.Length > 0)
            .Select(i => i.FromAddr.ToLowerInvariant()).Distinct()
            .Where(x => !SettingsStore.Current.StarredSenders.Contains(x)).ToList();
        if (starred.Count > 0)
            SettingsStore.Update(s => s.StarredSenders.AddRange(starred));

        Changed?.Invoke();                              // even a pure read/flag change refreshes the lists

        // Notifications fire oldest first, after the list has already been updated through
        // Changed.
        foreach (var f in fresh.OrderBy(i => i.Date))
        {
            // Clamped at zero for a server clock running ahead of ours.
            var seconds = Math.Max(0.0, (DateTimeOffset.Now - f.Date).TotalSeconds);
            Log.Write("mail", $"yeni mail ({b.Account.Address}): sunucuya ulaştı {f.Date.ToLocalTime():HH:mm:ss}, Welvavel gördü {DateTime.Now:HH:mm:ss} (+{seconds:0} sn, {why})");
            NewMail?.Invoke(b.Account, f);
        }
    }

    private static MailItem ToItem(string account, IMessageSummary s)
    {
        var from = s.Envelope?.From.Mailboxes.FirstOrDefault();
        var subject = s.Envelope?.Subject ?? "";
        var flags = s.Flags ?? MessageFlags.None;
        return new MailItem(account, s.UniqueId.Id,
            from?.Name is { Length: > 0 } n ? n : from?.Address ?? "(bilinmiyor)",
            from?.Address ?? "",
            subject.Length > 0 ? subject : "(konu yok)",
            s.InternalDate ?? s.Envelope?.Date ?? DateTimeOffset.Now,
            Clean(s.PreviewText ?? "", 160),
            flags.HasFlag(MessageFlags.Seen), flags.HasFlag(MessageFlags.Answered), flags.HasFlag(MessageFlags.Flagged));
    }

    private static string Clean(string text, int max)
    {
        // Specific containers only, never bare brackets, so ordinary text in angle
        // brackets survives.
        var t = Regex.Replace(text, @"\[image:[^\]]*\]|<https?://[^>\s]*>", " ");
        t = Regex.Replace(t, @"\s+", " ").Trim();
        // For example, a 200-character preview becomes its first 160 characters, trailing spaces
        // trimmed, followed by "…".
        return t.Length <= max ? t : t[..max].TrimEnd() + "…";
    }

    private void Update(Box b, uint uid, Func<MailItem, MailItem> change)
    {
        lock (b)
            b.Items = b.Items.Select(i => i.Uid == uid ? change(i) : i).ToList();
        Changed?.Invoke();
    }

    /// <summary>For the UI button: refresh now instead of waiting for the IMAP push.</summary>
    public Task RefreshNow(string id = null)
    {
        List<Box> all;
        lock (boxes)
            all = boxes.Values.Where(b => (id == null || b.Account.Id == id) && b.State == "online").ToList();
        // Only online accounts are refreshed. A box still connecting or in error is left to its
        // own loop.
        return Task.WhenAll(all.Select(b => RefreshAsync(b, b.Cts.Token, "elle")));
    }

    private async Task<MimeMessage> GetMessage(Box b, uint uid)
    {
        // This cache holds full messages for replies and the assistant. It is separate from
        // Bodies, which holds the pane's partial fetch.
        lock (b.Cache) if (b.Cache.TryGetValue(uid, out var cached)) return cached;

        var msg = await WithWorker(b, async (c, t) =>
        {
            var f = await Inbox(c, t);
            return await f.GetMessageAsync(new UniqueId(uid), t);
        });
        // The cache is emptied as a whole once it holds more than 20, so it peaks at 21 messages.
        lock (b.Cache) { if (b.Cache.Count > 20) b.Cache.Clear(); b.Cache[uid] = msg; }
        return msg;
    }

    /// <summary>Plain content of an e-mail for the assistant: sender, subject, date,
    /// body and the account it came to.</summary>
    public async Task<(string from, string subject, DateTimeOffset date, string body, string account)> ReadForAiAsync(string id, uint uid)
    {
        var b = BoxOf(id);
        var m = await GetMessage(b, uid);
        var from = m.From.Mailboxes.FirstOrDefault();
        var text = BodyText(m);
        // This caps the assistant's input at 12000 characters plus the ellipsis.
        if (text.Length > 12000) text = text[..12000] + "…";
        // The account's display name is used when set, otherwise its address.
        return (((from?.Name) + " <" + from?.Address + ">").Trim(), m.Subject ?? "", m.Date, text, b.Account.Name is { Length: > 0 } n ? n : b.Account.Address);
    }

    /// <summary>Senders of unread account mail, in full — the hover tooltip wants every
    /// one of them; the summary ball trims with its own "+N".</summary>
    public List<string> UnreadFrom(int max)
    {
        lock (boxes)
            return boxes.Values.SelectMany(b => { lock (b) return b.Items.Where(i => !i.Seen).ToList(); })
                .OrderByDescending(i => i.Date).Select(i => i.FromName).Distinct().Take(max).ToList();
    }

    /// <summary>Mailbox context for the assistant: the most recent mails (any state), so
    /// 'what's in my mail / what's unread?' answers from what Welvavel already knows.
    /// Empty without accounts.</summary>
    public string ContextForAi(int max = 15)
    {
        List<MailItem> all;
        lock (boxes)
            all = boxes.Values.SelectMany(b => { lock (b) return b.Items.ToList(); })
                .OrderByDescending(i => i.Date).Take(max).ToList();
        if (all.Count == 0) return "";
        var sb = new StringBuilder("[Gelen kutusu: en yeni maillerden]\n");
        foreach (var m in all)
            sb.AppendLine($"- {(m.Seen ? "" : "(okunmadı) ")}{m.Date.ToLocalTime():d MMM HH:mm} · {m.FromName} <{m.FromAddr}> · Konu: {m.Subject}{(m.Preview.Length > 0 ? " · " + m.Preview : "")}");
        return sb.ToString();
    }

    private Task<MailBody> GetBody(Box b, uint uid)
    {
        // A second request for the same mail shares the first one's download.
        lock (b.Bodies)
        {
            if (b.Bodies.TryGetValue(uid, out var hit))
                return Task.FromResult(hit);
            // Bodies and Loading are both guarded by the Bodies lock. That makes the
            // check-then-start atomic, so one uid downloads once at a time.
            if (b.Loading.TryGetValue(uid, out var inflight))
                return inflight;
            var load = Task.Run(() => LoadBody(b, uid));
            b.Loading[uid] = load;
            return load;
        }
    }

    private async Task<MailBody> LoadBody(Box b, uint uid)
    {
        // Runs on failure too, so a failed download is never shared or cached and the next request
        // for this uid starts a new one.
        try { return await FetchBody(b, uid); }
        finally { lock (b.Bodies) b.Loading.Remove(uid); }
    }

    private async Task<MailBody> FetchBody(Box b, uint uid)
    {
        // The envelope and structure first, then only the text and HTML parts,
        // not the whole message.
        var data = await WithWorker(b, async (c, t) =>
        {
            var f = await Inbox(c, t);
            var s = (await f.FetchAsync(new[] { new UniqueId(uid) },
                MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.BodyStructure, t)).FirstOrDefault()
                ?? throw new InvalidOperationException(L.T("Bu mail artık sunucuda yok.", "This mail is no longer on the server."));

            async Task<string> Text(BodyPartText part)
            {
                if (part == null) return null;
                var mime = await f.GetBodyPartAsync(s.UniqueId, part, t);
                return (mime as TextPart)?.Text;
            }

            var text = await Text(s.TextBody);
            var html = await Text(s.HtmlBody);
            // Mails with only an HTML part still get plain text, for the quote and the assistant.
            if (string.IsNullOrWhiteSpace(text) && html != null) text = HtmlToText(html);
            // Colour swatches and banner images ride along as inline parts;
            // fetched separately by reference they render as broken-image
            // icons, so the real bytes are inlined as data: URIs.
            if (html != null) html = await InlineImages(html, s, f, t);
            var e = s.Envelope ?? new Envelope();
            return new MailBody(
                e.From, e.ReplyTo, e.To, e.Cc, e.Subject ?? "", e.Date ?? s.InternalDate ?? DateTimeOffset.Now,
                text ?? "", html == null ? null : Sanitize(html),
                s.Attachments.Select(a => a.FileName ?? a.ContentType.Name ?? "").Where(x => x.Length > 0).ToList());
        });
        lock (b.Bodies)
        {
            // As with Cache, this is cleared as a whole past 60 entries rather than evicting one
            // by one.
            if (b.Bodies.Count > 60) b.Bodies.Clear();
            b.Bodies[uid] = data;
        }
        return data;
    }

    /// <summary>Downloads a mail's body ahead of a click — but only when the account's
    /// connection is idle. Skipped while a job holds it, so preparation can never sit
    /// in front of one.</summary>
    public async Task PrefetchAsync(string id, uint uid)
    {
        try
        {
            var b = BoxOf(id);
            // An occupied Gate means a user job is running, and prefetch returns at once instead
            // of queueing behind it.
            if (b.Gate.CurrentCount == 0) return;
            await GetBody(b, uid);
        }
        catch (Exception e) { Log.Write("mail", "önceden indirilemedi: " + e.Message); }
    }

    // --- For the reading pane ---

    public async Task<object> OpenAsync(string id, uint uid)
    {
        var b = BoxOf(id);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var d = await GetBody(b, uid);
        if (watch.ElapsedMilliseconds > 1500)
            Log.Write("mail", $"mail geç açıldı ({b.Account.Address}): {watch.ElapsedMilliseconds} ms");

        MailItem item;
        // The item may be missing when the mail is outside the listed window. It is still marked
        // read on the server.
        lock (b) item = b.Items.FirstOrDefault(i => i.Uid == uid);
        if (item == null || !item.Seen)
        {
            Update(b, uid, i => i with { Seen = true });
            lock (b) b.SeenPending.Add(uid);        // see Box.SeenPending
            _ = Task.Run(async () =>                // the flag lands after the pane is already there
            {
                try
                {
                    await WithWorker(b, async (c, t) =>
                    {
                        await (await Inbox(c, t)).AddFlagsAsync(new UniqueId(uid), MessageFlags.Seen, true, t);
                        return true;
                    });
                }
                catch (Exception e) { Log.Write("mail", "okundu işareti konamadı: " + e.Message); }
                finally { lock (b) b.SeenPending.Remove(uid); }
            });
        }

        var from = d.From.Mailboxes.FirstOrDefault();
        // Who a genuine reply goes to: Reply-To when the sender set one, the From address otherwise.
        var replyTo = (d.ReplyTo.Mailboxes.FirstOrDefault() ?? from)?.Address;
        return new
        {
            account = id, uid,
            from = from?.Name is { Length: > 0 } n ? n : from?.Address ?? "",
            address = from?.Address ?? "",
            replyTo,
            to = string.Join(", ", d.To.Mailboxes.Select(m => m.Address)),
            cc = string.Join(", ", d.Cc.Mailboxes.Select(m => m.Address)),
            subject = d.Subject, date = d.Date, text = d.Text, html = d.Html,
            attachments = d.Attachments, answered = item?.Answered ?? false,
        };
    }

    // --- Reply, delete, read flag ---

    public async Task ReplyAsync(string id, uint uid, string body)
    {
        if (string.IsNullOrWhiteSpace(body)) throw new InvalidOperationException(L.T("Yanıt boş olamaz.", "The reply can't be empty."));
        var b = BoxOf(id);
        var a = b.Account;
        var m = await GetMessage(b, uid);

        // Reply-To wins over From, matching the address OpenAsync shows as replyTo.
        var to = m.ReplyTo.Mailboxes.FirstOrDefault() ?? m.From.Mailboxes.FirstOrDefault()
                 ?? throw new InvalidOperationException(L.T("Yanıtın gideceği adres bulunamadı.", "Couldn't find the address to reply to."));
        var subject = m.Subject ?? "";
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(a.Name, a.Address));
        message.To.Add(to);
        // An existing "Re:", "Ynt:" or "Yanıt:" prefix, in any case, is kept as is, so replies do
        // not stack prefixes.
        message.Subject = Regex.IsMatch(subject, @"^(re|ynt|yanıt)\s*:", RegexOptions.IgnoreCase) ? subject : "Re: " + subject;
        // Threading headers are set only when the original has a Message-ID. References carries
        // the original's chain followed by the original itself.
        if (!string.IsNullOrEmpty(m.MessageId))
        {
            message.InReplyTo = m.MessageId;
            foreach (var r in m.References) message.References.Add(r);
            message.References.Add(m.MessageId);
        }

        // Quote the original below the reply, the way mail clients expect.
        var from = m.From.Mailboxes.FirstOrDefault();
        var quoteHead = L.T(
            $"{m.Date.ToLocalTime():dd.MM.yyyy HH:mm} tarihinde {from?.Name} <{from?.Address}> şunu yazdı:",
            $"On {m.Date.ToLocalTime().ToString("MMM d, yyyy, h:mm tt", L.Culture)}, {from?.Name} <{from?.Address}> wrote:");
        // Line breaks are already normalized to \n by BodyText, so each line gets exactly one "> "
        // prefix.
        var quoted = string.Join("\n", BodyText(m).Split('\n').Select(l => "> " + l));
        message.Body = new TextPart("plain")
        {
            Text = body.TrimEnd() + "\n\n" + quoteHead + "\n" + quoted,
        };
        await SendAndKeep(b, message);
        Log.Write("mail", $"yanıt gönderildi ({a.Address}, uid {uid})");
        try
        {
            // Answered + Seen, not just Answered: the message was plainly read to
            // reply, and leaving it unread would keep a handled mail bold in the list.
            await WithWorker(b, async (c, t) =>
            {
                await (await Inbox(c, t)).AddFlagsAsync(new UniqueId(uid), MessageFlags.Answered | MessageFlags.Seen, true, t);
                return true;
            });
        }
        catch (Exception e) { Log.Write("mail", "yanıtlandı işareti konamadı: " + e.Message); }
        // The local list is marked even if the server flag failed. The next refresh restores the
        // server's state.
        Update(b, uid, i => i with { Answered = true, Seen = true });
    }

    /// <summary>Sends a new message from this account.</summary>
    public async Task SendAsync(string id, string to, string cc, string subject, string body)
    {
        var b = BoxOf(id);
        var a = b.Account;
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(a.Name, a.Address));
        // Semicolons are accepted as separators. At least one real mailbox is required, so a group
        // with no members is rejected.
        if (!InternetAddressList.TryParse(to.Replace(';', ','), out var toList) || toList.Mailboxes.Count() == 0)
            throw new InvalidOperationException(L.T("Alıcı adresini kontrol et.", "Check the recipient's address."));
        message.To.AddRange(toList);
        // An empty or blank Cc is allowed and simply adds nothing.
        if (cc.Trim().Length > 0)
        {
            if (!InternetAddressList.TryParse(cc.Replace(';', ','), out var ccList))
                throw new InvalidOperationException("Bilgi (CC) adresini kontrol et.");
            message.Cc.AddRange(ccList);
        }
        message.Subject = subject.Trim();
        message.Body = new TextPart("plain") { Text = body.TrimEnd() };
        await SendAndKeep(b, message);
        Log.Write("mail", $"mail gönderildi ({a.Address} → {toList.Mailboxes.Count()} alıcı)");
    }

    // Sends over SMTP, then keeps a copy in Sent. Gmail and Microsoft file sent mail
    // themselves, as do the OAuth accounts; other IMAP servers need the copy appended.
    private async Task SendAndKeep(Box b, MimeMessage message)
    {
        // Sending comes first. A failed append below is only logged, because the mail has already
        // gone out.
        await SmtpAsync(b.Account, message);
        // Only password-based IMAP accounts on other hosts get the copy. OAuth kinds and matching
        // hosts return right after sending.
        if (b.Account.Kind != "imap" || Regex.IsMatch(b.Account.ImapHost, "gmail|office365|outlook", RegexOptions.IgnoreCase))
            return;
        try
        {
            await WithWorker(b, async (c, t) =>
            {
                var sent = c.GetFolder(SpecialFolder.Sent);
                // A server without a Sent special-use folder sends the mail but keeps no copy.
                if (sent != null) await sent.AppendAsync(new AppendRequest(message, MessageFlags.Seen), t);
                return true;
            });
        }
        catch (Exception e) { Log.Write("mail", "gönderilenlere eklenemedi: " + e.Message); }
    }

    public async Task DeleteAsync(string id, uint uid)
    {
        var b = BoxOf(id);

        await WithWorker(b, async (c, t) =>
        {
            var f = await Inbox(c, t);
            IMailFolder trash = null;
            // Without special-use support, MailKit throws NotSupportedException here and the mail
            // falls back to the \Deleted flag.
            try { trash = c.GetFolder(SpecialFolder.Trash); } catch (NotSupportedException) { }   // servers without special-use folders
            if (trash != null) await f.MoveToAsync(new UniqueId(uid), trash, t);
            else await f.AddFlagsAsync(new UniqueId(uid), MessageFlags.Deleted, true, t);   // no Trash: flag it deleted
            return true;
        });
        // The local list changes only after the server step succeeded. A failure throws before
        // this point.
        lock (b) b.Items = b.Items.Where(i => i.Uid != uid).ToList();
        Changed?.Invoke();
        Log.Write("mail", $"çöpe taşındı ({b.Account.Address}, uid {uid})");
    }


    /// <summary>Marks the whole inbox read — of one account, or of all of them when no
    /// id is given.</summary>
    public async Task MarkAllSeenAsync(string id)
    {
        List<Box> all;
        lock (boxes) all = boxes.Values.Where(a => string.IsNullOrEmpty(id) || a.Account.Id == id).ToList();
        foreach (var b in all)
        {
            var marked = await WithWorker(b, async (c, t) =>
            {
                var f = await Inbox(c, t);
                var unseen = await f.SearchAsync(SearchQuery.NotSeen, t);
                if (unseen.Count > 0) await f.AddFlagsAsync(unseen, MessageFlags.Seen, true, t);
                return unseen.Count;
            });
            // Every local item is marked, not just the UIDs the search returned, so the list
            // matches a fully read inbox.
            lock (b) b.Items = b.Items.Select(i => i with { Seen = true }).ToList();
            Log.Write("mail", $"tümü okundu ({b.Account.Address}, {marked} mail)");
        }
        Changed?.Invoke();
    }

    public async Task MarkAsync(string id, uint uid, bool seen)
    {
        var b = BoxOf(id);

        await WithWorker(b, async (c, t) =>
        {
            var f = await Inbox(c, t);
            if (seen) await f.AddFlagsAsync(new UniqueId(uid), MessageFlags.Seen, true, t);
            else await f.RemoveFlagsAsync(new UniqueId(uid), MessageFlags.Seen, true, t);
            return true;
        });
        Update(b, uid, i => i with { Seen = seen });
    }

    /// <summary>Star/unstar server-side (the flag round-trips with the provider's own
    /// mail client) and remember the sender as a VIP when a mail gets starred.</summary>
    public async Task StarAsync(string id, uint uid, bool on)
    {
        var b = BoxOf(id);

        await WithWorker(b, async (c, t) =>
        {
            var f = await Inbox(c, t);
            if (on) await f.AddFlagsAsync(new UniqueId(uid), MessageFlags.Flagged, true, t);
            else await f.RemoveFlagsAsync(new UniqueId(uid), MessageFlags.Flagged, true, t);
            return true;
        });
        Update(b, uid, i => i with { Flagged = on });

        MailItem m;
        lock (b) m = b.Items.FirstOrDefault(i => i.Uid == uid);
        // This is lowercased to match how StarredSenders are stored.
        var from = m?.FromAddr.ToLowerInvariant();
        if (string.IsNullOrEmpty(from)) return;
        // A VIP is per sender address, not per mailbox: unstarring this message must not
        // unstar the VIP while another account of the user still has that sender starred.
        bool others;
        // Computed after Update, so when starring, this mail already counts. When unstarring, it
        // no longer does, and only other starred mails can keep the sender.
        lock (boxes)
            others = boxes.Values.Any(x =>
            { lock (x) return x.Items.Any(i => i.Flagged && i.FromAddr.Equals(from, StringComparison.OrdinalIgnoreCase)); });
        SettingsStore.Update(s =>
        {
            // Removing before adding keeps at most one entry per address.
            s.StarredSenders.RemoveAll(x => x == from);
            if (on || others) s.StarredSenders.Add(from);
        });
        Changed?.Invoke();
    }


    // --- Content reconstruction ---

    private static string BodyText(MimeMessage m)
    {
        var text = m.TextBody;
        if (string.IsNullOrWhiteSpace(text) && m.HtmlBody is { } html) text = HtmlToText(html);
        text ??= "";
        text = text.Replace("\r\n", "\n");
        // Trailing spaces and tabs are stripped from every line.
        text = Regex.Replace(text, @"[ \t]+\n", "\n");
        // Runs of three or more line breaks collapse to a single blank line.
        text = Regex.Replace(text, @"\n{3,}", "\n\n");
        return text.Trim();
    }

    /// <summary>Replaces cid: sources with data: URIs from the mail's inline
    /// parts (newsletter swatches and banners live there). Parts over 3 MB are
    /// skipped, and the 8 MB total cap keeps one mail carrying a dozen photos
    /// from ballooning the sanitized copy the pane keeps.</summary>
    private static async Task<string> InlineImages(string html, IMessageSummary s, IMailFolder f,
                                                   CancellationToken t)
    {
        // Without any "cid:" reference there is nothing to inline and nothing is fetched.
        if (!html.Contains("cid:", StringComparison.OrdinalIgnoreCase) || s.BodyParts == null) return html;
        long total = 0;
        foreach (var part in s.BodyParts)
        {
            // Content-ID values usually carry angle brackets, but a cid: URL never does.
            var id = part.ContentId?.Trim('<', '>');
            if (string.IsNullOrEmpty(id) || !html.Contains("cid:" + id, StringComparison.OrdinalIgnoreCase)) continue;
            if (part.Octets > 3_000_000) continue;
            // The running total is raised before the check. With parts of 2.5, 2.5, 2.5 and 1 MB,
            // the total reaches 8.5 MB at the fourth part, which is skipped, as is every part
            // after it. Parts over 3 MB are never counted.
            if ((total += part.Octets) > 8_000_000) continue;
            try
            {
                var entity = await f.GetBodyPartAsync(s.UniqueId, part, t);
                if (entity is not MimePart mime || mime.Content == null) continue;
                using var ms = new MemoryStream();
                await mime.Content.DecodeToAsync(ms, t);
                var data = "data:" + mime.ContentType.MimeType + ";base64," + Convert.ToBase64String(ms.ToArray());
                // Escape keeps characters like "." and "$" in the id literal. Every reference to
                // this part is replaced, ignoring case.
                html = Regex.Replace(html, "cid:" + Regex.Escape(id), data, RegexOptions.IgnoreCase);
            }
            catch (Exception e) when (e is not OperationCanceledException) { Log.Write("mail", "gömülü resim alınamadı: " + e.Message); }
        }
        return html;
    }

    /// <summary>The html is rendered inside Welvavel's own window, so a newsletter's
    /// script would be running Welvavel's code. Strips what would act: elements that
    /// execute or embed, inline event handlers, javascript: URLs. Images stay.</summary>
    private static string Sanitize(string html)
    {
        // Paired elements are removed along with everything inside them. Singleline lets ".*?"
        // cross line breaks.
        html = Regex.Replace(html, @"<(script|iframe|object|embed|frameset|frame|applet)\b[^>]*>.*?</\1\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // Unpaired or leftover tags of these kinds are dropped. A plain meta is kept, but one
        // carrying http-equiv is removed.
        html = Regex.Replace(html, @"<(script|iframe|object|embed|frame|base|link|meta)\b[^>]*>", m =>
            m.Groups[1].Value.Equals("meta", StringComparison.OrdinalIgnoreCase) && !Regex.IsMatch(m.Value, "http-equiv", RegexOptions.IgnoreCase) ? m.Value : "", RegexOptions.IgnoreCase);
        // This only matches an on* attribute right after whitespace, a slash or a quote, so words
        // like "one=" inside text or other attribute names are left alone.
        html = Regex.Replace(html, @"(?<=[\s/""'])on[a-z]+\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", "", RegexOptions.IgnoreCase);
        html = Regex.Replace(html, @"(?<=[\s/""'])(href|src|action|formaction|xlink:href)\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", m =>
        {
            // Numeric entities missing their ";" get one added, so HtmlDecode turns them into the
            // characters they stand for before the scheme check.
            var v = Regex.Replace(m.Groups[2].Value.Trim('"', '\''), @"&#(x[0-9a-f]+|[0-9]+);?", "&#$1;", RegexOptions.IgnoreCase);
            // Control characters and spaces are removed, so a scheme split by tabs, newlines or
            // spaces still reads as one word.
            v = Regex.Replace(System.Net.WebUtility.HtmlDecode(v), @"[\x00-\x20]", "");
            // The "&" alternative matches when the colon is still an entity after decoding. The
            // attribute is kept with a harmless "#" value.
            return Regex.IsMatch(v, @"^(java|vb)script(:|&)", RegexOptions.IgnoreCase) ? m.Groups[1].Value + "=\"#\"" : m.Value;
        }, RegexOptions.IgnoreCase);
        return html;
    }

    /// <summary>Crude but enough: turn block tags into newlines, drop the rest,
    /// decode entities, collapse the blank runs newsletters are made of.</summary>
    private static string HtmlToText(string html)
    {
        // Script, style and head go first, so their contents never reach the text.
        var t = Regex.Replace(html, @"<(script|style|head)[^>]*>.*?</\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // Keep a link's address: "view this newsletter in your browser" survives
        // into the answer, and it needs the URL — not just the words.
        t = Regex.Replace(t, @"<a\s[^>]*href=""(https?://[^""]+)""[^>]*>(.*?)</a>",
            m => m.Groups[2].Value.Contains(m.Groups[1].Value) ? m.Groups[1].Value : m.Groups[2].Value + " (" + m.Groups[1].Value + ")",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        t = Regex.Replace(t, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"</(p|div|tr|li|h[1-6]|table|blockquote)>", "\n", RegexOptions.IgnoreCase);
        // Table cells end with two spaces, so columns stay apart once the tags are gone.
        t = Regex.Replace(t, @"</t[dh]>", "  ", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"<[^>]+>", "");
        t = System.Net.WebUtility.HtmlDecode(t);
        // Indentation is how layout tables center their columns in many a
        // client, and keeping 30 spaces per row wrecked the card's layout;
        // two spaces keep the separation without inventing centering.
        t = Regex.Replace(t, @"[ \t\u00A0]{2,}", "  ");
        // Each line is trimmed, removing the leading indentation that layout tables leave behind.
        return string.Join("\n", t.Split('\n').Select(l => l.Trim()));
    }

    public void Dispose()
    {
        lock (boxes)
            foreach (var b in boxes.Values)
                StopBox(b);
    }
}

using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using Welvavel.Stubs;

namespace Welvavel.Tests;

/// <summary>
/// The mail server of stubs/Mail/mailserver.sh (dovecot's IMAP and the SMTP receiver) with two test
/// users (and its ISPDB answer), shared by the mail tests.
/// </summary>
public sealed class MailServer : IDisposable
{
    public readonly int ImapPort = FreePort(), SmtpPort = FreePort();
    public readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welvavel-mail-" + Guid.NewGuid().ToString("N"))).FullName;
    public static readonly string Stubs = Repo("stubs");

    public MailServer()
    {
        // Its SMTP receiver answers for Thunderbird's ISPDB too.
        var ispdb = FreePort();
        Run("start", Dir, ImapPort.ToString(), SmtpPort.ToString(), ispdb.ToString(), "me@example.test:secret", "you@example.test:secret2");
        Environment.SetEnvironmentVariable("WELVAVEL_ISPDB_URL", $"http://127.0.0.1:{ispdb}/v1.1/");
    }

    static string Repo(string name)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, name, "Mail"))) return Path.Combine(dir.FullName, name);
        throw new DirectoryNotFoundException(name);
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    static void Run(params string[] args) => Exec("bash", new[] { Path.Combine(Stubs, "Mail", "mailserver.sh") }.Concat(args).ToArray());

    /// <summary>The server drops the user's connections (dovecot's doveadm kick).</summary>
    public void Kick(string user) => Exec("doveadm", "-c", Path.Combine(Dir, "dovecot.conf"), "kick", user);

    static void Exec(string program, params string[] args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardError = true };
        psi.Arguments = string.Join(" ", args.Select(a => "\"" + a + "\""));
        using var p = System.Diagnostics.Process.Start(psi)!;
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException(program + " " + string.Join(" ", args) + ": " + error);
    }

    /// <summary>A look at a mailbox from outside the program.</summary>
    public async Task<T> On<T>(string user, string password, string folder, Func<IMailFolder, Task<T>> look)
    {
        using var c = new ImapClient();
        await c.ConnectAsync("localhost", ImapPort, SecureSocketOptions.StartTls);
        await c.AuthenticateAsync(user, password);
        var f = folder == "INBOX" ? c.Inbox : await c.GetFolderAsync(folder);
        await f.OpenAsync(FolderAccess.ReadOnly);
        var result = await look(f);
        await c.DisconnectAsync(true);
        return result;
    }

    public void Dispose()
    {
        Run("stop", Dir);
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

public class MailTests : IClassFixture<MailServer>, IDisposable
{
    readonly MailServer server;
    readonly MailHub mail = new();

    public MailTests(MailServer server)
    {
        this.server = server;
        SettingsStore.Update(s => { s.MailAccounts.Clear(); s.StarredSenders.Clear(); });
    }

    public void Dispose()
    {
        mail.Stop();
        SettingsStore.Update(s => s.MailAccounts.Clear());
    }

    // The settings menu's view of an account (what the page gets).
    JsonElement Account(string id) => JsonDocument.Parse(JsonSerializer.Serialize(mail.Snapshot())).RootElement
        .GetProperty("accounts").EnumerateArray().First(a => a.GetProperty("id").GetString() == id);

    async Task<JsonElement> Until(string id, string state)
    {
        for (var i = 0; i < 300 && Account(id).GetProperty("state").GetString() != state; i++) await Task.Delay(100);
        return Account(id);
    }

    static async Task<T> Within<T>(Task<T> task) =>
        await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(60))) == task ? await task : throw new TimeoutException();

    [Fact]
    public async Task Password_account_found_by_detection_watches_reads_replies_and_flags()
    {
        var detected = JsonDocument.Parse(JsonSerializer.Serialize(await MailHub.DetectAsync("me@example.test"))).RootElement;
        Assert.Equal(server.ImapPort, detected.GetProperty("imapPort").GetInt32());   // no MX answer: the ISPDB's
        var arrived = new TaskCompletionSource<(MailAccount, MailItem)>();
        mail.NewMail += (a, m) => arrived.TrySetResult((a, m));
        mail.Start();

        var me = await mail.AddImapAsync("me@example.test", "secret", "Me", null);
        var you = await mail.AddImapAsync("you@example.test", "secret2", "You", null);
        Assert.Equal(("localhost", server.SmtpPort), (me.SmtpHost, me.SmtpPort));
        Assert.Equal("online", (await Until(me.Id, "online")).GetProperty("state").GetString());
        await Until(you.Id, "online");

        // you → me over SMTP; the watch of me sees it arrive.
        await mail.SendAsync(you.Id, "me@example.test", "", "Lunch?", "At noon, by the river.");
        var (account, item) = await Within(arrived.Task);
        Assert.Equal((me.Id, "you@example.test", "Lunch?", false), (account.Id, item.FromAddr, item.Subject, item.Seen));
        Assert.Equal(1, await server.On("you@example.test", "secret2", "Sent", f => Task.FromResult(f.Count)));

        var opened = JsonDocument.Parse(JsonSerializer.Serialize(await mail.OpenAsync(me.Id, item.Uid))).RootElement;
        Assert.Equal("At noon, by the river.", opened.GetProperty("text").GetString()!.TrimEnd());

        await mail.ReplyAsync(me.Id, item.Uid, "See you there.");
        var reply = await server.On("you@example.test", "secret2", "INBOX", async f => await f.GetMessageAsync(f.Count - 1));
        Assert.Equal("Re: Lunch?", reply.Subject);
        Assert.StartsWith("See you there.", reply.TextBody);

        Task<MessageFlags> Flags() => server.On("me@example.test", "secret", "INBOX", async f =>
            (await f.FetchAsync(new[] { new UniqueId(item.Uid) }, MessageSummaryItems.Flags)).Single().Flags!.Value);
        Assert.Equal(MessageFlags.Seen | MessageFlags.Answered, await Flags());
        await mail.MarkAsync(me.Id, item.Uid, false);
        Assert.Equal(MessageFlags.Answered, await Flags());
        await mail.StarAsync(me.Id, item.Uid, true);
        Assert.Equal(MessageFlags.Answered | MessageFlags.Flagged, await Flags());
        Assert.Contains("you@example.test", SettingsStore.Current.StarredSenders);

        // The worker connection dropped under it: the next job connects again and goes through.
        server.Kick("me@example.test");
        await mail.DeleteAsync(me.Id, item.Uid);
        Assert.Equal((0, 1), (await server.On("me@example.test", "secret", "INBOX", f => Task.FromResult(f.Count)),
                              await server.On("me@example.test", "secret", "Trash", f => Task.FromResult(f.Count))));
    }

    [Fact]
    public async Task Wrong_password_is_refused_on_adding_and_puts_a_saved_account_in_the_error_state()
    {
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => mail.AddImapAsync("me@example.test", "wrong", "", null));
        Assert.Contains("app password", refused.Message);
        Assert.Empty(SettingsStore.Current.MailAccounts);

        // A saved account whose password the server no longer takes: the watch stops with the login error.
        var account = new MailAccount
        {
            Address = "me@example.test", Secret = Secret.Protect("changed"),
            ImapHost = "localhost", ImapPort = server.ImapPort, SmtpHost = "localhost", SmtpPort = server.SmtpPort,
        };
        SettingsStore.Update(s => s.MailAccounts.Add(account));
        mail.Start();
        var state = await Until(account.Id, "error");
        Assert.Equal("error", state.GetProperty("state").GetString());
        Assert.Contains("Sign-in was rejected", state.GetProperty("error").GetString());
    }

    [Fact]
    public async Task OAuth_sign_in_stores_the_refresh_token_and_refreshes_it()
    {
        using var cloud = new CloudServer();
        Environment.SetEnvironmentVariable("WELVAVEL_OAUTH_URL", cloud.Url);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(MailServer.Stubs, "Mail", "browser") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        SettingsStore.Update(s => s.MailMicrosoftClientId = "welvavel-test");
        try
        {
            // Without an address the sign-in (the stand-in) chooses no account: access not allowed.
            var denied = await Assert.ThrowsAsync<InvalidOperationException>(() => MailOAuth.LoginAsync("microsoft", "", CancellationToken.None));
            Assert.Contains("wasn't allowed", denied.Message);

            var (address, _, refresh) = await MailOAuth.LoginAsync("microsoft", "me@example.test", CancellationToken.None);
            Assert.Equal("me@example.test", address);
            // The account keeps the refresh token protected, as AddOAuthAsync saves it.
            var account = new MailAccount { Address = address, Kind = "microsoft", Secret = Secret.Protect(refresh) };
            SettingsStore.Update(s => s.MailAccounts.Add(account));
            var first = await MailOAuth.AccessTokenAsync(account, CancellationToken.None);   // from the sign-in
            MailOAuth.Forget(address);
            var second = await MailOAuth.AccessTokenAsync(account, CancellationToken.None);  // refreshed
            Assert.NotEqual(first, second);
            var rotated = Secret.Unprotect(SettingsStore.Current.MailAccounts.Single().Secret);
            Assert.StartsWith("o-", rotated);
            Assert.NotEqual(refresh, rotated);                                               // Microsoft rotates it
        }
        finally
        {
            Environment.SetEnvironmentVariable("WELVAVEL_OAUTH_URL", null);
            SettingsStore.Update(s => s.MailMicrosoftClientId = "");
        }
    }
}

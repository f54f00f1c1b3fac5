/*
 * Starts the app, first sending special command-line modes to their helpers and then allowing one
 * running instance per user session through a Local named mutex. A launch that doesn't get the
 * mutex hands its invite link over and signals the running instance through named events instead
 * of opening a window. The instance that owns the mutex creates those events and registers
 * thread-pool waits that post each signal to the UI thread. It then loads settings, starts
 * logging, sync and autostart, and runs the WelvavelContext message loop until the app exits.
 */
using System.Diagnostics;
using Velopack;

namespace Welvavel;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // These early modes exit or return before the mutex is created, so helper processes never
        // hold the single-instance lock.
        if (args is ["--fps", var parentPid, ..]) Environment.Exit(FpsHelper.Run(parentPid));
        if (SteamApi.Build && args.Contains("--steam-sync")) Environment.Exit(SteamApi.RunSync());
        if (SteamApi.Build && args is ["--steam-relaunch", var from]) { SteamApi.RelaunchAfter(from); return; }
        // Returns only when StartViaSteam reports success; otherwise startup goes on as a normal
        // launch.
        if (SteamApi.Build && args.Contains("--steam-start") && SteamApi.StartViaSteam()) return;
        if (SteamApi.DetachFromSteam()) return;
        // Velopack hooks run only for unpackaged non-Steam builds, and their uninstall callback
        // runs Uninstalling.
        if (!AppPackage.IsPackaged && !SteamApi.Build) VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ => { Uninstalling(); }).Run();
        // If a probe write to the data folder shows up in a package's redirected copy, this
        // process starts a new launch through explorer.exe and exits; --no-relaunch skips the
        // check.
        if (!AppPackage.IsPackaged && !args.Contains("--no-relaunch") && RedirectedByPackage())
        {
            try { Process.Start("explorer.exe", "\"" + Environment.ProcessPath + "\""); } catch { }
            return;
        }
        using var single = new Mutex(false, @"Local\Welvavel.Single");
        bool owned;
        // A restarted process waits up to 20 seconds for the old instance to let go of the mutex,
        // while other launches only check it. An abandoned mutex is still acquired by the wait, so
        // it counts as owned.
        try { owned = single.WaitOne(args.Contains("--restarted") ? TimeSpan.FromSeconds(20) : TimeSpan.Zero); }
        catch (AbandonedMutexException) { owned = true; }
        var link = InviteLink.FromArgs(args);
        // Welvavel (not Rooms) asks a running Welvavel Rooms to quit, then waits for it to release the
        // mutex.
        if (!owned && !Flavor.Rooms && Signal(@"Local\WelvavelRooms.Quit"))
            try { owned = single.WaitOne(TimeSpan.FromSeconds(20)); } catch (AbandonedMutexException) { owned = true; }
        if (!owned)
        {
            // The running instance's Show handler collects this link with InviteLink.Take.
            if (link != null) InviteLink.Leave(link);
            // With --tray the Rooms flavor stops here without calling Signal. Otherwise it stops
            // only if the ShowRooms event existed and was set, and falls back to the general Show
            // event if not.
            if (Flavor.Rooms && link == null && (args.Contains("--tray") || Signal(@"Local\Welvavel.ShowRooms"))) return;
            try { EventWaitHandle.OpenExisting(@"Local\Welvavel.Show").Set(); }
            catch { }
            return;
        }
        // AutoReset means each Set releases one registered wait, so every extra launch triggers
        // exactly one handler run.
        using var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\Welvavel.Show");
        using var showRooms = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\Welvavel.ShowRooms");
        // Only the Rooms flavor creates the quit event, which is what the main flavor's Signal
        // call earlier looks for.
        using var quitRooms = Flavor.Rooms
            ? new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\WelvavelRooms.Quit") : null;

        ApplicationConfiguration.Initialize();

        ThreadPool.GetMinThreads(out var workers, out var ports);
        // Raises only the worker minimum and keeps the completion-port minimum. For example, a
        // minimum of 8 becomes 16, while 32 stays 32.
        ThreadPool.SetMinThreads(Math.Max(workers, 16), ports);
        Environment.SetEnvironmentVariable("AGY_CLI_DISABLE_AUTO_UPDATE", "true");
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Ui.Init();
        Application.ThreadException += (_, e) => Log.Write("hata", e.Exception.ToString());
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Write("hata", e.ExceptionObject.ToString() ?? "");
        // SetObserved marks the logged task exception as handled.
        TaskScheduler.UnobservedTaskException += (_, e) => { Log.Write("hata", e.Exception.ToString()); e.SetObserved(); };
        // Checked before SettingsStore.Load, so it reflects whether a settings file was on disk at
        // launch.
        var freshInstall = !File.Exists(Paths.Of("settings.json"));
        SettingsStore.Load();
        // The main flavor treats a RoomsOnly settings file as a fresh install, so the autostart
        // step below turns autostart on as it would on a first run.
        if (Flavor.Rooms) { if (freshInstall) SettingsStore.Update(s => s.RoomsOnly = true); }
        else if (SettingsStore.Current.RoomsOnly) { freshInstall = true; SettingsStore.Update(s => s.RoomsOnly = false); }
        Log.StartSession(BugReport.Header());
        Log.Write("app", "başladı " + Application.ProductVersion.Split('+')[0] + (Flavor.Rooms ? " (Welvavel Rooms)" : ""));
        CloudSync.Startup();

        // Autostart is left alone when WELVAVEL_DATA_DIR is set to a non-empty value, and for the
        // Rooms flavor.
        if (Environment.GetEnvironmentVariable("WELVAVEL_DATA_DIR") is not { Length: > 0 } && !Flavor.Rooms)
        {
            if (freshInstall) { Autostart.Set(true); SettingsStore.Update(_ => { }); }
            else Autostart.Refresh();
        }
        var app = new WelvavelContext(
            devTools: args.Contains("--devtools"),
            demo: args.Contains("--demo")) { StartInTray = args.Contains("--tray") };
        // The timeout of -1 waits forever, and the final false keeps the wait registered for every
        // signal. The callback runs on a pool thread, so its work goes through Ui.Post.
        ThreadPool.RegisterWaitForSingleObject(show, (_, _) =>
        {
            Ui.Post(() =>
            {
                var fresh = InviteLink.Take();
                if (fresh != null) app.OpenLink(fresh); else app.Open();
            });
        }, null, -1, false);
        ThreadPool.RegisterWaitForSingleObject(showRooms, (_, _) => Ui.Post(app.ShowRoomsWindow), null, -1, false);
        if (quitRooms != null)
            ThreadPool.RegisterWaitForSingleObject(quitRooms, (_, _) =>
            {
                Ui.Post(() => { Log.Write("app", "Welvavel açılıyor: Welvavel Rooms kapanıyor"); app.ExitApp(); });
            }, null, -1, true);
        InviteLink.Register();
        // Posted so the link opens only after Application.Run has started the message loop.
        if (link != null) Ui.Post(() => app.OpenLink(link));
        Application.Run(app);
        Log.Write("app", "kapandı");
    }

    /// <summary>The uninstaller's quiet run, before anything replaces this process.
    /// Updates don't come through here, they replace the files directly.</summary>
    static void Uninstalling()
    {
        // The test flavor only removes its test copies and leaves autostart and the link handler
        // as they are.
        if (Flavor.Test)
        {
            Flavor.DeleteTestCopies();
            return;
        }
        if (Flavor.Rooms)
        {
            try { Autostart.Set(false); } catch { }
            InviteLink.Unregister();
            return;
        }
        try { Autostart.Set(false); } catch { }
        try
        {
            var stable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WelvavelRooms", "current", "Welvavel.exe");
            // If Welvavel Rooms is still installed it shares the link handler and data, so both are
            // kept.
            if (File.Exists(stable)) return;
        }
        catch { }
        InviteLink.Unregister();
        // Reached only when no Welvavel Rooms install was found; the local data folder is then
        // deleted recursively.
        try { Directory.Delete(Paths.Local, true); } catch { }
    }

    /// <summary>
    /// Returns true only if the named event already exists and was set; a missing event or any
    /// other failure gives false.
    /// </summary>
    static bool Signal(string name)
    {
        try { using var e = EventWaitHandle.OpenExisting(name); e.Set(); return true; }
        catch { return false; }
    }

    /// <summary>PackageIntegrity redirects an unsigned app's roaming data to a package
    /// folder. A test file at the real spot shows which side packaged Welvavel looks at.</summary>
    static bool RedirectedByPackage()
    {
        // Writes an empty probe file at the app's own data path, then looks for the same name
        // under LocalCache\Roaming\Welvavel in each folder below LocalApplicationData\Packages. A
        // match means the write was redirected. The process id in the name keeps concurrent
        // launches apart, and the probe is deleted in every case.
        try
        {
            var name = $"yonlendirme-testi-{Environment.ProcessId}.tmp";
            var real = Paths.Of(name);
            File.WriteAllText(real, "");
            try
            {
                var packages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
                return Directory.Exists(packages) &&
                    Directory.EnumerateDirectories(packages).Any(p => File.Exists(
                        Path.Combine(p, "LocalCache", "Roaming", "Welvavel", name)));
            }
            finally { try { File.Delete(real); } catch { } }
        }
        catch { return false; }
    }
}

using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace Welvavel;

// Git paneli: seçili deponun durumu, geçmişi ve dalları, kurulu git komutuyla okunur.
static class GitPanel
{
    static string? exe;
    static long exeAt = long.MinValue / 2;

    /// <summary>
    /// The git program: the first git.exe on PATH, else Git for Windows' own folders. Null when git
    /// isn't installed. Looked up again at most once a minute, so installing git shows up.
    /// </summary>
    public static string? Exe
    {
        get
        {
            if (Time.NowMs - exeAt < 60_000) return exe;
            exeAt = Time.NowMs;
            return exe = Find();
        }
    }

    static string? Find()
    {
        // PATHEXT'in uzantıları (Windows'ta .EXE); tanımlı değilse adın kendisi de denenir.
        var exts = (Environment.GetEnvironmentVariable("PATHEXT") ?? "").Split(';').Where(e => e.Length > 0).Prepend(".exe").Append("").Distinct(StringComparer.OrdinalIgnoreCase);
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Where(d => d.Length > 0).ToList();
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Programs" })
            if (root.Length > 0) dirs.Add(Path.Combine(root, "Git", "cmd"));
        foreach (var dir in dirs)
            foreach (var ext in exts)
            {
                try
                {
                    var path = Path.Combine(dir.Trim('"'), "git" + ext);
                    if (File.Exists(path)) return path;
                }
                catch { }   // PATH'te geçersiz bir girdi
            }
        return null;
    }

    /// <summary>
    /// Runs git in the repository and returns its output. A non-zero exit throws with git's own
    /// message (its first line), e.g. "fatal: not a git repository".
    /// </summary>
    static async Task<string> RunAsync(string repo, params string[] args)
    {
        var git = Exe ?? throw new Exception(L.T("Git kurulu değil.", "Git isn't installed."));
        var psi = new ProcessStartInfo(git)
        {
            WorkingDirectory = repo,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // İngilizce ve sayfalamasız çıktı; kimlik bilgisi sorulmaz (pencere açılmaz).
        psi.Environment["LC_ALL"] = "C";
        psi.Environment["GIT_PAGER"] = "cat";
        psi.Environment["GIT_TERMINAL_PROMPT"] = "0";
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        await Task.Run(() => p.WaitForExit());
        if (p.ExitCode != 0)
        {
            var msg = (await error).Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? ("git " + p.ExitCode);
            throw new Exception(msg);
        }
        return await output;
    }

    /// <summary>
    /// Branch, how far it is ahead of and behind its upstream, and the changed files with their
    /// staged (index) and working-tree letters as `git status --porcelain` gives them.
    /// </summary>
    public static async Task<object> StatusAsync(string repo)
    {
        var text = await RunAsync(repo, "status", "--porcelain=v1", "--branch", "-z", "--untracked-files=all");
        string? branch = null, upstream = null;
        int ahead = 0, behind = 0;
        var files = new List<object>();
        var parts = text.Split('\0');
        for (int i = 0; i < parts.Length; i++)
        {
            var e = parts[i];
            if (e.Length < 3) continue;
            if (e.StartsWith("## "))
            {
                // "## main...origin/main [ahead 1, behind 2]" ya da "## No commits yet on main"
                var head = e[3..];
                var m = Regex.Match(head, @"^(?:No commits yet on |Initial commit on )?(?<b>.+?)(?:\.\.\.(?<u>\S+))?(?: \[(?<t>[^\]]*)\])?$");
                branch = m.Groups["b"].Value;
                if (branch.StartsWith("HEAD (no branch)")) branch = null;
                upstream = m.Groups["u"].Success ? m.Groups["u"].Value : null;
                var t = m.Groups["t"].Value;
                if (Regex.Match(t, @"ahead (\d+)") is { Success: true } a) ahead = int.Parse(a.Groups[1].Value);
                if (Regex.Match(t, @"behind (\d+)") is { Success: true } b) behind = int.Parse(b.Groups[1].Value);
                continue;
            }
            char x = e[0], y = e[1];
            string path = e[3..];
            // A rename or copy is followed by its old path as the next entry.
            string? from = x is 'R' or 'C' && i + 1 < parts.Length ? parts[++i] : null;
            files.Add(new
            {
                path, from,
                index = x.ToString(), work = y.ToString(),
                staged = x != ' ' && x != '?',
                untracked = x == '?',
                conflict = x == 'U' || y == 'U' || (x, y) is ('A', 'A') or ('D', 'D'),
            });
        }
        return new { branch, upstream, ahead, behind, clean = files.Count == 0, files };
    }

    /// <summary>The last commits of the current branch, newest first (none in a new repo).</summary>
    public static async Task<object> LogAsync(string repo, int count = 50)
    {
        string text;
        try { text = await RunAsync(repo, "log", "-n", count.ToString(), "--date=unix", "--format=%H%x1f%h%x1f%an%x1f%ae%x1f%ad%x1f%D%x1f%s%x1e"); }
        catch (Exception e) when (e.Message.Contains("does not have any commits")) { return Array.Empty<object>(); }
        return text.Split('\x1e').Select(r => r.Trim('\n', '\r')).Where(r => r.Length > 0).Select(r =>
        {
            var f = r.Split('\x1f');
            return (object)new
            {
                hash = f[0], @short = f[1], author = f[2], email = f[3],
                time = long.TryParse(f[4], out var t) ? t * 1000 : 0,
                refs = f[5].Length > 0 ? f[5].Split([", "], StringSplitOptions.RemoveEmptyEntries) : [],
                subject = f.Length > 6 ? f[6] : "",
            };
        }).ToList();
    }

    /// <summary>Local and remote-tracking branches; current marks the checked-out one.</summary>
    public static async Task<object> BranchesAsync(string repo)
    {
        var text = await RunAsync(repo, "for-each-ref", "--format=%(HEAD)%1f%(refname)%1f%(refname:short)%1f%(upstream:short)%1f%(committerdate:unix)", "refs/heads", "refs/remotes");
        string? current = null;
        var local = new List<object>();
        var remote = new List<object>();
        foreach (var line in text.Split('\n').Where(l => l.Length > 0))
        {
            var f = line.Split('\x1f');
            if (f[1].EndsWith("/HEAD")) continue;            // origin/HEAD yalnızca bir gösterge
            bool head = f[0] == "*";
            long time = long.TryParse(f[4], out var t) ? t * 1000 : 0;
            if (f[1].StartsWith("refs/heads/"))
            {
                if (head) current = f[2];
                local.Add(new { name = f[2], current = head, upstream = f[3].Length > 0 ? f[3] : null, time });
            }
            else remote.Add(new { name = f[2], time });
        }
        // Yeni depoda henüz dal yok: HEAD'in göstereceği ad.
        if (current == null)
            try { current = (await RunAsync(repo, "symbolic-ref", "--short", "-q", "HEAD")).Trim(); }
            catch { }   // HEAD bir dala bağlı değil
        return new { current, local, remote };
    }

    /// <summary>
    /// The project's name: the repository name of its origin remote (…/name.git), else the folder
    /// name. Read from .git/config, so it costs no git process.
    /// </summary>
    public static string ProjectName(string repo)
    {
        var folder = Path.GetFileName(repo.TrimEnd('\\', '/'));
        try
        {
            var config = Path.Combine(repo, ".git", "config");
            if (!File.Exists(config)) return folder;
            bool origin = false;
            foreach (var raw in File.ReadLines(config))
            {
                var line = raw.Trim();
                if (line.StartsWith("[")) { origin = line == "[remote \"origin\"]"; continue; }
                if (!origin || !line.StartsWith("url")) continue;
                var url = line[(line.IndexOf('=') + 1)..].Trim().TrimEnd('/');
                var name = Regex.Replace(url[(url.LastIndexOfAny(['/', '\\', ':']) + 1)..], @"\.git$", "", RegexOptions.IgnoreCase);
                return name.Length > 0 ? name : folder;
            }
        }
        catch { }
        return folder;
    }
}

namespace Welvavel;

/// <summary>
/// Ajanın (Claude, Gemini, Codex) okuyabildiği dosyalar: veri klasöründeki agent/ altında durur
/// (AgentTools.Work). Oradan kaldırılan dosyaya ya da klasöre ajan artık erişemez.
/// </summary>
static class Access
{
    /// <summary>
    /// Removes the file or folder at a path relative to the data folder, only inside agent/; a path
    /// that leads elsewhere is left alone.
    /// </summary>
    public static void Remove(string rel)
    {
        var root = Path.GetFullPath(Paths.Of("agent")) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Paths.Of(rel.Replace('/', Path.DirectorySeparatorChar)));
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            if (File.Exists(path)) File.Delete(path);
            else if (Directory.Exists(path)) Directory.Delete(path, true);
            else return;
            Log.Write("erişim", "ajandan kaldırıldı: " + rel);
        }
        catch (Exception e) { Log.Write("erişim", rel + " kaldırılamadı: " + e.Message); }
    }
}

/*
 * Runs two background jobs for the context: converting a media file to mp4, wmv, avi or mp3 with
 * the Windows transcoding API, and reading text from a picked screen area to look for matching
 * fonts. Transcoding picks a preset profile and prepares with hardware acceleration, then without
 * it. For video it can retry with settings taken from the source. It deletes the output file
 * whenever it fails or is cancelled. Scanning grabs the screen under the cursor, takes the chosen
 * rectangle and runs OCR on it. It then runs FontFinder on a worker thread and tags each result
 * with an id from the shared fontSearch counter.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Windows.Globalization;

namespace Welvavel;

internal sealed partial class WelvavelContext : ApplicationContext
{
    /// <summary>
    /// Convert a video/audio file to another container in the background.
    /// Returns dest when converted; a cancelled run removes the partial file.
    /// </summary>
    private async Task<string> TranscodeFileAsync(string src, string dst, string to, Action<double> prog, CancellationToken ct)
    {
        var inFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(src);
        // The output is created at dst right away and replaces any existing file, so each failure
        // path below deletes it.
        var tmp = await (await Windows.Storage.StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(dst)!))
            .CreateFileAsync(Path.GetFileName(dst), Windows.Storage.CreationCollisionOption.ReplaceExisting);

        // The match is exact and case-sensitive, so "MP4" reaches the throwing default.
        Windows.Media.MediaProperties.MediaEncodingProfile profile = to switch
        {
            "mp4" => Windows.Media.MediaProperties.MediaEncodingProfile.CreateMp4(Windows.Media.MediaProperties.VideoEncodingQuality.Auto),
            "wmv" => Windows.Media.MediaProperties.MediaEncodingProfile.CreateWmv(Windows.Media.MediaProperties.VideoEncodingQuality.Auto),
            "avi" => Windows.Media.MediaProperties.MediaEncodingProfile.CreateAvi(Windows.Media.MediaProperties.VideoEncodingQuality.Auto),
            "mp3" => Windows.Media.MediaProperties.MediaEncodingProfile.CreateMp3(Windows.Media.MediaProperties.AudioEncodingQuality.High),
            _ => throw new InvalidOperationException(L.T("Bu dosya bu türe çevrilemiyor.", "This file can't be converted to that type.")),
        };

        Windows.Media.Transcoding.PrepareTranscodeResult? prep = null;
        // Hardware is tried first and software second; prep keeps the last attempt, so its
        // FailureReason comes from the software try.
        foreach (bool hw in new[] { true, false })
        {
            var t = new Windows.Media.Transcoding.MediaTranscoder { HardwareAccelerationEnabled = hw };
            prep = await t.PrepareFileTranscodeAsync(inFile, tmp, profile);
            if (prep.CanTranscode) break;
        }
        // If the preset profile is refused, retry with the source's own size, frame rate and bitrate.
        if (prep?.CanTranscode != true && profile.Video != null)
        {
            try
            {
                var vp = (await Windows.Media.MediaProperties.MediaEncodingProfile.CreateFromFileAsync(inFile)).Video;
                if (vp is not null && vp.Width > 0)
                {
                    // Clearing the low bit rounds odd sizes down, so 1921 becomes 1920.
                    profile.Video.Width = vp.Width & ~1u;     // even sizes only
                    profile.Video.Height = vp.Height & ~1u;
                    if (vp.FrameRate.Numerator > 0)
                    {
                        profile.Video.FrameRate.Numerator = vp.FrameRate.Numerator;
                        // Math.Max keeps the denominator from being zero.
                        profile.Video.FrameRate.Denominator = Math.Max(1u, vp.FrameRate.Denominator);
                    }
                    // With no source bitrate, 1280×720 gives 1280·720·4 = 3,686,400 bps, which is
                    // in range; 640×360 gives 921,600, which is raised to 1,000,000.
                    profile.Video.Bitrate = Math.Clamp(vp.Bitrate > 0 ? vp.Bitrate : vp.Width * vp.Height * 4, 1_000_000u, 25_000_000u);
                }
                foreach (bool hw in new[] { true, false })
                {
                    var t = new Windows.Media.Transcoding.MediaTranscoder { HardwareAccelerationEnabled = hw };
                    prep = await t.PrepareFileTranscodeAsync(inFile, tmp, profile);
                    if (prep.CanTranscode) break;
                }
            }
            catch (Exception ex) { Log.Write("dönüştür", "video profili: " + ex.Message); }
        }
        if (prep?.CanTranscode != true)
        {
            try { await tmp.DeleteAsync(); } catch { }
            // CodecNotFound gets its own message; other reasons append the enum name to a general
            // one.
            if (prep!.FailureReason == Windows.Media.Transcoding.TranscodeFailureReason.CodecNotFound)
                throw new InvalidOperationException(L.T(
                    "Windows bu videonun biçimini açamıyor (kodlayıcısı yok).",
                    "Windows can't open this video's format (no codec for it)."));
            throw new InvalidOperationException(L.T(
                "Bu video bu türe çevrilemedi.", "This video couldn't be converted to that type.") + $" ({prep.FailureReason})");
        }

        var op = prep.TranscodeAsync();
        // The transcoder reports 0–100, which is scaled to the 0–1 range prog expects.
        op.Progress = (_, p) => prog(p / 100.0);
        // AsTask(ct) links the token to the operation, so cancelling stops the transcode and lands
        // in the catch below.
        try { await op.AsTask(ct); }
        catch (OperationCanceledException)
        {
            try { await tmp.DeleteAsync(); } catch { }
            throw;
        }
        // Reports completion explicitly, whatever the last progress callback delivered.
        prog(1.0);
        return dst;
    }

    /// <summary>
    /// Let the user select an area of the screen under the cursor, read its text
    /// and look for fonts that match it.
    /// </summary>
    async Task<object?> ScanRegionAsync()
    {
        var cursor = System.Windows.Forms.Cursor.Position;
        // The screen holding the cursor is the one captured and shown to the picker.
        var scr = System.Windows.Forms.Screen.FromPoint(cursor);
        using var grab = await GrabScreenAsync(scr);
        var picked = await RegionPicker.PickAsync(scr.Bounds, grab, L.T("Yazının olduğu alanı seç · Esc: vazgeç", "Select the area with the text · Esc: cancel"));
        // A null pick, or one 3 px or less on either side, counts as cancelled and returns null.
        if (picked is not { Width: > 3, Height: > 3 } pic) return null;

        // The crop is disposed when the method returns, after Thumb has used it.
        using var crop = grab.Clone(pic, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var (ocr, pxH) = await RecognizeAsync(crop);

        // Word boxes are cut to whole pixels by the int casts.
        var words = ocr.Lines.SelectMany(l => l.Words)
            .Select(w => (w.Text, new System.Drawing.Rectangle((int)w.BoundingRect.X, (int)w.BoundingRect.Y, (int)w.BoundingRect.Width, (int)w.BoundingRect.Height)))
            .ToList();
        string line = ocr.Lines.Select(l => l.Text.Trim()).OrderByDescending(t => t.Length).FirstOrDefault() ?? "";

        var sw = Stopwatch.StartNew();
        // FontFinder runs on the thread pool only when OCR found words; otherwise res stays null
        // and "yazı yok" is logged.
        var res = words.Count > 0 ? await Task.Run(() => FontFinder.Find(crop, (float)pxH, words)) : null;
        Log.Write("yakala", $"yazı tipi: {pic.Width}×{pic.Height} alan, {words.Count} kelime → " +
            (res == null ? "yazı yok" : string.Join(", ", res.Matches.Select(m => $"{m.Name}{(m.Bold ? " kalın" : "")} %{m.Score}")))
            + $" ({sw.ElapsedMilliseconds} ms)");
        // Interlocked gives each scan a distinct id even when scans overlap.
        int ofId = Interlocked.Increment(ref fontSearch);
        // FontWebAsync is not awaited, so the result returns while that lookup carries on with the
        // same id.
        if (res != null) _ = FontWebAsync(ofId, res);
        // With no result, matches is an empty sequence and sample an empty string.
        return new { id = ofId, ok = res != null, sample = res?.Sample ?? "", thumb = Thumb(crop), matches = res?.Matches.Select(FontJson) ?? Enumerable.Empty<object>() };
    }
}

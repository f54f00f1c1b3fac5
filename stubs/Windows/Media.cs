// Stand-in for Windows.Media.MediaProperties and Windows.Media.Transcoding: Windows' media codecs are not on
// this machine; the work is handed on to Debian's ffprobe and ffmpeg (from PATH). A profile names ffmpeg's
// muxer and encoders for its container (MP4: H.264/AAC, WMV: WMV8/WMA2, AVI: MPEG-4/MP3, MP3) and keeps the
// video's size, frame rate and bit rate (0: the source's own, as the Auto quality asks). A source file ffprobe
// can't read can't be transcoded (CodecNotFound, as Windows says for a format it has no codec for);
// a video profile of odd size (the profile's, or the source's when it gives none) is refused (InvalidProfile), as
// 4:2:0 encoders refuse it; TranscodeAsync runs ffmpeg and reports its progress from 0 to 100, and a cancelled
// wait (AsTask with a token) stops ffmpeg.
using System.Globalization;
using System.Text.Json;
using Windows.Foundation;
using Windows.Storage;

namespace Windows.Media.MediaProperties
{
    public enum VideoEncodingQuality { Auto = 0 }
    public enum AudioEncodingQuality { High = 1 }

    public sealed class MediaRatio
    {
        public uint Numerator { get; set; }
        public uint Denominator { get; set; }
    }

    public sealed class VideoEncodingProperties
    {
        public uint Width { get; set; }
        public uint Height { get; set; }
        public uint Bitrate { get; set; }
        public MediaRatio FrameRate { get; } = new();
    }

    public sealed class MediaEncodingProfile
    {
        MediaEncodingProfile() { }

        // ffmpeg'in muxer'ı ve kodlayıcıları; ses bit hızı bit/s
        internal string Muxer = "", VideoCodec = "", AudioCodec = "";
        internal uint AudioBitrate;

        public VideoEncodingProperties? Video { get; set; }

        public static MediaEncodingProfile CreateMp4(VideoEncodingQuality quality) =>
            new() { Muxer = "mp4", VideoCodec = "libx264", AudioCodec = "aac", AudioBitrate = 192_000, Video = new() };
        public static MediaEncodingProfile CreateWmv(VideoEncodingQuality quality) =>
            new() { Muxer = "asf", VideoCodec = "wmv2", AudioCodec = "wmav2", AudioBitrate = 192_000, Video = new() };
        public static MediaEncodingProfile CreateAvi(VideoEncodingQuality quality) =>
            new() { Muxer = "avi", VideoCodec = "mpeg4", AudioCodec = "libmp3lame", AudioBitrate = 192_000, Video = new() };
        public static MediaEncodingProfile CreateMp3(AudioEncodingQuality quality) =>
            new() { Muxer = "mp3", AudioCodec = "libmp3lame", AudioBitrate = 192_000 };

        // Dosyanın görüntü akışı (boyut, kare hızı, bit hızı); görüntüsü yoksa Video null.
        public static IAsyncOperation<MediaEncodingProfile> CreateFromFileAsync(StorageFile file) => Async.Run(() =>
        {
            var video = Probe(file.Path).GetProperty("streams").EnumerateArray()
                .FirstOrDefault(s => s.GetProperty("codec_type").GetString() == "video");
            if (video.ValueKind != JsonValueKind.Object) return new MediaEncodingProfile();
            var rate = video.GetProperty("avg_frame_rate").GetString()!.Split('/');
            var v = new VideoEncodingProperties
            {
                Width = video.GetProperty("width").GetUInt32(), Height = video.GetProperty("height").GetUInt32(),
                Bitrate = video.TryGetProperty("bit_rate", out var b) ? uint.Parse(b.GetString()!, CultureInfo.InvariantCulture) : 0,
            };
            v.FrameRate.Numerator = uint.Parse(rate[0], CultureInfo.InvariantCulture);
            v.FrameRate.Denominator = uint.Parse(rate[1], CultureInfo.InvariantCulture);
            return new MediaEncodingProfile { Video = v };
        });

        /// <summary>ffprobe'un okuduğu akışlar ve süre; okuyamadığı dosyada hata.</summary>
        internal static JsonElement Probe(string path) => JsonDocument.Parse(Tools.Run("ffprobe",
            ["-v", "error", "-show_entries", "stream=codec_type,width,height,avg_frame_rate,bit_rate:format=duration", "-of", "json", path])).RootElement;
    }
}

namespace Windows.Media.Transcoding
{
    using Windows.Media.MediaProperties;

    public enum TranscodeFailureReason { None = 0, Unknown = 1, InvalidProfile = 2, CodecNotFound = 3 }

    public sealed class PrepareTranscodeResult
    {
        readonly string source = "", destination = "";
        readonly MediaEncodingProfile? profile;
        readonly double seconds;

        internal PrepareTranscodeResult(TranscodeFailureReason reason) => FailureReason = reason;
        internal PrepareTranscodeResult(string source, string destination, MediaEncodingProfile profile, double seconds)
        {
            this.source = source; this.destination = destination; this.profile = profile; this.seconds = seconds;
        }

        public bool CanTranscode => FailureReason == TranscodeFailureReason.None;
        public TranscodeFailureReason FailureReason { get; }

        // ffmpeg'in -progress çıktısındaki out_time_us, kaynağın süresine oranla yüzde olarak bildirilir.
        public IAsyncActionWithProgress<double> TranscodeAsync()
        {
            var p = profile ?? throw new InvalidOperationException(FailureReason.ToString());
            var done = new TaskCompletionSource<bool>();
            var op = new ProgressOp<bool, double>(done.Task);
            var args = new List<string> { "-nostdin", "-v", "error", "-y", "-i", source };
            if (p.Video is { } v)
            {
                args.AddRange(["-c:v", p.VideoCodec, "-pix_fmt", "yuv420p"]);
                if (v.Width > 0) args.AddRange(["-s", $"{v.Width}x{v.Height}"]);
                if (v.FrameRate.Numerator > 0) args.AddRange(["-r", $"{v.FrameRate.Numerator}/{v.FrameRate.Denominator}"]);
                if (v.Bitrate > 0) args.AddRange(["-b:v", v.Bitrate.ToString(CultureInfo.InvariantCulture)]);
            }
            else args.Add("-vn");
            args.AddRange(["-c:a", p.AudioCodec, "-b:a", p.AudioBitrate.ToString(CultureInfo.InvariantCulture), "-f", p.Muxer, "-progress", "pipe:1", "-nostats", destination]);
            Task.Run(() =>
            {
                try
                {
                    Tools.Run("ffmpeg", args, l =>
                    {
                        if (seconds > 0 && l.StartsWith("out_time_us=") && long.TryParse(l.Substring(12), out var us))
                            op.Report(Math.Min(100, us / 1e4 / seconds));
                    }, ffmpeg => op.OnCancel = () => { try { ffmpeg.Kill(); } catch (InvalidOperationException) { } });
                    done.SetResult(true);
                }
                catch (Exception e) { done.SetException(e); }
            });
            return op;
        }
    }

    public sealed class MediaTranscoder
    {
        // Debian'ın ffmpeg'i burada donanım kodlayıcısı kullanmaz; iki deneme de yazılımla kodlar.
        public bool HardwareAccelerationEnabled { get; set; }

        public IAsyncOperation<PrepareTranscodeResult> PrepareFileTranscodeAsync(StorageFile source, StorageFile destination, MediaEncodingProfile profile) => Async.Run(() =>
        {
            JsonElement info;
            try { info = MediaEncodingProfile.Probe(source.Path); }
            catch (Exception) { return new PrepareTranscodeResult(TranscodeFailureReason.CodecNotFound); }
            var seconds = info.TryGetProperty("format", out var f) && f.TryGetProperty("duration", out var d)
                ? double.Parse(d.GetString()!, CultureInfo.InvariantCulture) : 0;
            // 4:2:0 kodlayıcılar tek sayılı boyut almaz: profil (boyutu yoksa kaynağın boyutu) tekse profil geçersiz
            var video = info.GetProperty("streams").EnumerateArray().FirstOrDefault(s => s.GetProperty("codec_type").GetString() == "video");
            if (profile.Video is { } v && video.ValueKind == JsonValueKind.Object
                && ((v.Width > 0 ? v.Width : video.GetProperty("width").GetUInt32()) % 2 == 1 || (v.Height > 0 ? v.Height : video.GetProperty("height").GetUInt32()) % 2 == 1))
                return new PrepareTranscodeResult(TranscodeFailureReason.InvalidProfile);
            return new PrepareTranscodeResult(source.Path, destination.Path, profile, seconds);
        });
    }
}

// Stand-in for Windows.Media.MediaProperties and Windows.Media.Transcoding: Windows' media codecs are not on
// this machine and are not rebuilt. Encoding profiles are plain values; as Windows does for a format it has
// no codec for, the transcoder cannot prepare a transcode (CanTranscode false, CodecNotFound) and a source
// file's profile cannot be read.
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
        MediaEncodingProfile(bool video) => Video = video ? new VideoEncodingProperties() : null;

        public VideoEncodingProperties? Video { get; set; }

        public static MediaEncodingProfile CreateMp4(VideoEncodingQuality quality) => new(true);
        public static MediaEncodingProfile CreateWmv(VideoEncodingQuality quality) => new(true);
        public static MediaEncodingProfile CreateAvi(VideoEncodingQuality quality) => new(true);
        public static MediaEncodingProfile CreateMp3(AudioEncodingQuality quality) => new(false);

        public static IAsyncOperation<MediaEncodingProfile> CreateFromFileAsync(StorageFile file) =>
            Async.Fail<MediaEncodingProfile>(new NotSupportedException("Bu makinede medya kodlayıcısı yok; " + file.Name + " okunamadı."));
    }
}

namespace Windows.Media.Transcoding
{
    using Windows.Media.MediaProperties;

    public enum TranscodeFailureReason { None = 0, Unknown = 1, InvalidProfile = 2, CodecNotFound = 3 }

    public sealed class PrepareTranscodeResult
    {
        internal PrepareTranscodeResult(TranscodeFailureReason reason) => FailureReason = reason;
        public bool CanTranscode => FailureReason == TranscodeFailureReason.None;
        public TranscodeFailureReason FailureReason { get; }

        // CanTranscode hep false olduğundan buraya çağrı ulaşmaz.
        public IAsyncActionWithProgress<double> TranscodeAsync() => throw new InvalidOperationException(FailureReason.ToString());
    }

    public sealed class MediaTranscoder
    {
        public bool HardwareAccelerationEnabled { get; set; }

        public IAsyncOperation<PrepareTranscodeResult> PrepareFileTranscodeAsync(StorageFile source, StorageFile destination, MediaEncodingProfile profile) =>
            Async.Done(new PrepareTranscodeResult(TranscodeFailureReason.CodecNotFound));
    }
}

// Stand-in for the FlyleafLib package (media streams): the shapes of the tracks a decoder would report.
namespace FlyleafLib.MediaFramework.MediaStream
{
    public sealed class AudioStream
    {
        public Dictionary<string, string>? Metadata { get; init; }
        public int Channels { get; init; }
        public int SampleRate { get; init; }
        public string? ChannelLayoutStr { get; init; }
        public string? Codec { get; init; }
        public Language Language { get; init; } = new();
        public long BitRate { get; init; }
        public int StreamIndex { get; init; }
    }
}

namespace FlyleafLib.MediaFramework.MediaDemuxer
{
    public sealed class DemuxerConfig
    {
        public Dictionary<string, string> FormatOpt { get; } = new();
        public bool FormatOptToUnderlying { get; set; }
        public bool DefaultHTTPQueryToUnderlying { get; set; } = true;
        public long BufferDuration { get; set; }
        public long ReadTimeout { get; set; }
        public long OpenTimeout { get; set; }
    }

    // An audio track read from its own URL by a separate demuxer.
    public sealed class ExternalAudioStream
    {
        public string? Url { get; set; }
        public bool Enabled { get; set; }
    }
}

// Stand-in for the FlyleafLib package (FFmpeg engine): configuration only, no FFmpeg is loaded.
using FlyleafLib.MediaFramework.MediaDemuxer;
using FlyleafLib.MediaPlayer;

namespace FlyleafLib;

public enum LogLevel { Quiet }

public sealed class EngineConfig
{
    public string? FFmpegPath { get; set; }
    public LogLevel LogLevel { get; set; }
    public bool UIRefresh { get; set; }
    public int UIRefreshInterval { get; set; }
}

public static class Engine
{
    public static bool IsLoaded { get; private set; }

    // Nothing to load: the players then report that no decoder is present.
    public static void Start(EngineConfig config) => IsLoaded = true;
}

public sealed class Config
{
    public DemuxerConfig Demuxer { get; } = new();
    public DecoderConfig Decoder { get; } = new();
    public VideoConfig Video { get; } = new();
    public AudioConfig Audio { get; } = new();
    public PlayerConfig Player { get; } = new();

    public sealed class DecoderConfig { public bool AllowProfileMismatch { get; set; } }

    public sealed class VideoConfig
    {
        public AspectRatio AspectRatio { get; set; }
        public bool VideoAcceleration { get; set; } = true;
    }

    public sealed class AudioConfig
    {
        public bool Enabled { get; set; } = true;
        public long Delay { get; set; }
    }

    public sealed class PlayerConfig
    {
        public long SeekOffset { get; set; }
        public KeysConfig KeyBindings { get; set; } = new();
    }
}

// An aspect ratio as text ("16:9", "Custom", ...), converted from the string the code casts.
public readonly record struct AspectRatio(string? Value)
{
    public static AspectRatio Custom { get; } = new("Custom");
    public static explicit operator AspectRatio(string value) => new(value);
    public override string ToString() => Value ?? "";
}

public sealed class Language
{
    public string IdSubLanguage { get; init; } = "und";
}

/*
 * Immutable description of one media track, filled in once through an object initializer because
 * every property is init-only.
 */
using FlyleafLib;

namespace ObroLio.Resources.Models
{
    public sealed class PlayerTrackInfo
    {
        public int Id { get; init; }
        /// <summary>
        /// Defaults to an empty string rather than null, unlike the other string properties.
        /// </summary>
        public string Kind { get; init; } = "";
        public string Codec { get; init; }
        public string Language { get; init; }
        public string Title { get; init; }
        public int Channels { get; init; }
        public string ChannelLayout { get; init; }
        public int SampleRate { get; init; }
        public long Bitrate { get; init; }
        public int Width { get; init; }
        public int Height { get; init; }
        public bool IsDefault { get; init; }
        public bool IsSelected { get; init; }
        public bool IsExternal { get; init; }
        public string ExternalUrl { get; init; }
    }
}

using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;

namespace ObroLio.Tests;

/// <summary>
/// The activity, channel, comment and audio view models all go through App, FbInterface or WPF
/// controls (the comment mention encoding reads a RichTextBox), so they are followed by reading.
/// What runs here: the lyric parser the audio player uses and the count rules its converters use.
/// </summary>
public class SocialAudioTests
{
    [Fact]
    public void Lyrics_EachTimedLineBecomesAnEntry()
    {
        var lrcs = LyricOperation.ParseLrcLine("[00:01.50]Hello\n[01:02.03]World");

        Assert.NotNull(lrcs);
        Assert.Equal(2, lrcs!.Count);
        Assert.Equal(TimeSpan.FromMilliseconds(1500), lrcs[0].BeginTime);
        Assert.Equal("Hello", lrcs[0].Sub);
        Assert.Equal(new TimeSpan(0, 0, 1, 2, 30), lrcs[1].BeginTime);
        Assert.Equal("World", lrcs[1].Sub);
    }

    [Fact]
    public void Lyrics_UntimedLinesAreSkippedAndNothingParsedGivesNull()
    {
        var lrcs = LyricOperation.ParseLrcLine("[ar:Someone]\nno time\n[00:05.00]\n[00:06.000]three digits\n[00:07.00][00:08.00]two tags\n[00:09.00]a]b");

        // A time tag with no text stays, with an empty line. The tag must be mm:ss.ff exactly,
        // alone, and the text may hold no "]".
        var only = Assert.Single(lrcs!);
        Assert.Equal(TimeSpan.FromSeconds(5), only.BeginTime);
        Assert.Equal(string.Empty, only.Sub);
        Assert.Null(LyricOperation.ParseLrcLine("[ti:Title]\nplain text"));
        Assert.Null(LyricOperation.ParseLrcLine(string.Empty));
    }

    [Fact]
    public void CountRules_CompareNumbersEnumsAndText()
    {
        Assert.True(CountConverterHelper.EqualConvert(3, 3));
        Assert.True(CountConverterHelper.EqualConvert(3L, 3));
        Assert.True(CountConverterHelper.EqualConvert(3.0, 3));
        Assert.True(CountConverterHelper.EqualConvert(AudioDisplayEnum.FullPage, 2));
        // Anything else is compared as text.
        Assert.True(CountConverterHelper.EqualConvert("1", 1));
        Assert.False(CountConverterHelper.EqualConvert(null!, 0));

        Assert.True(CountConverterHelper.GreaterConvert(4L, 3));
        Assert.True(CountConverterHelper.GreaterConvert(AudioDisplayEnum.MiniWindow, 3));
        Assert.False(CountConverterHelper.GreaterConvert(3.0, 3));
        Assert.False(CountConverterHelper.GreaterConvert("9", 3));
    }
}

/*
 * Runs each audio and video action through the dispatcher on a one-second clip that ffmpeg
 * generates. It then asks ffprobe for the codec names of the output streams, one per line in
 * stream order.
 */
namespace Donustur.Tests;

public class MediaTests
{
    [Theory]
    [InlineData("mp4", true, ".mp4", "h264\naac")]
    [InlineData("mkv", true, ".mkv", "h264\naac")]
    [InlineData("webm", true, ".webm", "vp9\nopus")]
    [InlineData("gif", true, ".gif", "gif")]
    [InlineData("compress_video", true, ".mp4", "h264\naac")]
    [InlineData("mp3", true, ".mp3", "mp3")]
    [InlineData("wav", false, ".wav", "pcm_s16le")]
    [InlineData("aac", false, ".m4a", "aac")]
    [InlineData("flac", false, ".flac", "flac")]
    [InlineData("ogg", false, ".ogg", "vorbis")]
    [InlineData("compress_audio", false, ".mp3", "mp3")]
    public async Task Media_converts_through_ffmpeg(string action, bool video, string ext, string streams)
    {
        var input = TestFiles.Media(TestFiles.NewDir(), video ? "klip.avi" : "ses.opus", video);

        var output = await TestFiles.RunSingle(action, input);

        // The output sits beside the input with only the extension changed, and aac produces an
        // .m4a file.
        Assert.Equal(Path.ChangeExtension(input, ext), output);
        Assert.Equal(streams, TestFiles.Streams(output));
    }
}

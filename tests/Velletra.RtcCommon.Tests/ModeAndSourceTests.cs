/*
 * Checks the small value helpers: audio and video mode flags, blank-source detection, and
 * equality, hashing and cloning of input sources and output sinks.
 */
using Xunit;

namespace Velletra.RtcCommon.Tests
{
    public class ModeAndSourceTests
    {
        [Fact]
        public void ModeExtensionsReadAndCombineFlags()
        {
            // From sets one flag per true argument. Intersect keeps only the flags present in both
            // arguments, so (Audio | Video) with Audio gives Audio.
            var both = ModeEnumExtensions.From(true, true);

            Assert.Equal(RtcModeEnum.Audio | RtcModeEnum.Video, both);
            Assert.Equal(RtcModeEnum.None, ModeEnumExtensions.From(false, false));
            Assert.Equal(RtcModeEnum.Audio, ModeEnumExtensions.Intersect(both, RtcModeEnum.Audio));
            Assert.True(RtcModeEnum.Audio.IsAudioEnabled());
            Assert.False(RtcModeEnum.Audio.IsVideoEnabled());
            Assert.True(both.IsVideoEnabled());
            Assert.False(RtcModeEnum.None.IsAudioEnabled());
        }

        [Fact]
        public void BlankSourceIsNullOrTheBlankId()
        {
            // The call on a null reference does not throw and reports blank. A null source
            // therefore counts the same as one carrying BlankVideoSourceId.
            Assert.True(((RtcInputSource)null).IsBlankSource());
            Assert.True(new RtcInputSource { Id = RtcInputSource.BlankVideoSourceId }.IsBlankSource());
            Assert.False(new RtcInputSource { Id = "cam-1" }.IsBlankSource());
        }

        [Fact]
        public void SourcesAndSinksCompareByIdAndNameAndCloneEqual()
        {
            var input = new RtcInputSource { Id = "mic-1", Name = "Headset" };
            var sink = new RtcOutputSink { Id = "spk-1", Name = "Speakers" };

            // CloneMe returns a separate object that is equal to the original and has the same
            // hash. Equality also compares Name, so the same Id with a different Name is unequal.
            Assert.Equal(input, input.CloneMe());
            Assert.NotSame(input, input.CloneMe());
            Assert.Equal(input.GetHashCode(), input.CloneMe().GetHashCode());
            Assert.NotEqual(input, new RtcInputSource { Id = "mic-1", Name = "Other" });
            // Sources and sinks with nothing set hash to 0.
            Assert.Equal(0, new RtcInputSource().GetHashCode());
            Assert.Equal(sink, sink.CloneMe());
            Assert.Equal(sink.GetHashCode(), sink.CloneMe().GetHashCode());
            Assert.NotEqual(sink, new RtcOutputSink { Id = "spk-2", Name = "Speakers" });
            // A sink and an input source are never equal here, even though both carry an Id and a
            // Name.
            Assert.False(sink.Equals(input));
            Assert.Equal(0, new RtcOutputSink().GetHashCode());
        }
    }
}

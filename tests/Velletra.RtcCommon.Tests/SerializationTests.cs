/*
 * Checks that the device and access types survive a JSON round trip and a binary round trip, and
 * that RtcAccessInfoComm maps onto RtcAccessInfo. Bad JSON input must give null instead of an
 * exception. The binary test writes all three objects to one stream and reads them back in the
 * same order.
 */
using System.IO;
using Velletra.Base.Net;
using Xunit;

namespace Velletra.RtcCommon.Tests
{
    public class SerializationTests
    {
        [Fact]
        public void JsonRoundTripsEachTypeAndMalformedJsonGivesNull()
        {
            var input = new RtcInputSource { Id = "mic-1", Name = "Headset" };
            var output = new RtcOutputSink { Id = "spk-1", Name = "Speakers" };
            var access = new RtcAccessInfo { liveSwitchEndpoint = "https://localhost/rtc", liveSwitchApplicationName = "app", channelAuthToken = "token" };

            // Fresh instances are compared, so equality here rests on content; the access info is
            // checked field by field instead.
            Assert.Equal(input, RtcInputSource.FromJson(input.ToJson()));
            Assert.Equal(output, RtcOutputSink.FromJson(output.ToJson()));
            var accessBack = JsonSerializerHelperRtcAccessInfo.Deserialize(JsonSerializerHelperRtcAccessInfo.Serialize(access));
            Assert.Equal("https://localhost/rtc", accessBack.liveSwitchEndpoint);
            Assert.Equal("app", accessBack.liveSwitchApplicationName);
            Assert.Equal("token", accessBack.channelAuthToken);

            // Truncated, non-JSON, empty and null input all give null, so the result of these
            // helpers must be checked for null.
            Assert.Null(RtcInputSource.FromJson("{\"Id\": "));
            Assert.Null(RtcOutputSink.FromJson("not json"));
            Assert.Null(JsonSerializerHelperRtcAccessInfo.Deserialize("[1, 2"));
            Assert.Null(RtcInputSource.FromJson(""));
            Assert.Null(RtcOutputSink.FromJson(null));
        }

        [Fact]
        public void BinaryRoundTripKeepsFieldOrderAndWritesNullAccessFieldsAsEmpty()
        {
            var stream = new MemoryStream();
            var writer = new StreamBinaryWriter(stream);
            // Each Read must consume exactly what the matching Write produced, since the three
            // objects share one stream and are read back in order.
            new RtcInputSource { Id = "cam-1", Name = "Webcam" }.Write(writer);
            new RtcOutputSink { Id = "spk-1", Name = "Speakers" }.Write(writer);
            // The application name is left null here; after the round trip it comes back as an
            // empty string, not null.
            new RtcAccessInfo { liveSwitchEndpoint = "https://localhost/rtc", channelAuthToken = "token" }.Write(writer);

            // The stream is rewound because writing left its position at the end.
            stream.Position = 0;
            var reader = new StreamBinaryReader(stream);
            var input = new RtcInputSource();
            input.Read(reader);
            var output = new RtcOutputSink();
            output.Read(reader);
            var access = new RtcAccessInfo();
            access.Read(reader);

            Assert.Equal(new RtcInputSource { Id = "cam-1", Name = "Webcam" }, input);
            Assert.Equal(new RtcOutputSink { Id = "spk-1", Name = "Speakers" }, output);
            Assert.Equal("https://localhost/rtc", access.liveSwitchEndpoint);
            Assert.Equal("", access.liveSwitchApplicationName);
            Assert.Equal("token", access.channelAuthToken);
        }

        [Fact]
        public void AccessInfoCommMapsEachField()
        {
            // Each rtc-prefixed field carries over to the matching access-info field: endpoint,
            // application name and auth token.
            var info = new RtcAccessInfoComm { rtcEndpoint = "https://localhost/rtc", rtcApplicationName = "app", rtcAuthToken = "token" }.ToAccessInfo();

            Assert.Equal("https://localhost/rtc", info.liveSwitchEndpoint);
            Assert.Equal("app", info.liveSwitchApplicationName);
            Assert.Equal("token", info.channelAuthToken);
        }
    }
}

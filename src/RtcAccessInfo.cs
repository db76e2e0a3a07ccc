/*
 * RtcAccessInfoComm copies its rtc-named fields onto RtcAccessInfo. RtcAccessInfo writes its three
 * access strings to a binary stream in a fixed order.
 */
using Velletra.Base.Net;

namespace Velletra.RtcCommon
{
    public class RtcAccessInfoComm
    {
        public string rtcEndpoint;
        public string rtcApplicationName;
        public string rtcAuthToken;


        public RtcAccessInfo ToAccessInfo()
        {
            return new RtcAccessInfo()
            {
                liveSwitchEndpoint = rtcEndpoint,
                liveSwitchApplicationName = rtcApplicationName,
                channelAuthToken = rtcAuthToken
            };
        }
    }


    public class RtcAccessInfo : IBinaryStreamSerializable
    {
        public string liveSwitchEndpoint;
        public string liveSwitchApplicationName;
        public string channelAuthToken;


        #region Serialization
        /// <summary>
        /// Null fields are written as empty strings, so after Read they come back as empty rather
        /// than null.
        /// </summary>
        public void Write(IBinaryWriter writer)
        {
            writer.Write(liveSwitchEndpoint ?? "");
            writer.Write(liveSwitchApplicationName ?? "");
            writer.Write(channelAuthToken ?? "");
        }

        /// <summary>
        /// Reads in the same order Write writes, and changing either order alone breaks the round
        /// trip.
        /// </summary>
        public void Read(IBinaryReader reader)
        {
            liveSwitchEndpoint = reader.ReadString();
            liveSwitchApplicationName = reader.ReadString();
            channelAuthToken = reader.ReadString();
        }
        #endregion
    }
}

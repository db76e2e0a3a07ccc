/*
 * How a remote connection is carried; Unknown is the default.
 */
namespace Velletra.RtcCommon
{
    public enum RtcConnectionMethod
    {
        Unknown,
        Direct,
    }
}

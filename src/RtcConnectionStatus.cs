/*
 * Lifecycle states of a remote connection; New is the default.
 */
namespace Velletra.RtcCommon
{
    public enum RtcConnectionStatus
    {
        New,
        Connected,
        Failed,
        Closed,
    }
}

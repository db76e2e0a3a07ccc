using System;

namespace Velletra.RtcCommon
{
    /// <summary>
    /// The caller's way to fetch access info; it hands the result to onAccessInfo.
    /// </summary>
    public delegate void RequestRtcAccessInfoDelegate(string deviceId, string userId, Action<string, string, RtcAccessInfo> onAccessInfo);
}

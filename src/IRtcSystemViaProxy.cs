using System;

namespace Velletra.RtcCommon
{
    /// <summary>
    /// An IRtcSystem reached through a proxy, which can be reinitialized on its own.
    /// </summary>
    public interface IRtcSystemViaProxy : IRtcSystem
    {
        event EventHandler ReinitializedEvent;
    }
}

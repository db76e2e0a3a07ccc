/*
 * Bit flags for media kinds; Audio | Video equals 3.
 */
using System;

namespace Velletra.RtcCommon
{
    [Flags]
    public enum RtcModeEnum
    {
        None = 0,
        Audio = 1,
        Video = 2,
    }
}

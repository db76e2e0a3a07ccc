/*
 * Exposes a single object-valued setting as the video object, through a read-only setting
 * interface.
 */
using Velletra.Base.Settings;

namespace Velletra.RtcCommon
{
    public class DirectObjectVideoProvider : IDirectObjectVideoProvider
    {
        public IReadonlySetting<object> VideoObject { get; } = new Setting<object>();
    }
}

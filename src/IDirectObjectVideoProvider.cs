using Velletra.Base.Graphics;
using Velletra.Base.Settings;

namespace Velletra.RtcCommon
{
    /// <summary>
    /// Video provider for platforms that expose a C object that should be used as a Texture
    /// </summary>
    public interface IDirectObjectVideoProvider : IVideoProvider
    {
        /// <summary>
        /// This is a pointer to a platform specific video texture
        /// </summary>
        IReadonlySetting<object> VideoObject { get; }
    }
}

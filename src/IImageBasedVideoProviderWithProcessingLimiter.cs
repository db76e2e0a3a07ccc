/*
 * Adds frame-processed acknowledgement and tracking reset to image-based video providers.
 */
namespace Velletra.RtcCommon
{
    public interface IImageBasedVideoProviderWithProcessingLimiter : IImageBasedVideoProvider
    {
        void NotifyCurrentProcessed(int frameIndex);

        void ResetFrameTracking();
    }
}

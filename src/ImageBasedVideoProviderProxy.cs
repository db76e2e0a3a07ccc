/*
 * Forwards an image-based video source through a swappable inner provider, so subscribers keep one
 * event subscription while the inner source changes. SetInternal moves the event handler from the
 * old provider to the new one. It then raises the event once with the new provider's state.
 * Processing notifications reach the inner provider only when it implements the limiter interface.
 */
using System;
using Velletra.Base.Graphics;

namespace Velletra.RtcCommon
{
    /// <summary>
    /// Allows swapping underlying implementations of the internal image based rendering source
    /// </summary>
    public class ImageBasedVideoProviderProxy : IImageBasedVideoProviderWithProcessingLimiter
    {
        private IImageBasedVideoProvider internalProvider;

        public IImage2D Current => internalProvider?.Current;
        public int FrameIndex => internalProvider?.FrameIndex ?? 0;

        public event Action<IImage2D, int> CurrentImageChangedEvent;

        public void SetInternal(IImageBasedVideoProvider newInternalProvider)
        {
            // Setting the same provider again returns early, so the handler is not attached twice
            // and no extra event is raised.
            if (internalProvider == newInternalProvider)
                return;

            if (internalProvider != null)
                internalProvider.CurrentImageChangedEvent -= InternalProviderOnCurrentImageChangedEvent;

            internalProvider = newInternalProvider;

            if (internalProvider != null)
                internalProvider.CurrentImageChangedEvent += InternalProviderOnCurrentImageChangedEvent;

            // With no inner provider this raises (null, -1), while FrameIndex reads 0 in that
            // case.
            CurrentImageChangedEvent?.Invoke(internalProvider?.Current, internalProvider?.FrameIndex ?? -1);
        }

        private void InternalProviderOnCurrentImageChangedEvent(IImage2D im, int frameIndex)
        {
            CurrentImageChangedEvent?.Invoke(im, frameIndex);
        }

        public void NotifyCurrentProcessed(int frame)
        {
            (internalProvider as IImageBasedVideoProviderWithProcessingLimiter)?.NotifyCurrentProcessed(frame);
        }

        public void ResetFrameTracking()
        {
            (internalProvider as IImageBasedVideoProviderWithProcessingLimiter)?.ResetFrameTracking();
        }
    }
}

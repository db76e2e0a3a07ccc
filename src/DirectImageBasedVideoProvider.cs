/*
 * Holds the latest pushed image and frame index, and passes each push on to subscribers of
 * CurrentImageChangedEvent.
 */
using System;
using Velletra.Base.Graphics;

namespace Velletra.RtcCommon
{
    public class DirectImageBasedVideoProvider : IImageBasedVideoProvider
    {
        private IImage2D current;
        private int frameIndex;
        public IImage2D Current => current;
        public int FrameIndex => frameIndex;

        public enum FrameHandledState
        {
            Handled,
            NotHandled
        }

        public FrameHandledState SetCurrentImage(IImage2D im, int frameIndex)
        {
            current = im;
            this.frameIndex = frameIndex;

            // The image is stored even with no subscriber. Handled only means a handler was
            // invoked, and handlers read the new Current.
            if (CurrentImageChangedEvent != null)
            {
                CurrentImageChangedEvent(current, frameIndex);
                return FrameHandledState.Handled;
            }

            return FrameHandledState.NotHandled;
        }

        public event Action<IImage2D, int> CurrentImageChangedEvent;
    }
}

/*
 * Video source contract exposing the current frame image, its index, and a change event.
 */
using System;
using Velletra.Base.Graphics;

namespace Velletra.RtcCommon
{
    public interface IImageBasedVideoProvider : IVideoProvider
    {
        IImage2D Current { get; }

        int FrameIndex { get; }

        event Action<IImage2D, int> CurrentImageChangedEvent;
    }
}

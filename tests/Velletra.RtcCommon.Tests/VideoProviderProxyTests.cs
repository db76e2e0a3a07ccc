/*
 * Checks ImageBasedVideoProviderProxy, which forwards one inner provider at a time. Swapping the
 * inner provider raises the changed event at once with the new provider's frame. From then on only
 * the current provider's frames reach listeners. Processing calls are passed on only to an inner
 * provider that implements the limiter interface.
 */
using System;
using System.Collections.Generic;
using Velletra.Base.Graphics;
using Velletra.Base.Math;
using Xunit;

namespace Velletra.RtcCommon.Tests
{
    public class VideoProviderProxyTests
    {
        /// <summary>
        /// Records each limiter call it gets, so the test can see exactly which calls the proxy
        /// passed on.
        /// </summary>
        private class LimitedProvider : DirectImageBasedVideoProvider, IImageBasedVideoProviderWithProcessingLimiter
        {
            public readonly List<string> Calls = new List<string>();

            public void NotifyCurrentProcessed(int frameIndex) => Calls.Add("processed " + frameIndex);

            public void ResetFrameTracking() => Calls.Add("reset");
        }

        [Fact]
        public void SwapForwardsOnlyTheCurrentProvidersFrames()
        {
            var first = new DirectImageBasedVideoProvider();
            var second = new DirectImageBasedVideoProvider();
            var proxy = new ImageBasedVideoProviderProxy();
            var seen = new List<int>();
            proxy.CurrentImageChangedEvent += (im, frame) => seen.Add(frame);

            proxy.SetInternal(first);
            first.SetCurrentImage(new Image2D(new Int2(4, 3)), 1);
            proxy.SetInternal(second);
            // first is no longer the inner provider, so its frame 2 is not forwarded.
            first.SetCurrentImage(new Image2D(new Int2(4, 3)), 2);
            var image = new Image2D(new Int2(8, 6));
            second.SetCurrentImage(image, 3);
            // Setting the provider already in place raises no event, which is why 3 appears only
            // once.
            proxy.SetInternal(second);
            proxy.SetInternal(null);

            // Each swap reports the new provider's frame at once; -1 when there is none.
            Assert.Equal(new[] { 0, 1, 0, 3, -1 }, seen);
            // With no inner provider the event reported -1, while Current reads null and
            // FrameIndex 0.
            Assert.Null(proxy.Current);
            Assert.Equal(0, proxy.FrameIndex);
        }

        [Fact]
        public void ProcessingCallsReachOnlyALimitingProvider()
        {
            var limited = new LimitedProvider();
            var proxy = new ImageBasedVideoProviderProxy();

            proxy.SetInternal(new DirectImageBasedVideoProvider());
            // This inner provider lacks the limiter interface, so the call is dropped without
            // error; only the later 5 and the reset reach limited.
            proxy.NotifyCurrentProcessed(1);
            proxy.SetInternal(limited);
            proxy.NotifyCurrentProcessed(5);
            proxy.ResetFrameTracking();

            Assert.Equal(new[] { "processed 5", "reset" }, limited.Calls);
        }
    }
}

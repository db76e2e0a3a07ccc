namespace Velletra.RtcCommon
{
    /// <summary>
    /// Marker for the sources of a participant's video; see the image-based and direct-object kinds.
    /// </summary>
    public interface IVideoProvider
    {
    }
}

/*
 * Lists capture availability states; Available is zero and the rest count upward.
 */
namespace Velletra.RtcCommon
{
    public enum ECaptureAvailability
    {
        Available = 0,
        AvailableOverlapped,
        AvailableMinimized,
        NotAvailable,
    }
}

/*
 * Counts a null source or the blank video source id as no source.
 */
namespace Velletra.RtcCommon
{
	public static class RtcExtensions
	{
		public static bool IsBlankSource(this RtcInputSource source)
		{
			if (source == null)
				return true;
			return source.Id == RtcInputSource.BlankVideoSourceId;
		}
	}
}

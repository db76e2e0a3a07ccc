// Stand-in for the Velletra.Base library (Velletra.Base.Math): only the members Velletra.RtcCommon calls.
namespace Velletra.Base.Math
{
    public struct Int2
    {
        public int X;
        public int Y;

        public Int2(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    public static class Helpers
    {
        public static float Clamp(float value, float min, float max)
        {
            return System.Math.Clamp(value, min, max);
        }

        public static int Clamp(int value, int min, int max)
        {
            return System.Math.Clamp(value, min, max);
        }

        /// <summary>
        /// True when a and b differ by at most the tolerance.
        /// </summary>
        public static bool Matches(float a, float b, float tolerance)
        {
            return System.Math.Abs(a - b) <= tolerance;
        }
    }
}

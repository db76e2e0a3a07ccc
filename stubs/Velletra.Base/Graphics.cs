// Stand-in for the Velletra.Base library (Velletra.Base.Graphics): an image known by its size.
using Velletra.Base.Math;

namespace Velletra.Base.Graphics
{
    public interface IImage2D
    {
        Int2 Size { get; }
    }

    public class Image2D : IImage2D
    {
        public Int2 Size { get; }

        public Image2D(Int2 size)
        {
            Size = size;
        }
    }
}

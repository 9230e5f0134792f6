// Stand-in for the image type of HPPH (the pixel library StableDiffusion.NET returns images in),
// which is not served: an RGB image, three bytes per pixel, row by row.
namespace HPPH;

public sealed class Image(int width, int height, byte[] rgb)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public byte[] Rgb { get; } = rgb;
}

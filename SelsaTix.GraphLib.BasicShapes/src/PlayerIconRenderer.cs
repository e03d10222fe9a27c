/*
 * Lets callers outside the assembly rasterize an SVG stream, by delegating to the internal
 * renderer.
 */
using System.Drawing;
using System.IO;

namespace SelsaTix.GraphLib.BasicShapes
{
    public static class PlayerIconRenderer
    {
        public static Bitmap RenderSvg(Stream source, int width, int height)
        {
            return FentevikSvgIconRenderer.Render(source, width, height);
        }
    }
}

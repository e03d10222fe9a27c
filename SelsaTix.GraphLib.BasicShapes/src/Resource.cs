/*
 * Supplies one shared blank 32x32 bitmap through the circulo6464 property.
 */
using System.Drawing;

namespace SelsaTix.GraphLib.BasicShapes
{
    internal static class Resource
    {
        private static readonly Bitmap MissingIcon = new Bitmap(32, 32);

        public static Bitmap circulo6464
        {
            get { return MissingIcon; }
        }
    }
}

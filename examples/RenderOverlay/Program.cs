/*
 * Command-line tool that reads a group file's extents and prints them, then renders the group onto
 * a new 600 by 400 bitmap around the given centre and scale and saves it as PNG. It exits with 1
 * on wrong usage or a missing group and 0 otherwise.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using torveZa;

namespace RenderOverlay
{
    // RenderOverlay <file.GRP> <centre x> <centre y> <scale> <out.png>: draws a group onto a 600 by 400 PNG.
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.Error.WriteLine("usage: RenderOverlay <file.GRP> <centre x> <centre y> <scale> <out.png>");
                return 1;
            }
            double llx = 0, lly = 0, urx = 0, ury = 0;
            // Extents are read first, so a missing group file ends the run before any bitmap is
            // made.
            if (!clsVectorRender.GetOverlayExtents(args[0], ref llx, ref lly, ref urx, ref ury))
            {
                Console.Error.WriteLine("No such group file: " + args[0]);
                return 1;
            }
            Console.WriteLine("Extents: ({0}, {1}) to ({2}, {3})", llx, lly, urx, ury);

            using (var bmp = new Bitmap(600, 400))
            {
                // Invariant culture makes "0.5" parse the same way on every locale.
                new clsVectorRender().DrawVectorOverlay(bmp, args[0], double.Parse(args[1], CultureInfo.InvariantCulture),
                    double.Parse(args[2], CultureInfo.InvariantCulture), double.Parse(args[3], CultureInfo.InvariantCulture), true);
                bmp.Save(args[4], ImageFormat.Png);
            }
            Console.WriteLine("Wrote " + args[4]);
            return 0;
        }
    }
}

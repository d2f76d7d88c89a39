/*
 * Checks that GetOverlayExtents fills the four corners from the first record of a group file and
 * returns false for a file that does not exist.
 */
using System.IO;
using Xunit;

namespace torveZa.Tests
{
    public class ExtentsTests
    {
        [Fact]
        public void GetOverlayExtents_ReadsFirstRecord_FalseWhenMissing()
        {
            string sGRP = Path.GetTempFileName();
            // The fractional extents show that the doubles come back exactly as written, not
            // rounded.
            File.WriteAllBytes(sGRP, MapFiles.Group("HEAD", 0, 1.5, 2.5, 300.25, 400.75));
            double llx = 0, lly = 0, urx = 0, ury = 0;
            try
            {
                Assert.True(clsVectorRender.GetOverlayExtents(sGRP, ref llx, ref lly, ref urx, ref ury));
                Assert.Equal(new[] { 1.5, 2.5, 300.25, 400.75 }, new[] { llx, lly, urx, ury });
                Assert.False(clsVectorRender.GetOverlayExtents(sGRP + ".none", ref llx, ref lly, ref urx, ref ury));
            }
            finally { File.Delete(sGRP); }
        }
    }
}

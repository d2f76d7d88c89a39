/*
 * xUnit tests that build small group, BAG and tile files in a temp folder, render them with
 * clsVectorRender onto 200 by 200 bitmaps and check single pixels against expected colours. Each
 * test instance has its own folder and group name, and Dispose removes the folder and the cache
 * files carrying that name. Every checked pixel comes from the mapping noted above Draw, so
 * changing its centre, size or scale moves them all.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;
using static torveZa.Tests.MapFiles;

namespace torveZa.Tests
{
    // Each test writes its own group under a name of its own, as the tile cache is keyed by BAG and tile name.
    public class DrawVectorOverlayTests : IDisposable
    {
        static readonly string Docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        /// <summary>
        /// This is the expected colour where the renderer painted nothing. An untouched bitmap
        /// reads as ARGB 0 instead.
        /// </summary>
        static readonly Color Background = Color.FromArgb(250, 255, 250);
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets a fresh folder and name.
        /// </summary>
        readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        readonly string _name = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public void Dispose()
        {
            Directory.Delete(_dir, true);
            // Removes this test's entries from the vector tile cache so that they do not outlive
            // the run.
            foreach (string f in Directory.GetFiles(Path.Combine(Docs, "daldarix", "temp", "vector"), "*" + _name + "*"))
                File.Delete(f);
        }

        // 200 by 200 pixels centred on (50, 50): at scale 0.5 map (x, y) is pixel (2x, 200 - 2y).
        static Bitmap Draw(string sGRP, double dScale, clsVectorRender renderer = null)
        {
            var bmp = new Bitmap(200, 200);
            (renderer ?? new clsVectorRender()).DrawVectorOverlay(bmp, sGRP, 50, 50, dScale, true);
            return bmp;
        }

        static void AssertPixel(Color expected, Bitmap bmp, int x, int y)
        {
            // Compares ARGB values because Color equality also compares whether a colour is named,
            // so Color.Red would not equal a pixel that was read back.
            Assert.Equal(expected.ToArgb(), bmp.GetPixel(x, y).ToArgb());
        }

        static double[] Square(double x1, double y1, double x2, double y2)
        {
            return new[] { x1, y1, x2, y1, x2, y2, x1, y2, x1, y1 };
        }

        // Area tile 1A.PMM with its arcs in 1L.PMM, both in the BAG:
        // bottom left a garden (theme 4, code 4) of two arcs, bottom right planting (theme 1, code 9),
        // top left a polygon of code 0xff.
        string WriteAreaGroup()
        {
            // The first two arcs together close the garden square 10..40. Offset turns an arc's
            // index into its byte position in 1L.PMM.
            var arcs = new[] {
                Line(1, 255, 0, 10, 10, 40, 10, 40, 40),
                Line(1, 255, 0, 40, 40, 10, 40, 10, 10),
                Line(1, 255, 0, Square(60, 10, 90, 40)),
                Line(1, 255, 0, Square(10, 60, 40, 90)) };
            byte[] areas = Tile(
                Area(4, 4, 10, 10, 40, 40, new[] { Offset(arcs, 0), Offset(arcs, 1) }),
                Area(1, 9, 60, 10, 90, 40, new[] { Offset(arcs, 2) }),
                Area(1, 0xff, 10, 60, 40, 90, new[] { Offset(arcs, 3) }));
            string sGRP = Path.Combine(_dir, _name + ".GRP");
            WriteGroup(sGRP, "1A.PMM");
            WriteBag(Path.ChangeExtension(sGRP, "BAG"), Tuple.Create("1A.PMM", areas), Tuple.Create("1L.PMM", Tile(arcs)));
            return sGRP;
        }

        [Fact]
        public void AreaTiles_FilledByFeatureCode_OnlyRoadsideOverScaleOne()
        {
            string sGRP = WriteAreaGroup();
            // At scale 0.5, pixel (50, 150) is map (25, 25) in the garden and (150, 150) is (75,
            // 25) in the planting. Pixel (50, 50) is (25, 75) in the 0xff polygon, which stays
            // unfilled.
            Bitmap bmp = Draw(sGRP, 0.5);
            AssertPixel(Color.FromArgb(0xff, 0xcc, 0x99), bmp, 50, 150);
            AssertPixel(Color.FromArgb(0x99, 0xff, 0xff), bmp, 150, 150);
            AssertPixel(Background, bmp, 50, 50);

            // at scale 2 map (x, y) is pixel (100 + (x - 50) / 2, 100 - (y - 50) / 2)
            bmp = Draw(sGRP, 2.0);
            // Pixel (92, 112) is map (34, 26), in the garden and still filled. Pixel (112, 112) is
            // (74, 26), in the planting, which is not filled at this scale.
            AssertPixel(Color.FromArgb(0xff, 0xcc, 0x99), bmp, 92, 112);
            AssertPixel(Background, bmp, 112, 112);
        }

        [Fact]
        public void AreaOfTwoArcs_HasNoSpikeToTheCorner()
        {
            Bitmap bmp = Draw(WriteAreaGroup(), 0.5);
            // Pixel (0, 0) is map (0, 100) and (10, 90) is (5, 55). Both lie outside every area,
            // so any colour there would come from a stroke running off the rings.
            AssertPixel(Background, bmp, 0, 0);
            AssertPixel(Background, bmp, 10, 90);
        }

        [Fact]
        public void LineTiles_OverlayPenSymbolAndForcedFill()
        {
            string sGRP = Path.Combine(_dir, _name + ".GRP");
            WriteGroup(sGRP, "1L.PMM");
            File.WriteAllText(Path.ChangeExtension(sGRP, "COL"), "1,255,0,0,0\n");
            WriteBag(Path.ChangeExtension(sGRP, "BAG"), Tuple.Create("1L.PMM", Tile(
                Line(1, 1, 0, 10, 80, 90, 80),
                Line(1, 1, 0, 50, 60),
                Line(255, 1, 1, Square(20, 10, 80, 40)))));

            // K-Style.txt is read in the constructor: add this overlay's pen, then put the file back.
            string sStyle = Path.Combine(Docs, "K-Matic", "K-Style.txt");
            bool bHadDir = Directory.Exists(Path.GetDirectoryName(sStyle));
            string sOld = File.Exists(sStyle) ? File.ReadAllText(sStyle) : null;
            clsVectorRender renderer;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(sStyle));
                // Appends one style line named after this group, so only this test's overlay
                // matches it.
                File.WriteAllText(sStyle, (sOld == null ? "" : sOld + "\n") + _name + ",13,3,4\n");
                renderer = new clsVectorRender();
            }
            finally
            {
                // Puts K-Style.txt back as it was: the old text is restored, or else the new file
                // or the whole new folder is removed.
                if (sOld != null) File.WriteAllText(sStyle, sOld);
                else if (bHadDir) File.Delete(sStyle);
                else Directory.Delete(Path.GetDirectoryName(sStyle), true);
            }

            Bitmap bmp = Draw(sGRP, 0.5, renderer);
            Color lightBlue = Color.FromArgb(0, 0x80, 0xff);
            // (100, 40) lies on the line at map y 80, and (100, 80) is the single-node entity at
            // (50, 60). Both are expected in light blue.
            AssertPixel(lightBlue, bmp, 100, 40);
            AssertPixel(lightBlue, bmp, 100, 80);
            // (100, 150) is map (50, 25), inside the theme 255 square, which is expected to be
            // filled red.
            AssertPixel(Color.Red, bmp, 100, 150);
        }

        [Fact]
        public void MasterMapGroup_DrawsLineWorkOnlyBelowQuarterScale()
        {
            string sGRP = Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "MasterMap")).FullName, _name + ".GRP");
            WriteGroup(sGRP, "1L.PMM");
            WriteBag(Path.ChangeExtension(sGRP, "BAG"), Tuple.Create("1L.PMM", Tile(Line(1, 1, 0, 0, 50, 100, 50))));
            // With the centre at (50, 50), the line at map y 50 crosses pixel (100, 100) at any
            // scale. It is expected to be absent at 0.25 and grey at 0.2.
            AssertPixel(Background, Draw(sGRP, 0.25), 100, 100);
            AssertPixel(Color.Gray, Draw(sGRP, 0.2), 100, 100);
        }

        [Fact]
        public void LooseTilesAndNestedGroup_AreDrawn_MissingTileSkipped()
        {
            string sGRP = Path.Combine(_dir, _name + ".GRP");
            string sNested = _name + "N";
            // No BAG is written. 1L.PMM lies loose beside the group, the nested group sits in a
            // subfolder of its own name, and 2L.PMM is never written.
            WriteGroup(sGRP, "2L.PMM", "1L.PMM", sNested + ".GRP");
            File.WriteAllBytes(Path.Combine(_dir, "1L.PMM"), Tile(Line(1, 1, 0, 0, 80, 100, 80)));
            string sNestedDir = Directory.CreateDirectory(Path.Combine(_dir, sNested)).FullName;
            WriteGroup(Path.Combine(sNestedDir, sNested + ".GRP"), "1L.PMM");
            File.WriteAllBytes(Path.Combine(sNestedDir, "1L.PMM"), Tile(Line(1, 1, 0, 0, 20, 100, 20)));

            Bitmap bmp = Draw(sGRP, 0.5);
            // Row 40 is the outer line at map y 80 and row 160 is the nested one at y 20. The
            // missing 2L.PMM must stop neither.
            AssertPixel(Color.Gray, bmp, 100, 40);
            AssertPixel(Color.Gray, bmp, 100, 160);
        }

        [Fact]
        public void GroupOutsideWindow_LeavesBitmapUntouched()
        {
            string sGRP = Path.Combine(_dir, _name + ".GRP");
            File.WriteAllBytes(sGRP, Group("", 0, 1000, 1000, 1100, 1100));
            // The header extents 1000..1100 lie outside the window's map 0..100, so not even the
            // background is painted.
            Assert.Equal(0, Draw(sGRP, 0.5).GetPixel(0, 0).ToArgb());
        }

        [Fact]
        public void TileNameClimbingOutOfCache_IsNotRead()
        {
            string sGRP = Path.Combine(_dir, _name + ".GRP");
            // This tile name steps up through parent folders and is present in the BAG. It is
            // expected to draw nothing at the line's pixel (100, 100).
            WriteGroup(sGRP, "../../../../xL.PMM");
            WriteBag(Path.ChangeExtension(sGRP, "BAG"), Tuple.Create("../../../../xL.PMM", Tile(Line(1, 1, 0, 0, 50, 100, 50))));
            AssertPixel(Background, Draw(sGRP, 0.5), 100, 100);
        }
    }
}

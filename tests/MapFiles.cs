using System;
using System.IO;
using System.Linq;
using System.Text;

namespace torveZa.Tests
{
    // Writes test data in the formats that PmpClasses.cs reads (little-endian).
    static class MapFiles
    {
        static byte[] Bytes(Action<BinaryWriter> write)
        {
            var ms = new MemoryStream();
            // Disposing closes the stream, but ToArray still works on a closed MemoryStream.
            using (var bw = new BinaryWriter(ms)) write(bw);
            return ms.ToArray();
        }

        // One 96-byte GRP record: type 0 header, 5 tile, 6 nested group.
        public static byte[] Group(string name, byte type, double minX, double minY, double maxX, double maxY)
        {
            return Bytes(bw =>
            {
                // The name is stored as 40 bytes of UTF-16, so at most 20 characters. A longer
                // name throws.
                var b = new byte[40];
                Encoding.Unicode.GetBytes(name, 0, name.Length, b, 0);
                bw.Write(b); bw.Write(type); bw.Write(new byte[7]);
                // The third value of each corner is always written as 0.
                bw.Write(minX); bw.Write(minY); bw.Write(0.0);
                bw.Write(maxX); bw.Write(maxY); bw.Write(0.0);
            });
        }

        public static void WriteGroup(string path, params string[] tiles)
        {
            File.WriteAllBytes(path, Group("", 0, 0, 0, 100, 100)
                .Concat(tiles.SelectMany(t => Group(t, (byte)(t.EndsWith(".GRP") ? 6 : 5), 0, 0, 100, 100))).ToArray());
        }

        // A PMM tile: the 41-byte header, then the entities.
        public static byte[] Tile(params byte[][] entities)
        {
            return new byte[41].Concat(entities.SelectMany(e => e)).ToArray();
        }

        // Where entity n of a tile starts, for an area's segment index.
        public static int Offset(byte[][] entities, int n)
        {
            // For example, Offset(arcs, 2) is 41 plus the lengths of arcs 0 and 1.
            return 41 + entities.Take(n).Sum(e => e.Length);
        }

        static void Head(BinaryWriter bw, byte type, byte theme, byte code, byte make)
        {
            // This writes a 14-byte head: type, two ints, a short, then theme, code and make.
            bw.Write(type); bw.Write(0); bw.Write(0); bw.Write((short)0);
            bw.Write(theme); bw.Write(code); bw.Write(make);
        }

        // Type 2 polyline from x,y pairs: the first node as doubles, the rest as offsets in hundredths.
        public static byte[] Line(byte theme, byte code, byte make, params double[] xy)
        {
            return Bytes(bw =>
            {
                Head(bw, 2, theme, code, make);
                // The node count is the number of pairs. An odd count of values throws at xy[i +
                // 1].
                bw.Write((short)(xy.Length / 2)); bw.Write(xy[0]); bw.Write(xy[1]);
                for (int i = 2; i < xy.Length; i += 2)
                {
                    // Each offset is relative to the previous node, so 10 to 40 is stored as 3000.
                    // Steps beyond ±327.67 do not fit in a short.
                    bw.Write((short)Math.Round((xy[i] - xy[i - 2]) * 100));
                    bw.Write((short)Math.Round((xy[i + 1] - xy[i - 1]) * 100));
                }
            });
        }

        // Type 4 area: each ring lists the offsets of its arcs in tile 1L.PMM.
        public static byte[] Area(byte theme, byte code, double minX, double minY, double maxX, double maxY, params int[][] rings)
        {
            return Bytes(bw =>
            {
                Head(bw, 4, theme, code, 0);
                bw.Write(minX); bw.Write(minY); bw.Write(maxX); bw.Write(maxY);
                bw.Write((short)rings.Length);
                foreach (int[] ring in rings)
                {
                    bw.Write((short)ring.Length);
                    // Each arc reference takes 16 bytes, with the tile offset third.
                    foreach (int fpos in ring) { bw.Write(0); bw.Write(0); bw.Write(fpos); bw.Write(1); }
                }
            });
        }

        // A BAG: 28-byte index entries, a zero entry, then the tiles.
        public static void WriteBag(string path, params Tuple<string, byte[]>[] tiles)
        {
            File.WriteAllBytes(path, Bytes(bw =>
            {
                // Tile data starts after the index and its zero entry, so two tiles begin at byte
                // 84.
                int start = 28 * (tiles.Length + 1);
                foreach (var t in tiles)
                {
                    var name = new byte[20];
                    // Each entry is a 20-byte ASCII name, a start and a length. A name over 20
                    // characters throws.
                    Encoding.ASCII.GetBytes(t.Item1, 0, t.Item1.Length, name, 0);
                    bw.Write(name); bw.Write(start); bw.Write(t.Item2.Length);
                    start += t.Item2.Length;
                }
                // The all-zero entry ends the index.
                bw.Write(new byte[28]);
                foreach (var t in tiles) bw.Write(t.Item2);
            }));
        }
    }
}

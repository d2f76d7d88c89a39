/*
 * Classes that each read one fixed-size binary record from a BinaryReader in their constructors,
 * plus a plain drawing-style holder. A caller has to place the reader at the start of a record,
 * and each constructor moves it past the bytes it reads. pmpGroup and mmEntityHeader catch read
 * errors and set their type byte to 99 as a failure marker; the other readers let exceptions
 * through.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;

namespace torveZa
{
	//Internal classes

	internal class dPoint
	{
		public double dX, dY;

		public dPoint(double x, double y) { dX = x; dY = y; }
		public dPoint() { dX = 0.0; dY = 0.0; }
		public dPoint(BinaryReader br) {
			dX = br.ReadDouble();
			dY = br.ReadDouble();
		}
	}

	internal class pmpGroup {
		public string sName;
		public byte GRPtype;
		public dPoint dptMin;
		public dPoint dptMax;

		public pmpGroup(BinaryReader br) {
			// On any read error GRPtype becomes 99, and the stream stays wherever the failed read
			// left it.
			try {
				dptMin = new dPoint();
				dptMax = new dPoint();

				byte[] b = br.ReadBytes(40);
				// The 40 bytes hold up to 20 UTF-16 characters; the name is cut at the first NUL.
				this.sName = Encoding.Unicode.GetString(b, 0, 40);
				int ni = this.sName.IndexOf('\0');
				if (ni > -1) { this.sName = this.sName.Substring(0, ni); }

				this.GRPtype = br.ReadByte();
				// Skips 7 bytes after the type byte, so a successful read consumes 96 bytes: 40 +
				// 1 + 7 + 16 + 8 + 16 + 8.
				br.BaseStream.Seek(7, SeekOrigin.Current);

				this.dptMin.dX = br.ReadDouble();
				this.dptMin.dY = br.ReadDouble();
				br.BaseStream.Seek(8, SeekOrigin.Current);

				this.dptMax.dX = br.ReadDouble();
				this.dptMax.dY = br.ReadDouble();
				br.BaseStream.Seek(8, SeekOrigin.Current);
			}
			catch { GRPtype = 99; }
		}
	}

	internal class pmpBAG {
		public string filename;
		public int fStart, fLen;

		public pmpBAG(BinaryReader br) {
			//read bag filename
			byte[] b = br.ReadBytes(20);
			// A 20-byte ASCII name cut at the first NUL, then two Int32 values, for 28 bytes in
			// all.
			this.filename = Encoding.ASCII.GetString(b, 0, 20);
			int ni = this.filename.IndexOf('\0');
			if (ni > -1) { this.filename = this.filename.Substring(0, ni); }

			this.fStart = br.ReadInt32();
			this.fLen = br.ReadInt32();
		}

		public pmpBAG() {
			filename = "";
			fStart = 0;
			fLen = 0;
		}
	}

	internal class mmFileHeader {
		public byte version;
		public dPoint mmMin, mmMax;
		private double dCellSize;

		public mmFileHeader(BinaryReader br) {
			mmMin = new dPoint();
			mmMax = new dPoint();

			// 41 bytes: one version byte followed by five doubles.
			this.version = br.ReadByte();
			mmMin.dX = br.ReadDouble();
			mmMin.dY = br.ReadDouble();
			mmMax.dX = br.ReadDouble();
			mmMax.dY = br.ReadDouble();
			dCellSize = br.ReadDouble();
		}
	}

	internal class mmEntityHeader {
		public byte mmEntityType;
		public int ID1;
		public int ID2;
		public short ilen;
		public byte inxTheme;
		public byte inxFeatureCode;
		public byte inxMake;

		public mmEntityHeader(BinaryReader br) {
			try {
				// A 14-byte record (1 + 4 + 4 + 2 + 1 + 1 + 1); a read error sets the type to 99.
				this.mmEntityType = br.ReadByte();
				this.ID1 = br.ReadInt32();
				this.ID2 = br.ReadInt32();
				this.ilen = br.ReadInt16();
				this.inxTheme = br.ReadByte();
				this.inxFeatureCode = br.ReadByte();
				this.inxMake = br.ReadByte();
			}
			catch { mmEntityType = 99; }
		}
	}

	internal class mmAreaHeader {
		public dPoint entMin;
		public dPoint entMax;
		public short PolygonCnt;

		public mmAreaHeader(BinaryReader br) {
			entMin = new dPoint();
			entMax = new dPoint();
			// 34 bytes: four doubles for the bounds, then a 16-bit polygon count.
			entMin.dX = br.ReadDouble();
			entMin.dY = br.ReadDouble();
			entMax.dX = br.ReadDouble();
			entMax.dY = br.ReadDouble();
			PolygonCnt = br.ReadInt16();
		}
	}

	internal class mmAreaSegmentInx {
		public int ID1, ID2, fpos, FileNum;

		public mmAreaSegmentInx(BinaryReader br) {
			// 16 bytes: four Int32 values.
			ID1 = br.ReadInt32();
			ID2 = br.ReadInt32();
			fpos = br.ReadInt32();
			FileNum = br.ReadInt32();
		}
	}

	internal class mmDrawingStyle {
		public bool bForceFill;
		public Color cColor;
		public int iSym;

		public mmDrawingStyle() { }
	}
}

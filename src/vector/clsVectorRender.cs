/*
 * Renders vector map overlays onto a bitmap. DrawVectorOverlay sets the view (centre, map units
 * per pixel, bitmap size) and reads a binary group file of bounded records. For each record that
 * overlaps the window it either draws a tile or recurses into a nested group. Tiles are copied out
 * of a companion BAG archive, or from loose files beside it, into a temp folder. They are then
 * parsed either as area files, whose polygons are built from arcs stored in separate line files,
 * or as line files of polylines and point symbols. Every vertex goes through m2pix, which reads
 * the view fields, so those fields must be set before any drawing; SetRedrawStyles derives theme
 * filters from the scale for each tile, and two style lists pick colours and symbols.
 */
#region "//=======================Using definitions=========================="
using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
#endregion

namespace torveZa
{
    /// <summary>
    /// All drawing helpers read the view fields set at the start of DrawVectorOverlay, so they only
    /// give meaningful results during that call; the style lists persist between calls.
    /// </summary>
    public class clsVectorRender
    {
        #region "Class Attributes"

        /// <summary>
        /// Folder where tiles taken from BAG archives are cached. ExtractFromBAG reuses any file
        /// already there, so cached files persist across draws and instances.
        /// </summary>
        private string _sTemp;

        /// <summary>
        /// Map coordinate shown at the bitmap centre; m2pix measures every vertex from it.
        /// </summary>
        private dPoint _dCen;
        /// <summary>
        /// Map units per pixel: m2pix divides by it, so larger values show more ground.
        /// SetRedrawStyles also keys its theme filters on it.
        /// </summary>
        private double _dScale;
        /// <summary>
        /// Styles from the .COL file beside the current group, indexed by an adjusted make value in
        /// DrawIndividualMasterMapLineFile; reloaded on every DrawVectorOverlay call, nested ones
        /// included.
        /// </summary>
        List<mmDrawingStyle> _myOverlayStyles = new List<mmDrawingStyle>();
        /// <summary>
        /// Per-name pen styles read once from the user's style file in the constructor; OverlayPen
        /// looks them up by the BAG base name of a tile.
        /// </summary>
        List<OverlayStyles> _lstStyles = new List<OverlayStyles>();

        /// <summary>
        /// Bitmap size in pixels, with X as width and Y as height; used for the centre offset in
        /// m2pix and for the on-screen test.
        /// </summary>
        private Point _winPixSize;
        /// <summary>
        /// Filters set by SetRedrawStyles from the scale. The first two restrict which area themes
        /// are filled; the third enables line files when bRealOS is set and turns off area
        /// outlines.
        /// </summary>
        private bool _bRoadSideOnly;
        private bool _bRoadAndBuildOnly;
        private bool _bFullLineWork;
        private Point[] pixArray;
        /// <summary>
        /// When set, DrawVectorOverlay outlines each overlapping record's extent in red before
        /// drawing it.
        /// </summary>
        bool _bAbortRedraw;

        /// <summary>
        /// One row of the user style file: a name matched against a BAG base name, a pen colour, a
        /// pen width and a symbol number for single-node polylines.
        /// </summary>
        class OverlayStyles
        {
            public string sOverlay;
            public Color cColor;
            public int iwidth;
            public int iSym;
            public OverlayStyles(string s, Color c, int w, int sym)
            {
                sOverlay = s;
                cColor = c;
                iwidth = w;
                iSym  = sym;
            }
        }
        #endregion

        #region "Constructors"

         ///---------------------------------------------------------
         ///Constructor	:	clsVectorRender()
         ///Args	:	None
         ///Description	:	Default Constructor for clsVectorRender
         ///---------------------------------------------------------
        public clsVectorRender()
        {
            //Initialise class attributes
            _sTemp = Path.Combine(GetMyDocsFolder(), "daldarix", "temp", "vector");
            // On Windows CE the temp folder is a fixed root-relative path instead of one under My
            // Documents.
            if (!isPC())
            {
                _sTemp = "\\temp\\vector";
            }
            // CreateDirectory creates any missing parents and does nothing if the folder already
            // exists.
            System.IO.Directory.CreateDirectory(_sTemp);

            _dCen = new dPoint();
            _winPixSize = new Point();
            pixArray = new Point[10240];
            // The style file is read only here, so edits to it take effect only for new instances.
            LoadOverlayStyle();
        }

        /// <summary>
        /// Only Windows CE counts as not a PC; every other platform returns true.
        /// </summary>
        private bool isPC()
        {
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.WinCE:
                   return false;
            }
            return true;
        }


        /// <summary>
        /// Returns an empty string if the lookup throws. Callers combine the result with relative
        /// segments, so their paths then fall back to the current working directory.
        /// </summary>
        private string GetMyDocsFolder()
        {
            string sMyFiles = "";
            try
                {
                sMyFiles = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

                }
            catch
                {
               
                sMyFiles = "";
                }

            return sMyFiles;
        }

        #endregion

        #region "Local functions"
        //*********************************************************************************
        //CONVERT A POINT IN MAP COORDS TO SCREEN COORDS
        //*********************************************************************************
        ///---------------------------------------------------------
        ///Function	:	m2pix()
        ///Args	:	dPoint dPt
        ///Description	:	Converts an dPoint from WorldCoords to screen coorsd
        ///use this one
        ///---------------------------------------------------------
        Point m2pix(dPoint dPt)
        {
            // Offsets are divided by the scale and truncated toward zero. Y is subtracted because
            // map Y grows upward while pixel Y grows downward. Example: an 800x600 bitmap, centre
            // (1000,2000), scale 0.5 and point (1010,2010) give X=400+20=420 and Y=300-20=280.
            Point returnPt = new Point();

            returnPt.X = _winPixSize.X / 2 + (int)((dPt.dX - _dCen.dX) / _dScale);
            returnPt.Y = _winPixSize.Y / 2 - (int)((dPt.dY - _dCen.dY) / _dScale);
            return returnPt;
        }


        /// <summary>
        /// Maps a small colour index from the data to a fixed palette; index 14 and every index
        /// outside 0 to 14 give the same medium grey.
        /// </summary>
        Color Qcolor(int inx)
        {
            switch (inx)
            {
                case 0:  //black                  
                    return Color.FromArgb(5, 5, 5);
                   
                case 1:  //gray
                    return Color.FromArgb(170, 170, 170);
                   
                case 2:  //red                  
                    return Color.FromArgb(255, 0, 0);
                   
                case 3:  //green                  
                    return Color.FromArgb(0, 255, 0);
                    
                case 4:  //blue                   
                    return Color.FromArgb(0, 0, 255);
                   
                case 5:  //cyan                                                           
                    return Color.FromArgb(0, 255, 255);

                    
                case 6:  //magenta   
                    return Color.FromArgb(255, 0, 255);
                    
                case 7:  //dark green                    
                    return Color.FromArgb(0, 128, 0);

                    
                case 8:  //dark cyan                    
                    return Color.FromArgb(0, 128, 128);
                    
                case 9:  //dark blue    
                    return Color.FromArgb(0, 0, 128);
                   
                case 10:  //purple                    
                    return Color.FromArgb(128, 0, 128);
                    
                case 11:  //yellow                    
                    return Color.FromArgb(255, 255, 0);
                    
                case 12:  //dark gray                                                           
                    return Color.FromArgb(32, 32, 32);
                  
                case 13:  //light blue                   
                    return Color.FromArgb(0, 0x80, 0xff);

                case 14:            //medium grey
                    return Color.FromArgb(128, 128, 128);
                default:            //dunno
                    return Color.FromArgb(128, 128, 128);
            }
        }

  
        /// <summary>
        /// Reads the user style file, one comma-separated line per style: name, colour index, pen
        /// width, symbol number. If the file is missing, _lstStyles stays empty and line files keep
        /// the default grey pen and symbol 3.
        /// </summary>
        private void LoadOverlayStyle()
        {
            string sFile = Path.Combine(GetMyDocsFolder(), "K-Matic", "K-Style.txt");
            if (System.IO.File.Exists(sFile) == false)
            {
                return;
            }

            System.IO.StreamReader sr = new StreamReader(sFile);
            while (sr.Peek() != -1)
            {
                string readLine = sr.ReadLine();
                if (readLine != null)
                {
                    string[] words = readLine.Split(',');
                    // Lines with fewer than four fields are ignored, as are any extra fields. A
                    // non-numeric field makes Convert.ToInt32 throw, and that exception escapes
                    // the constructor.
                    if (words.GetLength(0) > 3)
                    {
                        Color cStyleColor = Color.Red;
                        int iFillType = Convert.ToInt32(words[1]);
                        int iwidth = Convert.ToInt32(words[2]);
                        int iSymType = Convert.ToInt32(words[3]);

                        // Indexes below 16 go through Qcolor, so 15 and negative values become
                        // grey; indexes of 16 or more keep red.
                        if (iFillType < 16)
                            cStyleColor = Qcolor(iFillType);
                      
                        // Duplicate names are all kept; OverlayPen applies them in order, so the
                        // last one wins.
                        _lstStyles.Add(new OverlayStyles(words[0], cStyleColor, iwidth,iSymType));

                    }
                }
            }
            sr.Close();

        }
        ///---------------------------------------------------------
        ///Function	:	isGroupInWindow()
        ///Args	:	BinaryReader brGRP, dPoint WinMin, dPoint WinMax
        ///Description	:	Checks if the grp file is in the window
        ///---------------------------------------------------------
        bool isGroupInWindow(BinaryReader brGRP, dPoint WinMin, dPoint WinMax)
        {
            // Reads only the first record, which acts as the extents header for the whole group
            // when its type is 0.
            brGRP.BaseStream.Seek(0, SeekOrigin.Begin);
            //read the first GRP

            pmpGroup grpGRP = new pmpGroup(brGRP);
            // A first record of any other type is not an extents header. The stream is rewound so
            // the caller's loop rereads and draws that record, and the group is assumed to be
            // visible.
            if (grpGRP.GRPtype != 0)
            {

                brGRP.BaseStream.Seek(0, SeekOrigin.Begin);
                return true;
            }

            // The comparisons are strict, so a group whose edge only touches the window edge
            // counts as outside. For a type 0 header the stream is left after it, so the caller's
            // loop starts at the second record.
            if (grpGRP.dptMax.dY > WinMin.dY && grpGRP.dptMin.dY < WinMax.dY &&
                grpGRP.dptMax.dX > WinMin.dX && grpGRP.dptMin.dX < WinMax.dX)
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Draws a red box with both diagonals over a record's extent. Because m2pix flips Y,
        /// dptMax gives the top edge, so the height is ptMin.Y minus ptMax.Y.
        /// </summary>
        private void DrawGRPExtents(Graphics g, pmpGroup mapGrp)
        {
            Pen EdPen = new Pen(Color.Red);
            Point ptMin = m2pix(mapGrp.dptMin);
            Point ptMax = m2pix(mapGrp.dptMax);

            Rectangle myTile = new Rectangle(ptMin.X, ptMax.Y, ptMax.X - ptMin.X, ptMin.Y-ptMax.Y);
            g.DrawRectangle(EdPen, myTile);
 
            g.DrawLine(EdPen, myTile.Left, myTile.Bottom, myTile.Right, myTile.Top);
            g.DrawLine(EdPen, myTile.Left, myTile.Top, myTile.Right, myTile.Bottom);
        }

        /// <summary>
        /// Returns a local path to a member file, or an empty string. The cache name joins the BAG
        /// base name and the member name with '+': area.BAG and 12A.PMM give area+12A.PMM in
        /// _sTemp, and OverlayPen later splits on that '+'. A cached copy is returned without
        /// looking at the BAG again.
        /// </summary>
        string ExtractFromBAG(string sBAG, string sMMfile)
        {
            string sNewFilePath = Path.Combine(_sTemp, System.IO.Path.GetFileNameWithoutExtension(sBAG) + "+" + sMMfile);
            // Member names come from data records, so a combined path that separators or '..'
            // would place outside the temp folder is rejected.
            if (!IsPathInsideFolder(_sTemp, sNewFilePath))
                return "";
            if (System.IO.File.Exists(sNewFilePath))
                return sNewFilePath;

            //otherwise we need to extract it from the BAG
            if (System.IO.File.Exists(sBAG))
            {

                //or its a proper BAG in M files
                FileStream fsCrossRef = new FileStream(sBAG, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                BinaryReader binCrossRef = new BinaryReader(fsCrossRef);

                bool bFound = false;
                pmpBAG BAGhit = new pmpBAG();
                // Reads BAG directory records one after another from the start of the file. A
                // record with an empty name ends the search as not found, and the loop stops at
                // the first match.
                do
                {
                    pmpBAG BAG = new pmpBAG(binCrossRef);
                    if (BAG.filename.Length == 0)
                        return "";
                    if (BAG.filename == sMMfile)
                    {
                        bFound = true;
                        BAGhit = BAG;
                    }

                }
                while (!bFound);


                //we have found the records in the lookup and have details of 
                //where it is in the file so jump to it and write it to a new temp file

                binCrossRef.BaseStream.Seek(BAGhit.fStart, SeekOrigin.Begin);
                // fStart and fLen locate the member's bytes inside the BAG; those bytes are copied
                // unchanged into the cache file.
                byte[] readBytes = binCrossRef.ReadBytes(BAGhit.fLen);

                FileStream fsNext = new FileStream(sNewFilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                BinaryWriter binNew = new BinaryWriter(fsNext);
                binNew.Write(readBytes);
                binNew.Close();

                binCrossRef.Close();
            }
            else
            {
                //We havn't got a bag so use plain old vanilla M files

                string sMfilePath = Path.Combine(System.IO.Path.GetDirectoryName(sBAG), sMMfile);
                // Without a BAG, members are looked up as loose files in the BAG's folder and
                // copied into the cache, so later calls find them at the cache path.
                if (System.IO.File.Exists(sMfilePath))
                {
                    System.IO.File.Copy(sMfilePath, sNewFilePath);

                }
                else
                    return "";
            }
            return sNewFilePath;

        }

        /// <summary>
        /// Both paths are normalised, and the base gets exactly one trailing separator so a sibling
        /// such as 'vector2' does not pass as inside 'vector'. The comparison ignores case, and any
        /// exception from GetFullPath counts as outside.
        /// </summary>
        private static bool IsPathInsideFolder(string sBase, string sPath)
        {
            try
            {
                string sFullBase = Path.GetFullPath(sBase).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string sFullPath = Path.GetFullPath(sPath);
                return sFullPath.StartsWith(sFullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rough visibility test on pixel coordinates. The first vertex fixes, for each axis,
        /// whether it lies before, inside or after the bitmap range; later vertices only need to
        /// reach or cross that range. The axes are judged separately, so true means each axis range
        /// was reached, possibly by different vertices.
        /// </summary>
        bool isPolylineOnScreen(Point[] pixArray, int iNodes)
        {
            bool bXon = false;
            bool bYon = false;
            bool bXLt = false;
            bool bXGt = false;
            bool bYLt = false;
            bool bYGt = false;

            // For the first vertex the edges count as inside (X of 0 or of the full width is on),
            // but a later vertex must be strictly above 0 or below the width. Example: with width
            // 800, a first X of -50 and a later X of 900 turn the X axis on, because the line
            // crosses the range.
            if (pixArray[0].X < 0)
                bXLt = true;
            else if (pixArray[0].X > _winPixSize.X)
                bXGt = true;
            else bXon = true;
            if (pixArray[0].Y < 0)
                bYLt = true;
            else  if (pixArray[0].Y > _winPixSize.Y)
                bYGt = true;
            else bYon = true;

            if ((bXon == true) && (bYon == true))
                return true;

            // iNodes, not the array length, bounds the scan, so only the first iNodes entries are
            // examined.
            for (int i = 1; i < iNodes; i++)
            {
                if (bXon == false)
                {
                    if (bXLt == true)
                        if (pixArray[i].X > 0)
                            bXon = true;
                    if (bXGt == true)
                        if (pixArray[i].X < _winPixSize.X)
                            bXon = true;

                }

                if (bYon == false)
                {
                    if (bYLt == true)
                        if (pixArray[i].Y > 0)
                            bYon = true;
                    if (bYGt == true)
                        if (pixArray[i].Y < _winPixSize.Y)
                            bYon = true;

                }
                if ((bXon == true) && (bYon == true))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Picks the fill colour from the area feature code, with the make value choosing a variant
        /// for codes 7, 11, 15 and 21. Codes 0xfe and 0xff set the skip flag instead and leave
        /// cStyle as the empty colour, which is still assigned to the brush. Unlisted codes get the
        /// generic pale yellow.
        /// </summary>
        private void ApplyOSstyleBrush(mmEntityHeader mmHead, ref SolidBrush svBrush, ref bool bSurplessPoly)
        {
            Color cStyle = new Color();

                switch (mmHead.inxFeatureCode)
                {
                    //residential garden
                    case 4:
                        cStyle = Color.FromArgb(0xff, 0xcc, 0x99);
                        break;
                    //connector
                    case 7:
                        if (mmHead.inxMake == 0)
                            cStyle = Color.FromArgb(0x99, 0x99, 0x99);

                        else if (mmHead.inxMake == 1)
                            cStyle = Color.FromArgb(0xff, 0xff, 0xcc);
                        else if (mmHead.inxMake == 2)
                            cStyle = Color.FromArgb(0x99, 0xcc, 0x99);
                        else cStyle = Color.FromArgb(0xff, 0xff, 0xcc);

                        break;
                    //history
                    case 8:
                        cStyle = Color.FromArgb(0xcc, 0xcc, 0xcc);
                        break;
                    //planting
                    case 9:
                        cStyle = Color.FromArgb(0x99, 0xff, 0xff);
                        break;
                    //road plus batleships
                    case 11:
                        if (mmHead.inxMake == 0)
                            cStyle = Color.FromArgb(0x99, 0x99, 0x99);
                        else if (mmHead.inxMake == 1)
                            cStyle = Color.FromArgb(0xff, 0xff, 0xcc);
                        else if (mmHead.inxMake == 2)
                            cStyle = Color.FromArgb(0x99, 0xcc, 0x99);
                        else cStyle = Color.FromArgb(0xff, 0xff, 0xcc);

                        break;
                    //historical map footprint
                    case 12:
                        cStyle = Color.FromArgb(0xcc, 0xff, 0xcc);
                        break;
                    //bridge rare
                    case 15:
                        if (mmHead.inxMake == 0)
                            cStyle = Color.FromArgb(0x99, 0x99, 0x99);
                        else if (mmHead.inxMake == 1)
                            cStyle = Color.FromArgb(0xff, 0xff, 0xcc);
                        else
                            cStyle = Color.FromArgb(0xff, 0xff, 0xcc);  //ALTHOUGH COULD BE METAL BLUE
                        break;
                    //pitch
                    case 21:
                        if (mmHead.inxMake == 1)
                            cStyle = Color.FromArgb(0x99, 0xcc, 0xff);
                        else
                            cStyle = Color.FromArgb(0x99, 0x99, 0x99);
                        break;
                    //fid polygon
                    case 0xff:                
                        bSurplessPoly = true;
                        break;
                    //fid polygon
                    case 0xfe:
                        bSurplessPoly = true;
                        break;
                    //generic
                    default:
                        cStyle = Color.FromArgb(0xff, 0xff, 0xcc);
                        break;
                }
                svBrush.Color = cStyle;

        }

        /// <summary>
        /// Draws one area file. Area records hold no coordinates: each polygon lists references to
        /// arcs stored in line files. Those line files are extracted through the BAG path, read at
        /// the given offsets, joined into one pixel array and filled as a single polygon.
        /// </summary>
        private void DrawIndividualMasterMapAreaFile(Graphics g, string sBAG, string sMMfile, dPoint winMin, dPoint winMax)
        {

            Pen myPen = new Pen(Color.Gray, 1.0F);
            SolidBrush myBrush = new SolidBrush(Color.PaleGreen);
          
            FileStream fsMap = new FileStream(sMMfile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            BinaryReader binMap = new BinaryReader(fsMap);

            // The file header is read only to move past it.
            new mmFileHeader(binMap);
            Point[] ptArray = null;

            Point startpoint = new Point();
            while (true)
            {
                //take a peek at the entity type
                mmEntityHeader mmHead = new mmEntityHeader(binMap);
                // Type 99 ends the file; only type 4 (area) records are drawn.
                if (mmHead.mmEntityType == 99)
                    break;
                if (mmHead.mmEntityType == 4)
                {
                    int iNodesInPts = 0; 
                    mmAreaHeader fileAreaHeader = new mmAreaHeader(binMap);
                    bool bSkipPolygon = false;
                    bool bSurpressArcs = false;

                    // The skip flag only accumulates: the feature code, the extents test and the
                    // theme filters can each set it, and nothing clears it for this record.
                    ApplyOSstyleBrush(mmHead, ref myBrush, ref bSkipPolygon);

                    // Bounding-box test against the window in map units. It is not strict, so a
                    // box that just touches the window edge is still drawn.
                    if (fileAreaHeader.entMax.dX < winMin.dX ||
                        fileAreaHeader.entMin.dX > winMax.dX ||
                        fileAreaHeader.entMax.dY < winMin.dY ||
                        fileAreaHeader.entMin.dY > winMax.dY)
                    {
                        bSkipPolygon = true;

                    }
                    //zap the background features not the roadside
                    if (_bRoadSideOnly)
                    {
                        // At scales above 1.0 only theme 4 is filled; between 0.5 and 1.0, themes
                        // 3 and 4 are filled.
                        if (mmHead.inxTheme != 4)
                        bSkipPolygon = true;
                    }
                    //zap all but roadside and roads
                    if (_bRoadAndBuildOnly)
                    {
                        if ((mmHead.inxTheme != 4) && (mmHead.inxTheme != 3))
                        bSkipPolygon = true;
                    }

                    // At the closest zoom (scale below 0.25) area outlines are left off, and line
                    // files are drawn at that zoom.
                    if (_bFullLineWork)
                    {
                        bSurpressArcs = true;
                     }


                    for (int i = 0; i < fileAreaHeader.PolygonCnt; i++)
                    {
                        // Segment references are read even for skipped polygons, so the stream
                        // stays aligned on the next record.
                        Int16 iSegments = binMap.ReadInt16();
                        for (int j = 0; j < iSegments; j++)
                        {
                            mmAreaSegmentInx areaSegment = new mmAreaSegmentInx(binMap);

                            if (!bSkipPolygon)
                            {
                                // Each reference names its line file by number, so FileNum 12
                                // gives 12L.PMM, fetched through the same BAG cache.
                                string sArcFile = areaSegment.FileNum + "L.PMM";
                                string sArcFilePath = ExtractFromBAG(sBAG, sArcFile);
                                if (sArcFilePath.Length > 0)
                                {
                                    FileStream fsMapArcs = new FileStream(sArcFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                    BinaryReader binMapArcs = new BinaryReader(fsMapArcs);

                                    // fpos is a byte offset to the arc's entity header inside the
                                    // line file; a new stream is opened for each segment and
                                    // closed after it.
                                    binMapArcs.BaseStream.Seek(areaSegment.fpos, SeekOrigin.Begin);
                                    mmEntityHeader mmHeadArc = new mmEntityHeader(binMapArcs);
                                    if ((mmHeadArc.mmEntityType == 2)||(mmHeadArc.mmEntityType == 5))
                                    {
                                        //polyline, (textured)
                                        Int16 iNumNodesInArc = binMapArcs.ReadInt16();
                                        // Types 2 and 5 are both read here as a start point plus
                                        // Int16 deltas, whereas the line-file drawer skips type 5.
                                        dPoint dPt = new dPoint(binMapArcs);

                                        if (iNodesInPts == 0)
                                        {
                                            ptArray = new Point[iNumNodesInArc];
                                        }
                                        else
                                        {
                                            // The resize adds one spare slot beyond the new arc,
                                            // so an inner ring's closing startpoint can be
                                            // appended without another resize.
                                            Array.Resize(ref ptArray, iNodesInPts + iNumNodesInArc + 1);
                                        }
                                        ptArray[iNodesInPts] = m2pix(dPt);


                                        for (int k = 1; k < iNumNodesInArc; k++)
                                        {
                                            // Deltas are hundredths of a map unit added to the
                                            // previous vertex: start (1000.00, 2000.00) with delta
                                            // (150, -25) gives (1001.50, 1999.75).
                                            double dMPointX = binMapArcs.ReadInt16();
                                            double dMPointY = binMapArcs.ReadInt16();
                                            dPt.dX = dPt.dX + dMPointX / 100;
                                            dPt.dY = dPt.dY + dMPointY / 100;
                                            ptArray[iNodesInPts + k] = m2pix(dPt);
                                        }
                                        iNodesInPts += iNumNodesInArc;

                                    }
                                    binMapArcs.Close();

                                }
                                else
                                {
                                    // If a line file cannot be obtained, the whole area is dropped
                                    // instead of being drawn with a gap.
                                    bSkipPolygon = true;//old file not extracted

                                }
                            }
                        }
                        // Joins the rings into one array. The last vertex of the first ring is
                        // remembered, and after each later ring it is appended, bringing the path
                        // back to the outer ring. DrawLines would show those jumps, so outlines
                        // are turned off for areas with more than one ring.
                        if (bSkipPolygon == false)
                        {
                            if (i == 0)//first polygon accept all the points
                            {
                                startpoint = ptArray[iNodesInPts - 1];
                            }
                            else //second point is the begining of the outer loop
                            {
                                ptArray[iNodesInPts] = startpoint;
                                iNodesInPts++;
                                bSurpressArcs = true;

                            }
                        }
                    }

                    if (ptArray != null)
                    {
                        if (iNodesInPts > 1)
                        {
                            // Trims the spare slots. FillPolygon closes the shape itself, while
                            // DrawLines draws the open path as stored.
                            Array.Resize(ref ptArray, iNodesInPts);
                            g.FillPolygon(myBrush, ptArray);
                            if (bSurpressArcs == false)
                                g.DrawLines(myPen, ptArray);
                        }
                    }
                    ptArray = null;
                }
            }

            binMap.Close();
        }

        /// <summary>
        /// Embedded colour 1 gives a thin grey pen; any other value gives a 2-pixel pen from the
        /// Qcolor palette.
        /// </summary>
        void AdjustPen(byte iEmbeddedColor, ref Pen myPen)
        {
            if (iEmbeddedColor == 1)
            {
                myPen.Color = System.Drawing.Color.Gray;
                myPen.Width = 1.0F;
            }
            else
            {
                myPen.Color = Qcolor(iEmbeddedColor);
                myPen.Width = 2.0F;
            }
        }

        /// <summary>
        /// The style key is the cache file name up to the first '+', which is the BAG base name set
        /// by ExtractFromBAG; a '+' in first position leaves the name whole. Every matching entry
        /// is applied in turn, so the last duplicate wins; with no match the pen and symbol stay as
        /// passed in.
        /// </summary>
        void OverlayPen(ref Pen svPen,ref int iSym, string sMMFile)
        {
            string sFilename = System.IO.Path.GetFileNameWithoutExtension(sMMFile);
            int pos = sFilename.IndexOf("+");
            if (pos > 0)
            {
                sFilename = sFilename.Substring(0, pos);
            }


            foreach (OverlayStyles eachStyle in _lstStyles)
            {
                if (sFilename == eachStyle.sOverlay)
                {
                    svPen.Color = eachStyle.cColor;
                    svPen.Width = eachStyle.iwidth;
                    iSym = eachStyle.iSym;
                }
            }

        }

        /// <summary>
        /// Halves each coordinate in place with integer division, which truncates toward zero (-7
        /// becomes -3).
        /// </summary>
        void ScalePointarray(Point[] ptArray)
        {

            for (int i = 0; i <= (ptArray.Length) - 1; i++)
            {
                ptArray[i].X = ptArray[i].X/2;
                ptArray[i].Y = ptArray[i].Y/2;
            }
        }

        /// <summary>
        /// Moves the outline in place from offsets around (0,0) to the anchor pixel.
        /// </summary>
        void ptArrayMove(Point[] ptArray, Point pOrigin)
        {

            for (int i = 0; i <= (ptArray.GetLength(0)) - 1; i++)
            {
                ptArray[i].X = pOrigin.X + ptArray[i].X;
                ptArray[i].Y = pOrigin.Y + ptArray[i].Y;
            }
        }


        /// <summary>
        /// Draws point symbol iSymbolNum at p in colour c; numbers outside 1 to 6 draw nothing.
        /// Shapes are given as pixel offsets, so their size does not change with the map scale.
        /// </summary>
        void DrawVectorSymbol(Graphics gBuffer, Point p, int iSymbolNum, Color c)
        {

            //we need to colour these in as well
            bool bMini = false;
            if (iSymbolNum == 1)
            {
               

               // Pin shape: the tip (0,0) sits on the point and the head rises above it, because
               // negative Y is up on screen. It is filled first, then outlined in black along a
               // path that also traces an inner curve across the head.
               Point[] ptArray1 = {              
               new Point(-12, -24), new Point(0, 0), new Point(12, -24), new Point(8, -28), new Point(0, -30), new Point(-8, -28), new Point(-12, -24)};
                if (bMini) ScalePointarray(ptArray1);
                    ptArrayMove(ptArray1, p);
                    gBuffer.FillPolygon(new SolidBrush(c), ptArray1);
                //the outline needs too
                Point[] ptArray2 = {    
               new Point(-12, -24), new Point(0, 0), new Point(12, -24), new Point(8, -20), new Point(0, -18), new Point(-8, -20), 
                                                                                    new Point(-12, -24), new Point(-8, -28), new Point(0, -30),   new Point(8, -28), 
                    new Point(12, -24)};
                if (bMini) ScalePointarray(ptArray2);
                    ptArrayMove(ptArray2, p);
                    gBuffer.DrawLines(new Pen(Color.Black, 1), ptArray2);
  
            }
            else if (iSymbolNum == 2)
            {
                // A 24-pixel square centred on the point.
                Point[] ptArray = {    
               new Point(-12,  -12),  new Point(12, -12), new Point(12, 12),
               new Point(-12, 12), new Point(-12, -12)};
                if (bMini) ScalePointarray(ptArray);
                    ptArrayMove(ptArray, p);
                    gBuffer.FillPolygon(new SolidBrush(c), ptArray);
            }
            else if (iSymbolNum == 3)
            {
                // A 6-pixel filled dot; 3 is the default symbol when no style sets one.
                int iRad = 3;
                if (bMini) iRad = 2;
                gBuffer.FillEllipse(new SolidBrush(c), p.X - iRad, p.Y - iRad, iRad*2, iRad*2);
            }
            else if (iSymbolNum == 4)
            {
                // A 10-pixel dot with a black rim.
                int iRad = 5;
                if (bMini) iRad = 3;

                gBuffer.FillEllipse(new SolidBrush(c), p.X - iRad, p.Y - iRad, iRad * 2, iRad * 2);
                gBuffer.DrawEllipse(new Pen(Color.Black, 1), p.X-iRad, p.Y-iRad, iRad*2, iRad*2);
            }
            else if (iSymbolNum == 5)
            {
                // A diamond 16 pixels wide and 24 tall.
                Point[] ptArray = {
               new Point(-8, 0), new Point(0, -12), new Point(8, 0),
               new Point(0, 12), new Point(-8, 0)};
                if (bMini) ScalePointarray(ptArray);
                ptArrayMove(ptArray, p);
                gBuffer.FillPolygon(new SolidBrush(c), ptArray);
            }
            else if (iSymbolNum == 6)
            {
                // An upward triangle 16 pixels across.
                Point[] ptArray = {
               new Point(0, -8), new Point(8, 8), new Point(-8, 8)
               };
                if (bMini) ScalePointarray(ptArray);
                ptArrayMove(ptArray, p);
                gBuffer.FillPolygon(new SolidBrush(c), ptArray);
            }
        }

        /// <summary>
        /// Draws one line file: each type 2 record becomes a polyline, or a symbol when it has a
        /// single node. When bRealOS is true the file is drawn only if _bFullLineWork is set, that
        /// is, only at the closest zoom.
        /// </summary>
        private void DrawIndividualMasterMapLineFile(Graphics g, string sMMfile, dPoint winMin, dPoint winMax,bool bRealOS)
        {
            //BIG CHANGE
            //ALL real OS files are scattered with POIS RAILWAY STATIONS AND STUFF
            // we need to restrict these to certain scales
            //We are looking for a definite name for OS REAL Classes

            if (bRealOS == true)
            {
                //we can zap all the line work if it is an OS a file and above scale 1
                if (_bFullLineWork == false)
                    return;
            }

            // The defaults are a 1-pixel grey pen and symbol 3; OverlayPen overrides them from the
            // user style file for this BAG.
            Pen myPen = new Pen(Color.Gray, 1.0F);
            int iSym = 3;
            OverlayPen(ref myPen, ref iSym, sMMfile);
            FileStream fsMap = new FileStream(sMMfile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            BinaryReader binMap = new BinaryReader(fsMap);

            new mmFileHeader(binMap);
            while (true)
            {
                //take a peek at the entity type
                mmEntityHeader mmHead = new mmEntityHeader(binMap);
                if (mmHead.mmEntityType == 99)
                    break;
                bool bSkipPolygon = false;
                switch (mmHead.mmEntityType)
                {
                    case 2:
                        //polyline
                        Int16 iNumNodesInArc = binMap.ReadInt16();
                        dPoint dPt = new dPoint(binMap);

                        // Nodes use the same encoding as arcs in area files: a start point, then
                        // Int16 deltas in hundredths of a unit.
                        Point[] ptArray = new Point[iNumNodesInArc];
                        ptArray[0] = m2pix(dPt);

                        for (Int16 i = 1; i < iNumNodesInArc; i++)
                        {
                            double dMPointX = binMap.ReadInt16();
                            double dMPointY = binMap.ReadInt16();
                            dPt.dX = dPt.dX + dMPointX / 100;
                            dPt.dY = dPt.dY + dMPointY / 100;
                            ptArray[i] = m2pix(dPt);
                        }
                        //can we display here as we can zap it if outside the window
                        //BEWARE of the additional header on the fence feature
                        //and some corner cases in the definitive map
                        if ((mmHead.inxFeatureCode == 254) ||
                            (mmHead.inxFeatureCode == 255) ||
                            (mmHead.inxFeatureCode == 6))
                        {
                            //not displayable arc features
                            bSkipPolygon = true;
                        }

                        // Feature codes 254, 255 and 6 are read in full but never drawn, which
                        // keeps the stream aligned.
                        if (bSkipPolygon == false)
                        {           
                            // Off-screen polylines are tested only after decoding, because the
                            // stream has to be read through in any case.
                            if (isPolylineOnScreen(ptArray, iNumNodesInArc))
                            {
                                if (iNumNodesInArc > 1)
                                {
                                //if surpress polygon change the fill type
                                    if (_myOverlayStyles.Count > 0)
                                    {
                                        
                                        // Theme 255 polylines can be filled as well as outlined,
                                        // using the .COL style for their make: values of 32 or
                                        // more drop 32, then values above 0 drop 1. Example: make
                                        // 35 becomes 3, then 2, selecting the third .COL line;
                                        // makes 0 and 1 both select the first. Only styles with
                                        // bForceFill are filled, and indexes past the end of the
                                        // list are ignored.
                                        if (mmHead.inxTheme == 255)
                                         {
                                            //large area features draw the styles backgorund
                                            if (mmHead.inxMake >= 32)
                                                mmHead.inxMake -= 32; //its ready for squaring

                                            if (mmHead.inxMake  > 0)
                                            mmHead.inxMake -= 1;//zero base it
                                            if (mmHead.inxMake< _myOverlayStyles.Count)
                                            {
                                                if (_myOverlayStyles[mmHead.inxMake].bForceFill == true)
                                                    g.FillPolygon(
                                                    new SolidBrush(_myOverlayStyles[mmHead.inxMake].cColor),
                                                     ptArray);
                                            }

                                        }
                       
                                    }
                                    g.DrawLines(myPen, ptArray);
                                }
                                else if (iNumNodesInArc == 1) //special symbols
                                {

                                    // A single-node polyline draws the overlay symbol in the pen's
                                    // colour.
                                    DrawVectorSymbol(g,ptArray[0],iSym, myPen.Color);
                            
                            
                                    //draw special symbols or just skip
                                }
                            }
                        }
                        break;

                    case 5:
                        //polyline textured
                        //skip this lot
                        Int16 iNumNodesInArcT = binMap.ReadInt16();

                        // skip the coord index
                        long offsetT = 16 + (4 * (iNumNodesInArcT - 1));
                        // Skips the type 5 payload without drawing it: 16 bytes, plus 4 bytes for
                        // each node after the first. Example: 5 nodes skip 16 + 16 = 32 bytes.
                        binMap.BaseStream.Seek(offsetT, SeekOrigin.Current);

                        break;

                    // For any other entity type only the header is consumed here.
                    default:
                        break;
                }
            }

            binMap.Close();
 
        }


        private void DrawIndividualMasterMapTextFile(Graphics g, string sMMfile, dPoint winMin, dPoint winMax)
        {

        }
        /// <summary>
        /// Resets the three filters, then derives them from _dScale (map units per pixel). At 2.0
        /// only road-side areas are filled; at 0.75 themes 3 and 4; at 0.3 every theme with
        /// outlines. At 0.1 line files are also drawn when bRealOS is set, and area outlines are
        /// dropped. Scales from 0.25 to 0.5 set no flag.
        /// </summary>
        private void SetRedrawStyles()
        {

            bool bUseAutoStyle = true;
            //always clear out the stuff we need to
            _bRoadSideOnly = false;
            _bRoadAndBuildOnly = false;
            _bFullLineWork = false;

            if (bUseAutoStyle)
            {
                if (_dScale > 1.0)
                {
                    _bRoadSideOnly = true;
                }
                else if (_dScale > 0.5)
                    _bRoadAndBuildOnly = true;

                //big change
                if (_dScale < 0.25)
                {
                    _bFullLineWork = true;

                }


            }
        }
        //Open an individual master map file
        ///---------------------------------------------------------
        ///Function	:	DrawIndividualMasterMapFile()
        ///Args	:	(Graphics g, string sBAG,string sMMfile, dPoint winMin, dPoint winMax)
        ///Description	:	Draws an individual tile applying any styles
        ///---------------------------------------------------------
        private void DrawIndividualMasterMapFile(Graphics g, string sBAG, string sMMfile, dPoint winMin, dPoint winMax)
        {
            // Filters are recomputed for every tile from the current scale, so they follow the
            // view set in DrawVectorOverlay.
            SetRedrawStyles();
            //open the file
            bool bRealOS = false;
            string sTempMStore = ExtractFromBAG(sBAG, sMMfile);
            // The source flag comes from a case-sensitive substring check on the BAG path.
            if (sBAG.Contains("MasterMap")|| sBAG.Contains("Mapping"))
                {
                bRealOS = true;
                }
            if (sTempMStore == "")
                return;

            //special range and spatial range cutting for files created in this app

            if (sTempMStore.IndexOf("A.PMM") > 0)
            {

                // The tile kind comes from the cached path: names containing A.PMM are area files
                // and names containing L.PMM are line files. The match is case-sensitive, and any
                // other name draws nothing.
                DrawIndividualMasterMapAreaFile(g, sBAG, sTempMStore, winMin, winMax);
            }

            if (sTempMStore.IndexOf("L.PMM") > 0)
            {
                DrawIndividualMasterMapLineFile(g, sTempMStore, winMin, winMax, bRealOS);

            }

        }

        ///---------------------------------------------------------
        ///Function	:	LoadOverlayStyles()
        ///Args	:	string sGRP
        ///Description	:	Loads a local overlay style file
        ///---------------------------------------------------------
        void LoadOverlayStyles(string sGRP)
        {
            // The list is cleared first, so a group without a .COL file keeps no styles from a
            // previous group. The file sits beside the group with its extension swapped, so
            // roads.GRP gives roads.COL.
            _myOverlayStyles.Clear();
            string sColPath = System.IO.Path.ChangeExtension(sGRP, "COL");
             if (System.IO.File.Exists(sColPath) == false)
                return;

            System.IO.StreamReader sr = new StreamReader(sColPath);
            while (sr.Peek() != -1)
            {
                string readLine = sr.ReadLine();
                if (readLine != null)
                {
                    string[] words = readLine.Split(',');
                    mmDrawingStyle oneDStyle = new mmDrawingStyle();
                    // A line needs at least five fields: fill flag ('1' means fill), red, green,
                    // blue, symbol. Shorter lines are ignored. Colour values outside 0 to 255 or
                    // non-numeric fields throw from Color.FromArgb or Convert.
                    if (words.Length > 4)
                    {
                        if (words[0] == "1")
                            oneDStyle.bForceFill = true;
                        else
                            oneDStyle.bForceFill = false;


                        oneDStyle.cColor = Color.FromArgb(Convert.ToInt32(words[1]), Convert.ToInt32(words[2]), Convert.ToInt32(words[3]));
                        oneDStyle.iSym = Convert.ToInt16(words[4]);
                        // List order matters, because line files index it by the adjusted make
                        // value.
                        _myOverlayStyles.Add(oneDStyle);
                    }
                }
            }
            sr.Close();

        }


        #endregion//local functions
        #region "public functions"
        //******PUBLIC VERSION*******


        //**********************************************************************************
        //OPEN A GROUP FILE AND RENDER ALL THEIR INSTANCES TO THE BITMAP
        //**********************************************************************************
        ///---------------------------------------------------------
        ///Function	:	DrawVectorOverlay()
        ///Args	:	(Bitmap bmp, string sGRP, double dX, double dY, double dScale, bool bMaster)
        ///Description	:	Renders the group onto the bitmap. PUblic Declaration
        ///---------------------------------------------------------
        public void DrawVectorOverlay(Bitmap bmp, string sGRP, double dX, double dY, double dScale, bool bMaster)
        {
            // Sets the view fields every helper relies on; nested calls set the same values again.
            _winPixSize.X = bmp.Width;
            _winPixSize.Y = bmp.Height;

            _dCen.dX = dX;
            _dCen.dY = dY;
            _dScale = dScale;

            // Window extents in map units. The half size uses integer division first, so a width
            // of 801 at scale 0.5 gives 400 * 0.5 = 200 units on each side of dX.
            dPoint winMin = new dPoint(dX - ((_winPixSize.X / 2) * dScale), dY - (_winPixSize.Y / 2) * dScale);
            dPoint winMax = new dPoint(dX + ((_winPixSize.X / 2) * dScale), dY + (_winPixSize.Y / 2) * dScale);

            FileStream fsGRP = new FileStream(sGRP, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            BinaryReader binGRP = new BinaryReader(fsGRP);
            // Loaded before the window test. Nested group calls reload this shared list, so after
            // one returns, the rest of this group uses the nested group's styles.
            LoadOverlayStyles(sGRP);


            if (isGroupInWindow(binGRP, winMin, winMax) == false)
            {
                binGRP.Close();
                return;
            }

            //open the BAG file which shares the same name
            string sBAG = sGRP.Replace(".GRP", ".BAG");

            // sBAG above comes from a case-sensitive replacement of every '.GRP' in the path, so a
            // lower-case extension leaves it equal to the group path.
            using (Graphics gBuffer = Graphics.FromImage(bmp))
            {
                // Only the top-level call clears the bitmap; nested groups draw over the same
                // image.
                if (bMaster)
                {
                    gBuffer.Clear(Color.FromArgb(250,255,250));
                }

                while (true)
                {
                    pmpGroup mapGrp = new pmpGroup(binGRP);

						// Type 99 ends the group file. Records are drawn in file order, so later
						// records paint over earlier ones.
						if(mapGrp.GRPtype == 99) break;
                    // Applies the same strict overlap test as isGroupInWindow to each record.
                    if (mapGrp.dptMax.dX > winMin.dX)
                    if (mapGrp.dptMin.dX < winMax.dX)
                        if (mapGrp.dptMax.dY > winMin.dY)
                            if (mapGrp.dptMin.dY < winMax.dY)
                            {
                                if(_bAbortRedraw)
                                {
                                    DrawGRPExtents(gBuffer, mapGrp);                                
                                }

                                if (mapGrp.GRPtype == 5)
                                {
                                    // A type 5 record names a tile inside this group's BAG.
                                    DrawIndividualMasterMapFile(gBuffer, sBAG, mapGrp.sName, winMin, winMax);
                                }
                                // A type 6 record names a nested group in a subfolder of the same
                                // name: maps\top.GRP with roads.GRP opens maps\roads\roads.GRP. It
                                // is drawn recursively onto the same bitmap without clearing it.
                                if (mapGrp.GRPtype == 6)
                                {

                                    //we need to draw a new group file
                                    string sPath = Path.Combine(System.IO.Path.GetDirectoryName(sGRP), mapGrp.sName.Replace(".GRP", ""), mapGrp.sName);

                                    DrawVectorOverlay(bmp, sPath, dX, dY, dScale,false);


                                }
                            }

                }
            }
            binGRP.Close();
        }
        //******PUBLIC VERSION*******
        public static bool GetOverlayExtents(string sGRP, ref double dLLx, ref double dLLy, ref double dURx, ref double dURy)
        {

            // Reports the first group record's box as the overlay extents, lower-left then
            // upper-right. Any failure to open or read returns false and leaves the ref values
            // unchanged, because they are assigned only after the read.
            try
            {
                FileStream fsGRP = new FileStream(sGRP, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                BinaryReader binGRP = new BinaryReader(fsGRP);

                binGRP.BaseStream.Seek(0, SeekOrigin.Begin);
                //read the first GRP
                pmpGroup grpGRP = new pmpGroup(binGRP);
                binGRP.Close();

                dLLx = grpGRP.dptMin.dX;
                dLLy = grpGRP.dptMin.dY;
                dURx = grpGRP.dptMax.dX;
                dURy = grpGRP.dptMax.dY;

            }
            catch
            {

                return false;
            }
            return true;

        }
        #endregion

}

}

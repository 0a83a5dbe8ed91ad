namespace EnhancedMetafile
{
    using System;
    using System.Drawing;

    /// <summary>
    /// Record type numbers of the Enhanced Metafile format. Both hex and decimal literals are used,
    /// so look up values by name rather than by reading their order.
    /// </summary>
    public enum MetaChunkType
    {
        /// <summary>
        /// The header is record 1 and must come first in a metafile.
        /// </summary>
        EMR_HEADER = 1,
        /// <summary>
        /// The end-of-file record closes the record stream.
        /// </summary>
        EMR_EOF = 14,
        /// <summary>
        /// The clipping records that follow set or change the clip region.
        /// </summary>
        EMR_OFFSETCLIPRGN = 26,
        EMR_SETMETARGN = 0x1c,
        EMR_EXCLUDECLIPRECT = 0x1d,
        EMR_INTERSECTCLIPRECT = 30,
        EMR_SELECTCLIPPATH = 0x43,
        EMR_EXTSELECTCLIPRGN = 0x4b,
        /// <summary>
        /// The bit-block transfer records carry bitmap data.
        /// </summary>
        EMR_BITBLT = 0x4c,
        EMR_STRETCHBLT = 0x4d,
        EMR_MASKBLT = 0x4e,
        EMR_PLGBLT = 0x4f,
        EMR_SETDIBITSTODEVICE = 80,
        EMR_STRETCHDIBITS = 0x51,
        EMR_ALPHABLEND = 0x72,
        EMR_TRANSPARENTBLT = 0x74,
        /// <summary>
        /// Drawing records with 32-bit coordinates.
        /// </summary>
        EMR_POLYBEZIER = 2,
        EMR_POLYGON = 3,
        EMR_POLYBEZIERTO = 5,
        EMR_POLYLINETO = 6,
        EMR_POLYPOLYLINE = 7,
        EMR_POLYPOLYGON = 8,
        EMR_SETPIXELV = 15,
        EMR_ANGLEARC = 0x29,
        EMR_ELLIPSE = 0x2a,
        EMR_RECTANGLE = 0x2b,
        EMR_ROUNDRECT = 0x2c,
        EMR_ARC = 0x2d,
        EMR_CHORD = 0x2e,
        EMR_PIE = 0x2f,
        EMR_EXTFLOODFILL = 0x35,
        EMR_LINETO = 0x36,
        EMR_ARCTO = 0x37,
        EMR_POLYDRAW = 0x38,
        EMR_FILLPATH = 0x3e,
        EMR_STROKEANDFILLPATH = 0x3f,
        EMR_STROKEPATH = 0x40,
        EMR_FILLRGN = 0x47,
        EMR_FRAMERGN = 0x48,
        EMR_PAINTRGN = 0x4a,
        EMR_EXTTEXTOUTA = 0x53,
        EMR_EXTTEXTOUTW = 0x54,
        /// <summary>
        /// The records ending in 16 store coordinates as 16-bit values.
        /// </summary>
        EMR_POLYBEZIER16 = 0x55,
        EMR_POLYGON16 = 0x56,
        EMR_POLYLINE16 = 0x57,
        EMR_POLYBEZIERTO16 = 0x58,
        EMR_POLYLINETO16 = 0x59,
        EMR_POLYPOLYLINE16 = 90,
        EMR_POLYPOLYGON16 = 0x5b,
        EMR_POLYDRAW16 = 0x5c,
        EMR_POLYTEXTOUTA = 0x60,
        EMR_POLYTEXTOUTW = 0x61,
        EMR_SMALLTEXTOUT = 0x6c,
        EMR_GRADIENTFILL = 0x76,
        /// <summary>
        /// Object-creation records add pens, brushes, fonts and palettes to the object table.
        /// </summary>
        EMR_CREATEMONOBRUSH = 0x5d,
        EMR_CREATEDIBPATTERNBRUSHPT = 0x5e,
        EMR_EXTCREATEPEN = 0x5f,
        EMR_CREATECOLORSPACEW = 0x7a,
        EMR_CREATEPEN = 0x26,
        EMR_CREATEBRUSHINDIRECT = 0x27,
        EMR_CREATEPALETTE = 0x31,
        EMR_EXTCREATEFONTINDIRECTW = 0x52,
        EMR_CREATECOLORSPACE = 0x63,
        /// <summary>
        /// Select and delete records refer to objects by their table index.
        /// </summary>
        EMR_SELECTOBJECT = 0x25,
        EMR_DELETEOBJECT = 40,
        EMR_SELECTPALETTE = 0x30,
        EMR_SETPALETTEENTRIES = 50,
        EMR_RESIZEPALETTE = 0x33,
        EMR_SETCOLORSPACE = 0x64,
        EMR_DELETECOLORSPACE = 0x65,
        EMR_COLORCORRECTPALETTE = 0x6f,
        /// <summary>
        /// Records that change device-context state such as mapping, colors and modes.
        /// </summary>
        EMR_SETWINDOWORGEX = 10,
        EMR_SETVIEWPORTEXTEX = 11,
        EMR_SETVIEWPORTORGEX = 12,
        EMR_SETBRUSHORGEX = 13,
        EMR_SETCOLORADJUSTMENT = 0x17,
        EMR_MOVETOEX = 0x1b,
        EMR_SCALEVIEWPORTEXTEX = 0x1f,
        EMR_SETWINDOWEXTEX = 9,
        EMR_SETMAPPERFLAGS = 0x10,
        EMR_SETMAPMODE = 0x11,
        EMR_SETBKMODE = 0x12,
        EMR_SETPOLYFILLMODE = 0x13,
        EMR_SETROP2 = 20,
        EMR_SETSTRETCHBLTMODE = 0x15,
        EMR_SETTEXTALIGN = 0x16,
        EMR_SETTEXTCOLOR = 0x18,
        EMR_SETBKCOLOR = 0x19,
        EMR_SCALEWINDOWEXTEX = 0x20,
        /// <summary>
        /// Save and restore records push and pop the device-context state.
        /// </summary>
        EMR_SAVEDC = 0x21,
        EMR_RESTOREDC = 0x22,
        EMR_REALIZEPALETTE = 0x34,
        EMR_SETARCDIRECTION = 0x39,
        EMR_SETMITERLIMIT = 0x3a,
        EMR_INVERTRGN = 0x49,
        EMR_SETICMMODE = 0x62,
        EMR_PIXELFORMAT = 0x68,
        EMR_FORCEUFIMAPPING = 0x6d,
        EMR_SETICMPROFILEA = 0x70,
        EMR_SETICMPROFILEW = 0x71,
        EMR_SETLAYOUT = 0x73,
        EMR_SETLINKEDUFIS = 0x77,
        EMR_SETTEXTJUSTIFICATION = 120,
        EMR_COLORMATCHTOTARGETW = 0x79,
        /// <summary>
        /// Transform records change the world-to-page mapping.
        /// </summary>
        EMR_SETWORLDTRANSFORM = 0x23,
        EMR_MODIFYWORLDTRANSFORM = 0x24,
        /// <summary>
        /// The comment record carries data that does not draw anything.
        /// </summary>
        EMR_GDICOMMENT = 70
    }

    /// <summary>
    /// Style bits are combined with '|'. The low bits hold the line style, 0x0F00 the end cap,
    /// 0xF000 the join and 0xF0000 the pen type. Several members equal 0, so they cannot be
    /// detected with a bitwise test; compare the masked field instead.
    /// </summary>
    [Flags]
    public enum PenStyle : int
    {
        /// <summary>
        /// Cosmetic pen.
        /// </summary>
        PS_COSMETIC = 0x00000000,
        /// <summary>
        /// End caps are round.
        /// </summary>
        PS_ENDCAP_ROUND = 0x00000000,
        /// <summary>
        /// Joins are round.
        /// </summary>
        PS_JOIN_ROUND = 0x00000000,
        /// <summary>
        /// Pen is solid.
        /// </summary>
        PS_SOLID = 0x00000000,
        /// <summary>
        /// Pen is dashed.
        /// </summary>
        PS_DASH = 0x00000001,
        /// <summary>
        /// Pen is dotted.
        /// </summary>
        PS_DOT = 0x00000002,
        /// <summary>
        /// Pen has alternating dashes and dots.
        /// </summary>
        PS_DASHDOT = 0x00000003,
        /// <summary>
        /// Pen has alternating dashes and double dots.
        /// </summary>
        PS_DASHDOTDOT = 0x00000004,
        /// <summary>
        /// Pen is invisible.
        /// </summary>
        PS_NULL = 0x00000005,
        /// <summary>
        /// Pen is solid. When this pen is used in any GDI drawing function
        /// that takes a bounding rectangle, the dimensions of the figure are
        /// shrunk so that it fits entirely in the bounding rectangle.
        /// </summary>
        PS_INSIDEFRAME = 0x00000006,
        /// <summary>
        /// Pen uses a styling array supplied by the user.
        /// </summary>
        PS_USERSTYLE = 0x00000007,
        /// <summary>
        /// Pen sets every other pixel (this style is applicable only for
        /// cosmetic pens).
        /// </summary>
        PS_ALTERNATE = 0x00000008,
        /// <summary>
        /// End caps are square.
        /// </summary>
        PS_ENDCAP_SQUARE = 0x00000100,
        /// <summary>
        /// End caps are flat.
        /// </summary>
        PS_ENDCAP_FLAT = 0x00000200,
        /// <summary>
        /// Joins are beveled.
        /// </summary>
        PS_JOIN_BEVEL = 0x00001000,
        /// <summary>
        /// Joins are mitered when they are within the current limit set by
        /// the SetMiterLimit function. If it exceeds this limit, the join is
        /// beveled.
        /// </summary>
        PS_JOIN_MITER = 0x00002000,
        /// <summary>
        /// Pen is geometric.
        /// </summary>
        PS_GEOMETRIC = 0x00010000
    }

    /// <summary>
    /// The StockObject enumeration type is used for the GetStockObject Win32 function.
    /// </summary>
    public enum StockObject : uint
    {
        /// <summary>
        /// White brush.
        /// </summary>
        WHITE_BRUSH = 0x80000000,

        /// <summary>
        /// Light gray brush.
        /// </summary>
        LTGRAY_BRUSH = 0x80000001,

        /// <summary>
        /// Gray brush.
        /// </summary>
        GRAY_BRUSH = 0x80000002,

        /// <summary>
        /// Dark gray brush.
        /// </summary>
        DKGRAY_BRUSH = 0x80000003,

        /// <summary>
        /// Black brush.
        /// </summary>
        BLACK_BRUSH = 0x80000004,

        /// <summary>
        /// Null brush (equivalent to HOLLOW_BRUSH).
        /// </summary>
        NULL_BRUSH = 0x80000005,

        /// <summary>
        /// White pen.
        /// </summary>
        WHITE_PEN = 0x80000006,

        /// <summary>
        /// Black pen.
        /// </summary>
        BLACK_PEN = 0x80000007,

        /// <summary>
        /// Null pen.
        /// </summary>
        NULL_PEN = 0x80000008,

        /// <summary>
        /// OEM dependent fixed-pitch (monospace) font.
        /// </summary>
        OEM_FIXED_FONT = 0x8000000A,

        /// <summary>
        /// Windows fixed-pitch (monospace) system font.
        /// </summary>
        ANSI_FIXED_FONT = 0x8000000B,

        /// <summary>
        /// Windows variable-pitch (proportional space) system font.
        /// </summary>
        ANSI_VAR_FONT = 0x8000000C,

        /// <summary>
        /// System font. By default, Windows uses the system font to draw
        /// menus, dialog box controls, and text. Windows versions 3.0
        /// and earlier use the system font as the window-title and
        /// menu font.
        /// </summary>
        SYSTEM_FONT = 0x8000000D,

        /// <summary>
        /// Device-dependent font.
        /// </summary>
        DEVICE_DEFAULT_FONT = 0x8000000E,

        /// <summary>
        /// Default palette. This palette consists of the static colors in the
        /// system palette.
        /// </summary>
        DEFAULT_PALETTE = 0x8000000F,

        /// <summary>
        /// Fixed-pitch system font.
        /// </summary>
        SYSTEM_FIXED_FONT = 0x80000010,

        /// <summary>
        /// Default font for user interface objects such as menus and dialog
        /// boxes.
        /// </summary>
        DEFAULT_GUI_FONT = 0x80000011,

        /// <summary>
        /// Brush is set to the desktop color.
        /// </summary>
        DC_BRUSH = 0x80000012,

        /// <summary>
        /// Pen color is set to the desktop color.
        /// </summary>
        DC_PEN = 0x80000013
    }
}

/*
 * Reads EXIF metadata from a System.Drawing image. The orientation tag becomes a RotateFlipType
 * that can be applied to the image in place. The GPS latitude and longitude tags become signed
 * decimal degrees. GetExifGps calls ExifGpsToDouble once per axis, and ExifGpsToDouble fetches the
 * position and reference tags through GetPropertyItem. Any exception during that parsing is
 * swallowed and reported as false.
 */
using System;
using System.Drawing;
using System.Linq;

namespace Renvaren.UI
{
    public static class BitmapExtenstions
    {
        public static RotateFlipType GetExifRotation(this System.Drawing.Image bmp)
        {
            // Stays RotateNoneFlipNone when the image has no orientation tag, when the tag is not
            // a SHORT, or when its value is 1 or outside 1 to 8.
            var transform = RotateFlipType.RotateNoneFlipNone;
            var exif = bmp.PropertyItems;
            if (exif != null)
            {
                var rotation = exif.FirstOrDefault(p => p.Id == 274); // Orientation
                if (rotation != null && rotation.Type == 3) //SHORT
                {
                    var value = rotation.Value[0];
                    // Each case maps an EXIF orientation value to the transform that turns the
                    // image upright. For example, 6 maps to Rotate90FlipNone, a 90 degree
                    // clockwise turn.
                    switch (value)
                    {
                        case 1: break; //normal
                        case 2: transform = RotateFlipType.RotateNoneFlipX; break;
                        case 3: transform = RotateFlipType.Rotate180FlipNone; break;
                        case 4: transform = RotateFlipType.Rotate180FlipX; break;
                        case 5: transform = RotateFlipType.Rotate90FlipX; break;
                        case 6: transform = RotateFlipType.Rotate90FlipNone; break;
                        case 7: transform = RotateFlipType.Rotate270FlipX; break;
                        case 8: transform = RotateFlipType.Rotate270FlipNone; break;
                    }
                }
            }

            return transform;
        }

        public static void ApplyExifRotation(this System.Drawing.Image bmp)
        {
            var flip = GetExifRotation(bmp);
            // The identity transform is skipped. Otherwise RotateFlip changes bmp itself, and the
            // 90 and 270 degree cases swap its width and height.
            if (flip != RotateFlipType.RotateNoneFlipNone)
            {
                bmp.RotateFlip(flip);
            }
        }

        public static bool GetExifGps(this System.Drawing.Image bmp, out double latitude, out double longitude)
        {
            latitude = 0;
            longitude = 0;
            try
            {
                // Tags 2 and 1 are the GPS latitude and its N/S reference; tags 4 and 3 are the
                // longitude and its E/W reference. Longitude is read only if latitude succeeded,
                // so on a false result latitude may already hold a parsed value.
                if (ExifGpsToDouble(bmp, 2, 1, out latitude) &&
                    ExifGpsToDouble(bmp, 4, 3, out longitude))
                {
                    return true;
                }
            }
            catch
            {
            }
            // Reached when a tag is missing, or when parsing threw, for example because a value
            // array was shorter than the 24 bytes read.
            return false;
        }
        private static bool ExifGpsToDouble(System.Drawing.Image bmp, int positionPropertyIndex, int positionOrientationIndex, out double coorditate)
        {
            coorditate = 0;
            var positionProp = GetPropertyItem(bmp, positionPropertyIndex);
            var orientationProp = GetPropertyItem(bmp, positionOrientationIndex);
            if (positionProp == null || orientationProp == null)
            {
                return false;
            }

            // The position is three EXIF RATIONALs, each a 32-bit numerator followed by a 32-bit
            // denominator, at byte offsets 0, 8 and 16.
            var degrees = BitConverter.ToUInt32(positionProp.Value, 0);
            var division = BitConverter.ToUInt32(positionProp.Value, 4);
            var degDouble = (double)degrees / (double)division;

            var minutes = BitConverter.ToUInt32(positionProp.Value, 8);
            var minDivision = BitConverter.ToUInt32(positionProp.Value, 12);
            var minDouble = (double)minutes / (double)minDivision;

            var seconds = BitConverter.ToUInt32(positionProp.Value, 16);
            var secDivision = BitConverter.ToUInt32(positionProp.Value, 20);
            var secDouble = (double)seconds / (double)secDivision;

            // Example: 51/1, 30/1 and 2580/100 give 51 + 30/60 + 25.8/3600, about 51.50717.
            coorditate = degDouble + (minDouble / 60) + (secDouble / 3600);

            var orientation = System.Text.Encoding.ASCII.GetString(new byte[] { orientationProp.Value[0] });
            // South and west references make the coordinate negative, so 51.50717 with reference S
            // becomes -51.50717.
            if (orientation == "S" || orientation == "W")
            {
                coorditate = -coorditate;
            }

            return true;
        }

        private static System.Drawing.Imaging.PropertyItem GetPropertyItem(System.Drawing.Image bmp, int propIndex)
        {
            var exif = bmp.PropertyItems;
            if (exif != null)
            {
                foreach (var prop in exif)
                {
                    // Returns the first item with the given tag id, or null when none matches or
                    // the image has no property items.
                    if (prop.Id == propIndex)
                    {
                        return prop;
                    }
                }
            }
            return null;
        }
    }
}

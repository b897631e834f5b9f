/*
 * Turns signature data read from the terminal into a black-on-white bitmap. Render fetches the
 * data by joining a counted run of terminal variables. It parses the ASCII bytes into points with
 * pen-lift markers and a bounding box, shifts the points so the box starts at (0,0), and draws
 * lines between consecutive points. Empty or unreadable data passes through every step as an empty
 * stroke set and ends as a 1x1 bitmap.
 */
using System;
using System.Text;
using System.Drawing;
using IngenicoLibrary;

using Log = Common.Log.Log;
namespace Codec
{
    internal class SignatureRenderer
    {
        /// <summary>
        /// Source of the terminal variables that ReadSignatureData joins; set once in the
        /// constructor.
        /// </summary>
        private readonly TerminalLibrary terminalLibrary;

        // Constructor
        public SignatureRenderer(TerminalLibrary library)
        {
            terminalLibrary = library;
        }

        // Reads the signature data from the terminal and draws it as a bitmap
        public Bitmap Render()
        {
            // The order matters: DrawBitmap sizes the bitmap from Bounds.Width() and Height(),
            // which give the stroke span only after Normalize has rewritten the bounds.
            SignatureStrokes imageStroke = ParseStrokes(this.ReadSignatureData());
            Normalize(ref imageStroke);

            return DrawBitmap(imageStroke);
        }

        // Parsed signature strokes
        private sealed class SignatureStrokes
        {
            /// <summary>
            /// Number of entries in Points, pen-lift markers included; 0 means no signature, and
            /// then Points and Bounds stay null.
            /// </summary>
            private int pointCount;
            /// <summary>
            /// Points in drawing order; an entry of (-1, -1) is a pen lift, and the next real point
            /// starts a new stroke.
            /// </summary>
            private Point[] points;
            private StrokeBounds bounds;

            public int PointCount
            {
                get { return pointCount; }
                set { pointCount = value; }
            }

            public Point[] Points
            {
                get { return points; }
                set { points = value; }
            }

            public StrokeBounds Bounds
            {
                get { return bounds; }
                set { bounds = value; }
            }
        }

        // Bounding box of a SignatureStrokes structure
        private sealed class StrokeBounds
        {
            private int minX;
            private int minY;
            private int maxX;
            private int maxY;

            public int MinX
            {
                get { return minX; }
                set { minX = value; }
            }

            public int MinY
            {
                get { return minY; }
                set { minY = value; }
            }

            public int MaxX
            {
                get { return maxX; }
                set { maxX = value; }
            }

            public int MaxY
            {
                get { return maxY; }
                set { maxY = value; }
            }

            /// <summary>
            /// Abs returns the span whichever of the two values is larger.
            /// </summary>
            public int Width() { return Math.Abs(MinX - MaxX); }
            public int Height() { return Math.Abs(MinY - MaxY); }
        }

        // Converts a string to a unique image
        private static SignatureStrokes ParseStrokes(string data)
        {
            // Empty input returns a set with PointCount 0, which Normalize and DrawBitmap check
            // before reading Points or Bounds.
            if (data.Length == 0)
            {
                return new SignatureStrokes();
            }

            byte[] bytes = Encoding.ASCII.GetBytes(data);
            int length = bytes.Length;
            Point[] parsed = new Point[length];
            int minX = int.MaxValue;
            int maxX = int.MinValue;
            int minY = int.MaxValue;
            int maxY = int.MinValue;
            int x = 0;
            int y = 0;
            int index;
            int count = 0;


            // The set always opens with a pen lift, so DrawBitmap never draws a line from its (0,
            // 0) start to the first real point.
            parsed[count].X = -1;
            parsed[count].Y = -1;
            count++;
            for (index = 0; index < length; index++)
            {
                // Byte 112 is a pen lift: it adds a (-1, -1) marker and resets the running x and y
                // to 0.
                if (bytes[index] == 112)
                {
                    parsed[count].X = -1;
                    parsed[count].Y = -1;
                    count++;
                    x = 0;
                    y = 0;
                }
                else if ((bytes[index] >= 96) && (bytes[index] <= 111))
                {
                    // A lead byte from 96 to 111 starts a four-byte absolute point. Bits 2-3 of
                    // the lead give the top x bits and bits 0-1 the top y bits. The second and
                    // third bytes give the middle bits, and the fourth gives the low three bits of
                    // x (its bits 3-5) and of y (bits 0-2). Example: bytes 97, 33, 34, 41 give x =
                    // 0 | 8 | 1 = 9 and y = 512 | 16 | 1 = 529.
                    x = (((bytes[index] - 96) & 12) << 7) | ((bytes[index + 1] - 32) << 3) | (((bytes[index + 3] - 32) & 56) >> 3);
                    y = (((bytes[index] - 96) & 3) << 9) | ((bytes[index + 2] - 32) << 3) | ((bytes[index + 3] - 32) & 7);
                    // With the loop's own increment this moves past all four bytes.
                    index += 3;
                    parsed[count].X = x;
                    parsed[count].Y = y;
                    count++;
                    if (x < minX)
                    {
                        minX = x;
                    }
                    if (x > maxX)
                    {
                        maxX = x;
                    }
                    if (y < minY)
                    {
                        minY = y;
                    }
                    if (y > maxY)
                    {
                        maxY = y;
                    }
                }
                else
                {
                    // Any other byte starts a three-byte relative move: each delta is its own byte
                    // minus 32 shifted left by three, plus three bits of the third byte, and is
                    // added to the running x and y.
                    short deltaX = (short)(((bytes[index] - 32) << 3) | (((bytes[index + 2] - 32) & 56) >> 3));
                    // Shifting left then right by 7 in a 16-bit short sign-extends the low 9 bits,
                    // so 511 becomes -1 and 256 becomes -256, giving moves from -256 to 255.
                    deltaX = (short)((short)(deltaX << 7) >> 7);
                    index++;
                    short deltaY = (short)(((bytes[index] - 32) << 3) | ((bytes[index + 1] - 32) & 7));
                    deltaY = (short)((short)(deltaY << 7) >> 7);
                    // These two increments plus the loop's one move past the three bytes.
                    index++;
                    x += deltaX;
                    y += deltaY;
                    parsed[count].X = x;
                    parsed[count].Y = y;
                    count++;
                    if (x < minX)
                    {
                        minX = x;
                    }
                    if (x > maxX)
                    {
                        maxX = x;
                    }
                    if (y < minY)
                    {
                        minY = y;
                    }
                    if (y > maxY)
                    {
                        maxY = y;
                    }
                }
            }
            SignatureStrokes created = new SignatureStrokes();
            created.Points = new Point[count];
            var strokes = created;
            for (index = 0; index < count; index++)
            {
                strokes.Points[index].X = parsed[index].X;
                // Pen-lift markers keep -1; real points are mirrored vertically within minY..maxY,
                // so with minY 10 and maxY 50 a y of 12 becomes 48, flipping the y axis for the
                // bitmap.
                if (parsed[index].Y == -1)
                {
                    strokes.Points[index].Y = parsed[index].Y;
                }
                else
                {
                    strokes.Points[index].Y = minY + (maxY - parsed[index].Y);
                }
            }

            strokes.Bounds = new StrokeBounds();
            strokes.PointCount = count;
            strokes.Bounds.MinX = minX;
            strokes.Bounds.MinY = minY;
            // MaxX and MaxY store max + min, not the max; Normalize relies on this when it turns
            // them into the span.
            strokes.Bounds.MaxX = maxX + minX;
            strokes.Bounds.MaxY = maxY + minY;

            return strokes;
        }

        // Called to adjust the positions of the bounding box coordinates to better suit a bitmap 
        // Sets the top left corner to (0,0)
        private static void Normalize(ref SignatureStrokes strokes)
        {
            int offsetX;
            int offsetY;
            // An empty set has null Points and Bounds, so nothing is shifted.
            if (strokes.PointCount == 0)
            {
                return;
            }
            // For non-negative coordinates the stored max + min is never below the min, so the
            // offset is minX (and minY).
            offsetX = Math.Min(strokes.Bounds.MinX, strokes.Bounds.MaxX);
            offsetY = Math.Min(strokes.Bounds.MinY, strokes.Bounds.MaxY);
            for (int index = 0; index < strokes.PointCount; index++)
            {
                // Pen-lift markers must keep their -1 so DrawBitmap still recognizes them.
                if ((strokes.Points[index].X != -1) && (strokes.Points[index].Y != -1))
                {
                    strokes.Points[index].X -= offsetX;
                    strokes.Points[index].Y -= offsetY;
                }
            }
            var boundsX = strokes.Bounds;
            // Example: minX 10 and maxX 50 are stored as MinX 10 and MaxX 60 with offset 10, so
            // MaxX becomes 60 - (10 + 10) = 40, the width of strokes that now start at 0.
            boundsX.MaxX = boundsX.MaxX - (strokes.Bounds.MinX + offsetX);
            var boundsY = strokes.Bounds;
            boundsY.MaxY = boundsY.MaxY - (strokes.Bounds.MinY + offsetY);
            strokes.Bounds.MinX = 0;
            strokes.Bounds.MinY = 0;
        }

        // Converts uniqueness structure to a bitmap
        private static Bitmap DrawBitmap(SignatureStrokes strokes)
        {
            var height = 0;
            var index = 0;
            var roundedWidth = 0;
            var width = 0;
            if (strokes.PointCount == 0)
            {
                // No strokes yields a blank 1x1 bitmap, since Bitmap rejects a size of 0.
                return new Bitmap(1, 1);
            }
            // Both dimensions are rounded up to a multiple of 16, so a width of 33 becomes 48. A
            // span of 0 (a dot, or a straight horizontal or vertical line) gives 16, as the
            // Bitmap constructor needs a size above 0.
            roundedWidth = (strokes.Bounds.Width() / 16) * 16;
            height = (strokes.Bounds.Height() / 16) * 16;
            width = roundedWidth + ((strokes.Bounds.Width() % 16) > 0 || roundedWidth == 0 ? 16 : 0);
            height += (strokes.Bounds.Height() % 16) > 0 || height == 0 ? 16 : 0;
            Bitmap bitmap = new Bitmap(width, height);
            Graphics graphics = Graphics.FromImage(bitmap);
            Pen pen = new Pen(Color.Black);
            graphics.Clear(Color.White);
            // A real point is joined to the previous one unless a pen lift came between them;
            // after a lift the point only becomes the new start.
            bool penUp = false;
            Point previous = new Point(0, 0);
            for (index = 0; index < strokes.PointCount; index++)
            {
                if ((strokes.Points[index].X == -1) && (strokes.Points[index].Y == -1))
                {
                    penUp = true;
                }
                else
                {
                    if (!penUp)
                    {
                        graphics.DrawLine(pen, previous, strokes.Points[index]);
                    }

                    previous = strokes.Points[index];
                    penUp = false;
                }
            }
            // Pen and Graphics are released here; the bitmap is returned to the caller undisposed.
            graphics.Save();
            pen.Dispose();
            graphics.Dispose();
            return bitmap;
        }

        // Gets the unique string, from the terminal, from which we create a unique image. Returns a String.Empty if there is no data that could
        // generate a unique string.   
        private string ReadSignatureData()
        {
            string data = string.Empty;
            try
            {
                // Variable 712 holds how many variables from 700 upward carry data; an empty value
                // means no signature.
                string countText = terminalLibrary.GetTerminalVariable(string.Format(Localization.StringTable.CachedText861(), 712), false);
                if (countText == string.Empty)
                {
                    return string.Empty;
                }
                int lastVariable = 700 + int.Parse(countText);
                // A count above 12 would read past variable 711, so such data is dropped.
                if (lastVariable > 712)
                {
                    return string.Empty;
                }
                // A count of 3 joins variables 700, 701 and 702 in that order; a count of 0 or
                // less joins nothing and returns empty.
                for (int variable = 700; variable < lastVariable; variable++)
                {
                    data = data + terminalLibrary.GetTerminalVariable(string.Format(Localization.StringTable.CachedText861(), variable), false);
                }
            }
            catch (Exception ex)
            {
                // A failed read or a count that int.Parse rejects is logged and treated as no
                // signature, so Render still returns the 1x1 bitmap.
                data = string.Empty;
                Log.LogException(ex, Localization.StringTable.CachedText862());
            }
            return data;
        }
    }
}

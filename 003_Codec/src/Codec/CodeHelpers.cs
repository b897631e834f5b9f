using Localization;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;

namespace Codec
{
    /// <summary>
    /// Conversions used around the terminal integration: code-to-category lookups, hex and Base64
    /// encoding, track splitting and format detection. All members are static and keep no state.
    /// </summary>
    static class CodeHelpers
    {
        /// <summary>
        /// Each code is checked in turn, and the first equal string decides the result. Any code
        /// not listed, including null, becomes Level6.
        /// </summary>
        public static TierKind ToTier(string code)
        {
            if (code == StringTable.CachedText45())
                return TierKind.Level0;
            else if (code == StringTable.CachedText689())
                return TierKind.Level1;
            else if (code == StringTable.CachedText690())
                return TierKind.Level2;
            else if (code == StringTable.CachedText691())
                return TierKind.Level3;
            else if (code == StringTable.CachedText692())
                return TierKind.Level4;
            else if (code == StringTable.CachedText229())
                return TierKind.Level5;
            else
                return TierKind.Level6;
        }

        /// <summary>
        /// A code not listed, including null, maps to Class3, the same result as the fourth listed
        /// code. Callers cannot tell the two cases apart.
        /// </summary>
        public static ClassKind ToClass(string code)
        {
            if (code == StringTable.CachedText132())
                return ClassKind.Class0;
            else if (code == StringTable.CachedText693())
                return ClassKind.Class1;
            else if (code == StringTable.CachedText694())
                return ClassKind.Class2;
            else if (code == StringTable.CachedText695())
                return ClassKind.Class3;
            else if (code == StringTable.CachedText19())
                return ClassKind.Class4;
            else if (code == StringTable.CachedText696())
                return ClassKind.Class5;
            else
                return ClassKind.Class3;
        }

        /// <summary>
        /// A code not listed falls back to Size0, the same as the first listed code.
        /// </summary>
        public static SizeKind ToSize(string code)
        {
            if (code == StringTable.CachedText689())
                return SizeKind.Size0;
            else if (code == StringTable.CachedText690())
                return SizeKind.Size1;
            else if (code == StringTable.CachedText691())
                return SizeKind.Size2;
            else if (code == StringTable.CachedText692())
                return SizeKind.Size3;
            else
                return SizeKind.Size0;
        }

        /// <summary>
        /// Writes each byte as two hex characters using the chosen format string. The builder is
        /// sized for exactly 2*N characters. An empty array gives an empty string, and a null array
        /// throws.
        /// </summary>
        public static string BytesToHex(byte[] bytes, bool upperCase = false)
        {
            StringBuilder builder = new StringBuilder(bytes.Length * 2);
            foreach (byte value in bytes)
                builder.AppendFormat(upperCase ? StringTable.CachedText698() : StringTable.CachedText697(), value);

            return builder.ToString();
        }

        /// <summary>
        /// An odd-length string gives null instead of throwing. Callers must check for null.
        /// Non-hex pairs still throw FormatException from Convert.ToByte.
        /// </summary>
        public static byte[] HexToBytes(string hex)
        {
            if (hex.Length % 2 != 0)
                return null;

            byte[] bytes = new byte[hex.Length / 2];

            // Reads two characters per byte, so "0AFF" becomes { 0x0A, 0xFF }. An empty string
            // gives an empty array.
            for (int index = 0; index < hex.Length; index += 2)
            {
                string str = hex.Substring(index, 2);
                bytes[index / 2] = Convert.ToByte(str, 16);
            }

            return bytes;
        }

        /// <summary>
        /// A null image gives an empty string rather than throwing.
        /// </summary>
        public static string BitmapToBase64(Bitmap image)
        {
            if (image == null)
                return string.Empty;

            MemoryStream stream = new MemoryStream();

            // The image is always written as BMP, whatever format it was loaded from. The Base64
            // text is therefore BMP data.
            image.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);

            return Convert.ToBase64String(stream.ToArray());
        }

        /// <summary>
        /// Splits a '^'-separated track into card number, name and expiry. Returns false only when
        /// an exception is caught, for example on a null track. Missing or short fields simply stay
        /// empty, and the method still returns true.
        /// </summary>
        public static bool TryParseSegments(string track, out string cardNumber, out string firstName, out string lastName, out string expiry)
        {
            cardNumber = string.Empty;
            firstName = string.Empty;
            lastName = string.Empty;
            expiry = string.Empty;

            try
            {
                string[] parts = track.Split('^');

                int count = parts.Length;

                // The first two characters of the first field are skipped. A field of three
                // characters or fewer leaves cardNumber empty.
                if (count > 0 && parts[0].Length > 3)
                    cardNumber = parts[0].Substring(2).Trim();

                if (count > 1)
                {
                    // The name field is split as last name, then '/', then first name. Extra '/'
                    // parts are ignored.
                    string[] names = parts[1].Split('/');

                    if (names.Length > 0)
                        lastName = names[0].Trim();

                    if (names.Length > 1)
                        firstName = names[1].Trim();
                }

                // The expiry is the first four characters of the third field, in their original
                // order. For example "2512101" gives "2512". A field shorter than four characters
                // leaves expiry empty.
                if (count > 2 && parts[2].Length > 3)
                {
                    string second = parts[2].Substring(2, 2);
                    string first = parts[2].Substring(0, 2);

                    expiry = first + second;
                }

                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Same contract as TryParseSegments, for a track split on '='. Here only one leading
        /// character is dropped from the card number.
        /// </summary>
        public static bool TryParseKeyValue(string track, out string cardNumber, out string expiry)
        {
            cardNumber = string.Empty;
            expiry = string.Empty;

            try
            {
                string[] parts = track.Split('=');

                int count = parts.Length;

                if (count > 0 && parts[0].Length > 3)
                    cardNumber = parts[0].Substring(1).Trim();

                // The expiry is the first four characters after '=', in order. For example
                // "25121010" gives "2512".
                if (count > 1 && parts[1].Length > 3)
                {
                    string second = parts[1].Substring(2, 2);
                    string first = parts[1].Substring(0, 2);

                    expiry = first + second;
                }

                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Maps known codes to one of two results. Anything unmatched, including null or a length
        /// not listed, gets the same result as the first group. Codes are grouped first by length,
        /// then by one character, so a new code must go under both its length and the character at
        /// that position.
        /// </summary>
        public static string MapCode(string code)
        {
            // A null code gives a null length, matches no case and falls through to the default.
            switch (code?.Length)
            {
                case 14:
                    // Index 8 is always within range here because the length is 14. The same holds
                    // for 13 in length 16, 17 in length 18 and 8 in length 10.
                    switch (code[8])
                    {
                        case '0':
                            if (code == StringTable.CachedText699() || code == StringTable.CachedText700() || code == StringTable.CachedText701())
                                return StringTable.CachedText132();
                            else if (code == StringTable.CachedText702() || code == StringTable.CachedText703())
                                return StringTable.CachedText725();

                            break;
                        case '2':
                            if (code == StringTable.CachedText705())
                                return StringTable.CachedText132();
                            else if (code == StringTable.CachedText706())
                                return StringTable.CachedText725();
                            break;
                        case '3':
                            if (code == StringTable.CachedText709())
                                return StringTable.CachedText132();
                            break;
                        case '5':
                            if (code == StringTable.CachedText707())
                                return StringTable.CachedText132();
                            else if (code == StringTable.CachedText708())
                                return StringTable.CachedText725();
                            break;
                        case '6':
                            if (code == StringTable.CachedText710())
                                return StringTable.CachedText132();
                            break;
                        case '7':
                            if (code == StringTable.CachedText704())
                                return StringTable.CachedText132();
                            break;
                        case '9':
                            if (code == StringTable.CachedText711() || code == StringTable.CachedText712())
                                return StringTable.CachedText725();
                            break;
                    }
                    break;
                case 16:
                    switch (code[13])
                    {
                        case '0':
                            if (code == StringTable.CachedText713())
                                return StringTable.CachedText132();
                            else if (code == StringTable.CachedText714() || code == StringTable.CachedText715())
                                return StringTable.CachedText725();
                            break;
                        case '1':
                            if (code == StringTable.CachedText716())
                                return StringTable.CachedText132();
                            break;
                        case '4':
                            if (code == StringTable.CachedText717())
                                return StringTable.CachedText132();
                            break;
                        case '7':
                            if (code == StringTable.CachedText718())
                                return StringTable.CachedText132();
                            break;
                        case '8':
                            if (code == StringTable.CachedText719())
                                return StringTable.CachedText132();
                            break;
                    }
                    break;
                case 18:
                    switch (code[17])
                    {
                        case '3':
                            if (code == StringTable.CachedText720())
                                return StringTable.CachedText132();
                            break;
                        case '5':
                            if (code == StringTable.CachedText721())
                                return StringTable.CachedText132();
                            break;
                    }
                    break;
                case 10:
                    switch (code[8])
                    {
                        case '2':
                            if (code == StringTable.CachedText723())
                                return StringTable.CachedText132();
                            break;
                        case '9':
                            if (code == StringTable.CachedText724())
                                return StringTable.CachedText725();
                            break;
                    }
                    break;
                case 12:
                    if (code == StringTable.CachedText722())
                        return StringTable.CachedText132();
                    break;
            }

            return StringTable.CachedText132();
        }

        /// <summary>
        /// Chooses a format name from the first byte only. The array is passed by ref but is never
        /// replaced. It needs at least three bytes, even though only the first one is read.
        /// </summary>
        public static bool TryDetectFormat(ref byte[] data, out string format)
        {
            format = string.Empty;

            if (data == null)
                return false;

            if (data.Length < 3)
                return false;

            // Most pairs differ only by bit 0x40 (0x00/0x40, 0x01/0x41 and so on), so that bit
            // does not change the result. 0x1F additionally accepts 0x3F. Any other first byte
            // returns false with format left empty.
            switch (data[0])
            {
                case 0x00:
                case 0x40:
                    format = StringTable.CachedText726();
                    break;
                case 0x01:
                case 0x41:
                    format = StringTable.CachedText727();
                    break;
                case 0x02:
                case 0x42:
                    format = StringTable.CachedText728();
                    break;
                case 0x03:
                case 0x43:
                    format = StringTable.CachedText729();
                    break;
                case 0x04:
                case 0x44:
                    format = StringTable.CachedText727();
                    break;
                case 0x05:
                case 0x45:
                    format = StringTable.CachedText729();
                    break;
                case 0x1E:
                case 0x5E:
                    format = StringTable.CachedText54();
                    break;
                case 0x1F:
                case 0x3F:
                case 0x5F:
                    format = StringTable.CachedText726();
                    break;
                default:
                    return false;
            }

            return true;
        }

        public enum SizeKind
        {
            Size0 = 0,
            Size1 = 1,
            Size2 = 2,
            Size3 = 3,
        }

        public enum ClassKind
        {
            Class0 = 0,
            Class1 = 1,
            Class2 = 2,
            Class3 = 3,
            Class4 = 4,
            Class5 = 5,
        }

        public enum TierKind
        {
            Level0 = 0,
            Level1 = 1,
            Level2 = 2,
            Level3 = 3,
            Level4 = 4,
            Level5 = 5,
            Level6 = 6,
        }
    }
}

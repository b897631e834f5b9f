/*
 * Holds a table of 20 encoded UTF-8 strings that other code reads through numbered accessors. The
 * static constructor rewrites the whole byte array in place once. Each accessor then decodes its
 * own fixed slice on first use and caches it in DecodedStrings. Later calls return the cached
 * string without touching the bytes again. Reading EncodedBytes or DecodedStrings directly
 * bypasses this lazy caching.
 */
using System.Text;

namespace Strings
{
    [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    internal class StringTable
    {

        /// <summary>
        /// Holds the transformed bytes once the static constructor has run; every accessor reads
        /// its slice from here.
        /// </summary>
        internal static byte[] EncodedBytes;

        /// <summary>
        /// Cache indexed by accessor number; a null entry means that string has not been decoded
        /// yet.
        /// </summary>
        internal static string[] DecodedStrings;

        /// <summary>
        /// Decodes count bytes from offset as UTF-8 and stores the result at index before returning
        /// it. There is no lock, so two threads making a first call together may both decode, but
        /// they read the same fixed bytes and store equal strings.
        /// </summary>
        private static string Decode(int index, int offset, int count)
        {
            string value;
            value = System.Text.Encoding.UTF8.GetString(EncodedBytes, offset, count);
            DecodedStrings[index] = value;
            return value;
        }

        public static string GetString00()
        {
            // Slices are contiguous: each offset is the previous offset plus its count, for
            // example 0 + 25 = 25 for GetString01 and 25 + 26 = 51 for GetString02, so no two
            // accessors share bytes.
            return DecodedStrings[0] ?? Decode(0, 0, 25);
        }

        public static string GetString01()
        {
            return DecodedStrings[1] ?? Decode(1, 25, 26);
        }

        public static string GetString02()
        {
            return DecodedStrings[2] ?? Decode(2, 51, 52);
        }

        public static string GetString03()
        {
            return DecodedStrings[3] ?? Decode(3, 103, 33);
        }

        public static string GetString04()
        {
            return DecodedStrings[4] ?? Decode(4, 136, 24);
        }

        public static string GetString05()
        {
            return DecodedStrings[5] ?? Decode(5, 160, 21);
        }

        public static string GetString06()
        {
            return DecodedStrings[6] ?? Decode(6, 181, 73);
        }

        public static string GetString07()
        {
            return DecodedStrings[7] ?? Decode(7, 254, 28);
        }

        public static string GetString08()
        {
            return DecodedStrings[8] ?? Decode(8, 282, 9);
        }

        public static string GetString09()
        {
            return DecodedStrings[9] ?? Decode(9, 291, 7);
        }

        public static string GetString10()
        {
            return DecodedStrings[10] ?? Decode(10, 298, 11);
        }

        public static string GetString11()
        {
            return DecodedStrings[11] ?? Decode(11, 309, 35);
        }

        public static string GetString12()
        {
            // Three bytes long; InterProcessCommunicationClient compares a URI scheme with this
            // value.
            return DecodedStrings[12] ?? Decode(12, 344, 3);
        }

        public static string GetString13()
        {
            return DecodedStrings[13] ?? Decode(13, 347, 27);
        }

        public static string GetString14()
        {
            return DecodedStrings[14] ?? Decode(14, 374, 8);
        }

        public static string GetString15()
        {
            return DecodedStrings[15] ?? Decode(15, 382, 6);
        }

        public static string GetString16()
        {
            return DecodedStrings[16] ?? Decode(16, 388, 30);
        }

        public static string GetString17()
        {
            return DecodedStrings[17] ?? Decode(17, 418, 23);
        }

        public static string GetString18()
        {
            return DecodedStrings[18] ?? Decode(18, 441, 20);
        }

        public static string GetString19()
        {
            // The final slice is one byte at 461, so the accessors together cover bytes 0 through
            // 461.
            return DecodedStrings[19] ?? Decode(19, 461, 1);
        }

        static StringTable()
        {
            // Sized 20 to match accessor indices 0 through 19.
            DecodedStrings = new string[20];
            EncodedBytes = new byte[] { 228, 196, 218, 196, 207, 195, 140, 250, 199, 193, 243, 206, 197, 204, 193, 209, 201, 155, 251, 213, 209, 204, 201, 207, 215, 228, 213, 211, 229, 216, 215, 222, 239, 255, 251, 169, 202, 230, 255, 238, 237, 237, 238, 228, 229, 243, 237, 234, 244, 161, 184, 205, 246, 250, 238, 248, 178, 228, 241, 226, 182, 246, 250, 181, 143, 153, 154, 134, 156, 207, 143, 129, 141, 144, 137, 143, 129, 199, 144, 141, 159, 219, 175, 156, 156, 172, 147, 158, 153, 150, 132, 130, 214, 148, 155, 155, 164, 174, 171, 189, 167, 160, 162, 142, 163, 173, 231, 181, 230, 180, 161, 171, 190, 251, 181, 188, 173, 172, 189, 186, 183, 255, 240, 191, 185, 163, 244, 182, 69, 69, 70, 76, 77, 91, 73, 73, 97, 66, 78, 6, 82, 7, 87, 64, 84, 95, 24, 92, 83, 79, 72, 68, 18, 94, 85, 66, 69, 86, 83, 80, 89, 110, 102, 109, 67, 106, 127, 126, 99, 100, 101, 33, 67, 127, 103, 96, 106, 111, 113, 118, 112, 89, 125, 116, 126, 118, 116, 49, 98, 120, 52, 118, 5, 5, 6, 12, 13, 27, 76, 25, 13, 67, 33, 6, 3, 9, 16, 69, 57, 20, 10, 28, 94, 9, 21, 28, 82, 17, 31, 5, 30, 87, 39, 16, 41, 62, 58, 44, 42, 111, 45, 35, 38, 99, 21, 47, 53, 34, 39, 48, 40, 62, 60, 121, 9, 58, 62, 14, 61, 48, 59, 52, 34, 36, 23, 58, 196, 197, 205, 202, 218, 202, 200, 141, 214, 204, 128, 224, 193, 194, 202, 209, 154, 248, 215, 203, 219, 159, 202, 212, 211, 147, 229, 223, 197, 210, 215, 192, 248, 238, 236, 218, 235, 236, 249, 255, 231, 231, 160, 214, 227, 229, 215, 234, 249, 240, 253, 237, 237, 218, 228, 254, 247, 227, 228, 248, 249, 249, 180, 241, 159, 153, 129, 135, 137, 207, 143, 130, 140, 141, 133, 130, 146, 142, 139, 139, 218, 154, 140, 141, 155, 146, 140, 137, 133, 128, 131, 162, 131, 148, 151, 144, 185, 184, 174, 188, 162, 163, 181, 237, 161, 172, 174, 175, 163, 164, 176, 160, 190, 251, 174, 176, 191, 255, 169, 179, 161, 182, 179, 164, 164, 178, 167, 176, 73, 94, 90, 76, 109, 64, 66, 67, 71, 64, 84, 72, 73, 73, 4, 68, 78, 79, 93, 84, 78, 75, 28, 91, 83, 90, 92, 84, 82, 23, 82, 90, 120, 43, 75, 102, 96, 97, 105, 110, 118, 106, 111, 111, 38, 115, 109, 104, 127, 116, 109, 109, 62, 121, 115, 111, 50, 86, 98, 99, 121, 101, 52, 118, 5, 5, 6, 12, 13, 27, 5, 3, 5, 67, 20, 14, 70, 93 };
            // Each byte becomes itself XOR its position XOR 170. The cast to byte keeps only the
            // low 8 bits, so the mask repeats from position 256 on; for example, positions 3 and
            // 259 get the same mask. Applying the step again would undo it, which is why it runs
            // only here, once, before any accessor can read the array.
            for (int position = 0; position < EncodedBytes.Length; position++)
            {
                EncodedBytes[position] = (byte)(EncodedBytes[position] ^ position ^ 170);
            }
        }
    }
}

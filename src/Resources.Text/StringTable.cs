/*
 * Serves 76 fixed strings that are stored as one XOR-masked UTF-8 byte block and turned into text
 * only when first requested. The static constructor allocates an empty cache and unmasks the whole
 * block in place, so by the time any getter runs the array holds plain UTF-8 bytes. Each numbered
 * getter returns its cache slot if it is filled and otherwise calls Decode with its own slot
 * index, byte offset and byte length. Decode converts that slice to a string and stores it in the
 * slot, so later calls for the same slot return the stored string without decoding again.
 */
using System.Runtime.InteropServices;
namespace Resources.Text {
    /// <summary>
    /// The class declares only static fields, so the automatic layout has no instance data to
    /// arrange, and the character set setting only matters if the type is marshaled through
    /// interop.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class StringTable
    {
        /// <summary>
        /// After the static constructor finishes, this holds unmasked UTF-8 bytes; the getters read
        /// it as consecutive slices laid end to end with no gaps or separators.
        /// </summary>
        internal static byte[] EncodedData;
        /// <summary>
        /// Slot n belongs to GetTextn; a null slot means that string has not been decoded yet, and
        /// any non-null value, even a zero-length one, is returned as is.
        /// </summary>
        internal static string[] StringCache;
        /// <summary>
        /// Each getter's offset equals the previous getter's offset plus its length, e.g. GetText1
        /// starts at 0 + 21 = 21 and GetText2 at 21 + 28 = 49, so changing one length means
        /// shifting every later offset by the same amount.
        /// </summary>
        public static string GetText0() => StringCache[0] ?? Decode(0, 0, 21);
        public static string GetText1() => StringCache[1] ?? Decode(1, 21, 28);
        public static string GetText2() => StringCache[2] ?? Decode(2, 49, 14);
        public static string GetText3() => StringCache[3] ?? Decode(3, 63, 15);
        public static string GetText4() => StringCache[4] ?? Decode(4, 78, 1);
        public static string GetText5() => StringCache[5] ?? Decode(5, 79, 11);
        public static string GetText6() => StringCache[6] ?? Decode(6, 90, 2);
        public static string GetText7() => StringCache[7] ?? Decode(7, 92, 33);
        public static string GetText8() => StringCache[8] ?? Decode(8, 125, 26);
        public static string GetText9() => StringCache[9] ?? Decode(9, 151, 10);
        /// <summary>
        /// With a length of zero, Decode returns a zero-length string, which is non-null, so this
        /// slot counts as cached after the first call just like the others.
        /// </summary>
        public static string GetText10() => StringCache[10] ?? Decode(10, 161, 0);
        public static string GetText11() => StringCache[11] ?? Decode(11, 161, 29);
        public static string GetText12() => StringCache[12] ?? Decode(12, 190, 1);
        public static string GetText13() => StringCache[13] ?? Decode(13, 191, 38);
        public static string GetText14() => StringCache[14] ?? Decode(14, 229, 39);
        public static string GetText15() => StringCache[15] ?? Decode(15, 268, 8);
        public static string GetText16() => StringCache[16] ?? Decode(16, 276, 8);
        public static string GetText17() => StringCache[17] ?? Decode(17, 284, 19);
        public static string GetText18() => StringCache[18] ?? Decode(18, 303, 44);
        public static string GetText19() => StringCache[19] ?? Decode(19, 347, 4);
        public static string GetText20() => StringCache[20] ?? Decode(20, 351, 4);
        public static string GetText21() => StringCache[21] ?? Decode(21, 355, 3);
        public static string GetText22() => StringCache[22] ?? Decode(22, 358, 5);
        public static string GetText23() => StringCache[23] ?? Decode(23, 363, 6);
        public static string GetText24() => StringCache[24] ?? Decode(24, 369, 56);
        public static string GetText25() => StringCache[25] ?? Decode(25, 425, 16);
        public static string GetText26() => StringCache[26] ?? Decode(26, 441, 2);
        public static string GetText27() => StringCache[27] ?? Decode(27, 443, 1);
        public static string GetText28() => StringCache[28] ?? Decode(28, 444, 4);
        public static string GetText29() => StringCache[29] ?? Decode(29, 448, 51);
        public static string GetText30() => StringCache[30] ?? Decode(30, 499, 4);
        public static string GetText31() => StringCache[31] ?? Decode(31, 503, 6);
        public static string GetText32() => StringCache[32] ?? Decode(32, 509, 9);
        public static string GetText33() => StringCache[33] ?? Decode(33, 518, 4);
        public static string GetText34() => StringCache[34] ?? Decode(34, 522, 7);
        public static string GetText35() => StringCache[35] ?? Decode(35, 529, 1);
        public static string GetText36() => StringCache[36] ?? Decode(36, 530, 6);
        public static string GetText37() => StringCache[37] ?? Decode(37, 536, 6);
        public static string GetText38() => StringCache[38] ?? Decode(38, 542, 10);
        public static string GetText39() => StringCache[39] ?? Decode(39, 552, 11);
        public static string GetText40() => StringCache[40] ?? Decode(40, 563, 3);
        public static string GetText41() => StringCache[41] ?? Decode(41, 566, 9);
        public static string GetText42() => StringCache[42] ?? Decode(42, 575, 9);
        public static string GetText43() => StringCache[43] ?? Decode(43, 584, 12);
        public static string GetText44() => StringCache[44] ?? Decode(44, 596, 12);
        public static string GetText45() => StringCache[45] ?? Decode(45, 608, 1);
        public static string GetText46() => StringCache[46] ?? Decode(46, 609, 4);
        public static string GetText47() => StringCache[47] ?? Decode(47, 613, 5);
        public static string GetText48() => StringCache[48] ?? Decode(48, 618, 20);
        public static string GetText49() => StringCache[49] ?? Decode(49, 638, 26);
        public static string GetText50() => StringCache[50] ?? Decode(50, 664, 24);
        public static string GetText51() => StringCache[51] ?? Decode(51, 688, 20);
        public static string GetText52() => StringCache[52] ?? Decode(52, 708, 3);
        public static string GetText53() => StringCache[53] ?? Decode(53, 711, 7);
        public static string GetText54() => StringCache[54] ?? Decode(54, 718, 6);
        public static string GetText55() => StringCache[55] ?? Decode(55, 724, 5);
        public static string GetText56() => StringCache[56] ?? Decode(56, 729, 6);
        public static string GetText57() => StringCache[57] ?? Decode(57, 735, 7);
        public static string GetText58() => StringCache[58] ?? Decode(58, 742, 8);
        public static string GetText59() => StringCache[59] ?? Decode(59, 750, 8);
        public static string GetText60() => StringCache[60] ?? Decode(60, 758, 5);
        public static string GetText61() => StringCache[61] ?? Decode(61, 763, 5);
        public static string GetText62() => StringCache[62] ?? Decode(62, 768, 8);
        public static string GetText63() => StringCache[63] ?? Decode(63, 776, 4);
        public static string GetText64() => StringCache[64] ?? Decode(64, 780, 3);
        public static string GetText65() => StringCache[65] ?? Decode(65, 783, 14);
        public static string GetText66() => StringCache[66] ?? Decode(66, 797, 5);
        public static string GetText67() => StringCache[67] ?? Decode(67, 802, 9);
        public static string GetText68() => StringCache[68] ?? Decode(68, 811, 6);
        public static string GetText69() => StringCache[69] ?? Decode(69, 817, 17);
        public static string GetText70() => StringCache[70] ?? Decode(70, 834, 8);
        public static string GetText71() => StringCache[71] ?? Decode(71, 842, 7);
        public static string GetText72() => StringCache[72] ?? Decode(72, 849, 18);
        public static string GetText73() => StringCache[73] ?? Decode(73, 867, 12);
        public static string GetText74() => StringCache[74] ?? Decode(74, 879, 19);
        /// <summary>
        /// The last slice ends at 898 + 13 = 911, so EncodedData must hold at least 911 bytes for
        /// every getter to succeed.
        /// </summary>
        public static string GetText75() => StringCache[75] ?? Decode(75, 898, 13);
        /// <summary>
        /// Length and offset count bytes, not characters, so a slice containing multi-byte UTF-8
        /// sequences yields a string with fewer chars than its length, and a slice boundary that
        /// splits a sequence produces replacement characters.
        /// </summary>
        static string Decode(int index, int offset, int length)
        {
            // Encoding.GetString throws ArgumentOutOfRangeException if offset plus length runs
            // past the end of the array, so a wrong offset table fails here instead of returning
            // truncated text.
            string text = System.Text.Encoding.UTF8.GetString(EncodedData, offset, length);
            // The assignment expression both fills the cache slot and yields the value returned;
            // if two threads miss the cache at once, each decodes the same bytes and the later
            // write replaces the slot with an equal string.
            return StringCache[index] = text;
        }
        /// <summary>
        /// The runtime runs this once, before the first access to any static member, so every
        /// getter and Decode see the unmasked array and an allocated cache.
        /// </summary>
        static StringTable()
        {
            // The size 76 matches GetText0 through GetText75; a new string array starts with every
            // element null, which the getters read as not yet decoded.
            StringCache = new string[76];
            EncodedData = new byte[] {235, 248, 236, 203, 200, 253, 201, 206, 205, 213, 197, 211, 223, 137, 246, 208, 212, 213, 209, 215, 217, 248, 208, 210, 208, 210, 220, 237, 247, 228, 240, 215, 236, 217, 237, 234, 225, 249, 233, 255, 251, 173, 210, 244, 232, 233, 237, 235, 253, 218, 203, 214, 204, 222, 195, 217, 211, 199, 209, 206, 210, 222, 198, 212, 185, 203, 172, 171, 168, 207, 190, 136, 129, 140, 150, 132, 148, 158, 196, 197, 137, 143, 153, 139, 138, 150, 146, 154, 210, 219, 217, 223, 181, 152, 129, 153, 174, 235, 166, 166, 186, 239, 175, 191, 167, 162, 180, 164, 230, 176, 171, 183, 177, 178, 182, 190, 254, 185, 179, 177, 182, 182, 162, 162, 248, 150, 135, 248, 101, 89, 73, 74, 66, 74, 1, 127, 71, 64, 79, 87, 67, 85, 93, 8, 105, 79, 77, 93, 87, 80, 19, 16, 31, 82, 83, 69, 95, 65, 85, 65, 111, 71, 97, 106, 107, 97, 111, 104, 34, 98, 99, 117, 111, 113, 101, 113, 127, 127, 56, 127, 108, 112, 113, 61, 116, 122, 124, 116, 44, 55, 58, 89, 3, 8, 13, 7, 13, 10, 76, 12, 1, 23, 9, 23, 7, 19, 13, 10, 20, 91, 30, 11, 17, 18, 92, 27, 27, 31, 21, 81, 4, 18, 18, 0, 57, 46, 44, 115, 110, 27, 36, 40, 98, 47, 41, 34, 35, 41, 39, 32, 122, 48, 61, 32, 126, 57, 53, 49, 55, 115, 51, 62, 35, 59, 48, 117, 196, 196, 220, 137, 204, 202, 140, 223, 199, 194, 196, 143, 139, 138, 214, 192, 212, 223, 221, 203, 237, 218, 200, 201, 219, 221, 215, 194, 247, 199, 196, 217, 227, 232, 233, 253, 231, 224, 226, 173, 225, 239, 239, 242, 227, 227, 170, 170, 219, 200, 181, 221, 220, 217, 177, 207, 247, 240, 255, 231, 243, 229, 237, 174, 188, 218, 198, 217, 192, 223, 194, 221, 217, 128, 143, 140, 150, 136, 138, 128, 148, 143, 215, 152, 142, 143, 210, 133, 147, 158, 156, 182, 153, 152, 144, 162, 171, 185, 166, 139, 175, 171, 129, 184, 182, 166, 164, 128, 165, 164, 161, 171, 174, 244, 153, 138, 243, 155, 158, 155, 255, 129, 181, 178, 185, 161, 177, 167, 83, 16, 126, 24, 0, 31, 2, 29, 12, 19, 27, 66, 73, 74, 84, 74, 84, 94, 86, 77, 17, 83, 83, 95, 68, 90, 85, 70, 83, 69, 67, 92, 100, 111, 103, 126, 32, 119, 109, 96, 110, 80, 101, 117, 114, 110, 106, 98, 105, 59, 84, 112, 125, 122, 114, 110, 119, 35, 32, 78, 56, 103, 122, 114, 69, 42, 59, 68, 42, 45, 42, 64, 48, 6, 3, 14, 16, 2, 22, 28, 65, 45, 73, 87, 78, 81, 76, 83, 66, 72, 19, 30, 27, 7, 27, 27, 47, 37, 60, 102, 35, 46, 37, 35, 53, 42, 46, 37, 41, 48, 106, 61, 59, 54, 52, 13, 59, 39, 40, 21, 61, 60, 59, 52, 50, 5, 59, 34, 138, 216, 220, 200, 218, 202, 226, 194, 214, 198, 246, 192, 202, 210, 193, 214, 225, 230, 144, 215, 203, 211, 208, 148, 225, 220, 197, 195, 213, 210, 247, 208, 230, 231, 201, 234, 250, 230, 227, 227, 210, 241, 229, 247, 239, 226, 243, 201, 243, 245, 253, 185, 229, 191, 202, 252, 254, 230, 245, 226, 182, 170, 180, 185, 202, 165, 135, 157, 139, 207, 209, 205, 177, 134, 140, 132, 133, 147, 129, 129, 179, 143, 157, 148, 155, 135, 140, 145, 157, 129, 149, 131, 216, 146, 140, 144, 232, 229, 184, 173, 168, 225, 164, 185, 175, 175, 149, 175, 174, 166, 170, 161, 182, 190, 188, 249, 187, 167, 191, 184, 162, 167, 185, 190, 184, 249, 129, 187, 69, 73, 91, 76, 92, 89, 73, 73, 2, 87, 65, 82, 77, 7, 65, 93, 89, 94, 72, 77, 87, 80, 82, 19, 126, 90, 83, 84, 88, 84, 81, 21, 120, 110, 37, 106, 102, 106, 111, 102, 34, 101, 97, 104, 106, 98, 96, 43, 79, 107, 124, 120, 106, 122, 60, 126, 122, 118, 115, 122, 54, 113, 117, 124, 6, 14, 12, 71, 78, 85, 76, 33, 11, 0, 5, 15, 21, 2, 73, 72, 21, 11, 29, 23, 83, 82, 14, 24, 20, 39, 17, 19, 26, 18, 7, 88, 103, 63, 41, 43, 34, 42, 97, 96, 39, 59, 48, 46, 52, 51, 105, 104, 56, 41, 49, 61, 57, 58, 113, 112, 54, 55, 60, 124, 123, 59, 59, 55, 138, 105, 31, 137, 220, 192, 219, 141, 130, 97, 23, 129, 202, 200, 198, 233, 245, 249, 231, 239, 215, 218, 203, 216, 192, 157, 192, 223, 209, 154, 153, 198, 251, 231, 219, 216, 194, 175, 221, 248, 231, 241, 249, 172, 171, 235, 235, 246, 238, 201, 253, 250, 241, 233, 249, 239, 178, 223, 255, 226, 226, 183, 208, 244, 158, 138, 197, 196, 156, 138, 156, 130, 144, 151, 178, 132, 150, 136, 150, 145, 137, 168, 157, 149, 152, 210, 136, 152, 129, 135, 208, 146, 131, 132, 128, 154, 167, 174, 186, 154, 139, 131, 138, 153, 135, 144, 148, 236, 246, 247, 245, 132, 175, 175, 183, 180, 191, 171, 185, 185, 242, 160, 181, 189, 176, 250, 160, 176, 89, 95, 122, 76, 77, 64, 90, 72, 80, 90, 0, 107, 73, 69, 87 };
            // The array is rewritten in place, so the unmasking must happen exactly once; running
            // the loop again would mask the bytes again because XOR with the same key undoes
            // itself.
            for (int i = 0; i < EncodedData.Length; i++)
            {
                // The key for each position is the index XORed with 170, and the cast keeps only
                // the low eight bits, so keys repeat every 256 positions: index 256 gives 256 ^
                // 170 = 426, which truncates to 170, the same key as index 0.
                EncodedData[i] = (byte)(EncodedData[i] ^ i ^ 170);
            }
        }
    }
}

/*
 * Stateless conversions of 16-bit Modbus register words: signed reinterpretation, hex text, bit
 * arrays, and combining two words into 32-bit integers or floats under a named byte order. ToInt32
 * and ToFloat32 both build on ToUInt32, so the three share the same byte-order handling, including
 * the fallback to ABCD for unknown names.
 */
using System;

namespace RegisTrace_v2.Utils
{
    /// <summary>
    /// Декодирование Modbus-данных
    /// </summary>
    public static class ModbusCodec
    {
        /// <summary>
        /// UInt16
        /// </summary>
        public static ushort ToUInt16(ushort word)
        {
            return word;
        }

        /// <summary>
        /// Int16
        /// </summary>
        public static short ToInt16(ushort word)
        {
            // The cast keeps the bit pattern, so 0xFFFF becomes -1 and 0x8000 becomes -32768.
            return (short)word;
        }

        /// <summary>
        /// Hex строка
        /// </summary>
        public static string ToHexString(ushort word)
        {
            // X4 zero-pads to four uppercase digits, so 255 gives "0x00FF".
            return "0x" + word.ToString("X4");
        }

        /// <summary>
        /// Маска битов
        /// </summary>
        public static bool[] GetBits16(ushort word)
        {
            // Index 0 holds the least significant bit. For example, 0x0005 sets bits[0] and
            // bits[2].
            bool[] bits = new bool[16];
            for (int i = 0; i < 16; i++)
            {
                bits[i] = ((word >> i) & 0x01) == 1;
            }
            return bits;
        }

        /// <summary>
        /// UInt32 из двух слов
        /// </summary>
        public static uint ToUInt32(ushort w1, ushort w2, string endian)
        {
            // A and B are the high and low bytes of w1, and C and D those of w2. With w1 = 0x1234
            // and w2 = 0x5678, ABCD gives 0x12345678, CDAB gives 0x56781234, BADC gives 0x34127856
            // and DCBA gives 0x78563412.
            byte b1 = (byte)((w1 >> 8) & 0xFF);
            byte b2 = (byte)(w1 & 0xFF);
            byte b3 = (byte)((w2 >> 8) & 0xFF);
            byte b4 = (byte)(w2 & 0xFF);

            switch (endian)
            {
                case "ABCD":
                    return ((uint)b1 << 24) | ((uint)b2 << 16) | ((uint)b3 << 8) | b4;

                case "CDAB":
                    return ((uint)b3 << 24) | ((uint)b4 << 16) | ((uint)b1 << 8) | b2;

                case "BADC":
                    return ((uint)b2 << 24) | ((uint)b1 << 16) | ((uint)b4 << 8) | b3;

                case "DCBA":
                    return ((uint)b4 << 24) | ((uint)b3 << 16) | ((uint)b2 << 8) | b1;

                // Null or unrecognised names are treated as ABCD.
                default:
                    return ((uint)b1 << 24) | ((uint)b2 << 16) | ((uint)b3 << 8) | b4;
            }
        }

        /// <summary>
        /// Int32 из двух слов
        /// </summary>
        public static int ToInt32(ushort w1, ushort w2, string endian)
        {
            // In the default unchecked context the cast keeps the bit pattern, so 0xFFFFFFFE
            // becomes -2.
            return (int)ToUInt32(w1, w2, endian);
        }

        /// <summary>
        /// Float32 из двух слов
        /// </summary>
        public static float ToFloat32(ushort w1, ushort w2, string endian)
        {
            uint uintValue = ToUInt32(w1, w2, endian);
            
            // GetBytes and ToSingle use the same machine byte order, so the float always has the
            // same bit pattern as uintValue. For example, 0x3F800000 gives 1.0.
            byte[] bytes = BitConverter.GetBytes(uintValue);
            float result = BitConverter.ToSingle(bytes, 0);
            
            // Non-finite results such as the NaN pattern 0x7FC00000 are returned as 0, so callers
            // never receive NaN or Infinity.
            if (float.IsNaN(result) || float.IsInfinity(result))
                return 0f;
            
            return result;
        }

        /// <summary>
        /// Получить названия endianность
        /// </summary>
        public static string[] GetEndianOptions()
        {
            return new[] { "ABCD", "CDAB", "BADC", "DCBA" };
        }

        /// <summary>
        /// Проверка endianность
        /// </summary>
        public static bool IsValidEndian(string endian)
        {
            // The comparison is case-sensitive and matches the names in GetEndianOptions, so
            // "abcd" is not accepted.
            return endian == "ABCD" || endian == "CDAB" || endian == "BADC" || endian == "DCBA";
        }

        /// <summary>
        /// Форматирование Float
        /// </summary>
        public static string FormatFloat(float value)
        {
            // G7 gives at most seven significant digits, formatted with the current culture.
            return value.ToString("G7");
        }
    }
}

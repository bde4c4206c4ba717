/*
 * Packs a GUID's 32 hex digits into eight 16-bit characters and unpacks them again. CompressGuid
 * turns each digit into four bits and emits one char per 16 bits. DecompressGuid splits each char
 * back into four digits and parses the result.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

namespace IntegrationAPI.Model
{
    public class JalbeFen
    {
        /// <summary>
        /// A character's index in this list is its four-bit value, so only lowercase hex digits map
        /// correctly.
        /// </summary>
        private static List<char> CharList = new List<char>{'0','1','2','3','4','5','6','7','8','9','a','b','c','d','e','f'};

        /// <summary>
        /// DecompressGuid: 
        /// inp = compressed chars in .NET Unicode
        /// Get a GUID from the compressed string. 
        /// </summary>
        public static Guid DecompressGuid(string  inp)
        {
            string fStr = "";
            foreach (char ch in inp)
            {
                BitArray ba = new BitArray(BitConverter.GetBytes(ch));
                // Reads the char's 16 bits four at a time from bit 15 downwards. On a
                // little-endian machine index 15 is the char's top bit, so 0xAB12 yields 'a', 'b',
                // '1', '2'.
                for (int j = 15; j >= 0; j -= 4)
                {
                    string bits = "";

                    bits += ba[j] ? "1" : "0";
                    bits += ba[j - 1] ? "1" : "0";
                    bits += ba[j - 2] ? "1" : "0";
                    bits += ba[j - 3] ? "1" : "0";
                    fStr += CharList[Convert.ToInt16(bits, 2)].ToString(); 
                }
            }
            // Eight chars give the 32 unhyphenated digits that Guid.Parse accepts.
            return Guid.Parse(fStr);
        }

        public static string CompressGuid(Guid ginp)
        {
            string guidString = ginp.ToString();
            guidString = guidString.Replace("-", "");
            guidString = guidString.Replace("{", "");
            guidString = guidString.Replace("}", "");
                string Compressed = "";
                if (CharList.Count <= 16)
                {
                    string Buffer = "";
                    foreach (char c in guidString)
                    {
                        string s = Convert.ToString(CharList.IndexOf(c), 2);
                        s = s.PadLeft(4, '0');
                        Buffer += s;
                        // Every fourth digit completes 16 bits. For example, "ab12" gives
                        // 1010101100010010, which is stored as char 0xAB12.
                        if (Buffer.Length >= 16)
                        {
                            char x = (char)Convert.ToInt16(Buffer, 2);
                            Compressed += x.ToString();
                            Buffer = "";
                        }
                    }
                }
            return Compressed;
        } //CompressGuid
    } //class JalbeFen
} //namespace

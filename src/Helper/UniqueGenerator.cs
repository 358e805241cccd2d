using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace GenericPrinter.Helper
{
    /// <summary>
    /// Builds file names from a random Guid written in base 26 using a letters-only alphabet.
    /// </summary>
    public class UniqueGenerator
    {

        /// <summary>
        /// 26 distinct letters, so the numeric base is 26.
        /// </summary>
        private static String ShortUniqueTokenList = "AZERTYUIOPQSDFGHJKLMWXCVBN";

        /// <summary>
        /// Generate a short file name
        /// </summary>
        /// <param name="extension">Extension to use</param>
        /// <returns></returns>
        public static string GenerateShortUniqueFineName(string extension)
        {
            // 128 Guid bits at about 4.70 bits per letter give at most 28 letters. Take(20) keeps
            // the 20 least significant digits; the name is shorter only when the number is small.
            string name = GenerateUniqueToken(UniqueGenerator.ShortUniqueTokenList);

            //Use first 20 chars of generated name to inure client readability
            return new string(name.Take(20).ToArray()) + extension;
        }

        /// <summary>
        /// Generate a token with alphabet provided
        /// </summary>
        /// <param name="alphabet">Alphabet to use</param>
        /// <returns></returns>
        private static string GenerateUniqueToken(string alphabet)
        {
            //Get a byte array from guid
            byte[] bytes = Guid.NewGuid().ToByteArray();

            // A. get the base, which is the length of the alphabet
            int @base = alphabet.Length;

            // B. figure out the bits per symbol
            double bitsPerSymbol = Math.Log(@base, 2);

            // C. set up the BigInteger for encoding
            BigInteger baseBigNum = new BigInteger(@base);

            // D. estimate the required capacity of the character list
            int stringLength = (int)Math.Ceiling(bytes.Length * 8 / bitsPerSymbol);
            var sb = new List<Char>(stringLength);

            // E. Divide the BigInteger built from the Guid bytes repeatedly
            // until there is nothing left in our input.

            // Add a zero byte if the highest bit is set so the
            // BigInteger is not read as a negative number.
            if ((bytes[bytes.Length - 1] & 128) == 128)
            {
                // BigInteger reads bytes little-endian, so the appended zero byte becomes the most
                // significant one and keeps the value positive.
                Array.Resize(ref bytes, bytes.Length + 1);
            }

            BigInteger input = new BigInteger(bytes);

            // An all-zero input produces an empty token.
            while (input.IsZero == false)
            {
                // F. Do BigNum division:
                BigInteger remainder;
                input = BigInteger.DivRem(input, baseBigNum, out remainder);

                // G. map that to the alphabet character:
                int intChar = Math.Abs((int)remainder);
                // The input is never negative, so the remainder is always 0 to 25 and indexes the
                // alphabet directly.
                sb.Add(alphabet[intChar]);
            }

            return new string(sb.ToArray());
        }
    }
}

/*
 * Converts between whole numbers and uppercase base-36 text, digits 0-9 then A-Z, so that Encode
 * and Decode undo each other for values that fit. For example, 71 encodes to "1Z", and "1Z"
 * decodes back to 35 + 1*36 = 71.
 */
using System;
using System.Text;

namespace QuaraTro.Helpers
{
    internal class BASE36
    {
        private static readonly char[] _charArray = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray();
        private const string _charList = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        public static long Decode(string input)
        {
            long returnValue = 0;
            double count = 0;

            // Walks from the rightmost character, so count is the power of 36 for that place.
            for (var i = input.Length - 1; i >= 0; i--)
            {
                char look = input[i];
                int index = _charList.IndexOf(look);

                // Any character outside the list, lowercase letters included, makes the whole
                // result -1, while an empty string gives 0.
                if (index > -1)
                {
                    returnValue += index * (long) Math.Pow(_charList.Length, count);
                }
                else
                {
                    return -1;
                }
                count++;
            }

            return returnValue;
        }

        public static string Encode(ulong input)
        {
            var sb = new StringBuilder();

            // A do-while, so 0 still yields "0"; digits come out least significant first, hence
            // the Reverse.
            do
            {
                sb.Append(_charArray[input % (ulong)_charList.Length]);
                input /= (ulong)_charList.Length;
            } while (input != 0);

            return Reverse(sb.ToString());
        }

        private static string Reverse(string s)
        {
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }
    }
}

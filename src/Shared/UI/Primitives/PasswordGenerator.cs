/*
 * Builds random passwords and passphrases. GeneratePassword takes digits, symbols and letters from
 * ShuffleChars and then mixes them. GeneratePassPhraseAsync draws words from an embedded word list
 * through ShuffleWords. The final mix and each word choice use NextRandomIndex over a
 * cryptographic random generator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace TalroNix.OnePassword.Shared.UI.Primitives
{
    public class PasswordGenerator
    {
        public static string GeneratePassword(int passwordLength, int digitsLength, int symbolsLength, bool ambiguity)
        {
            var digits = ShuffleChars("0123456789").Take(digitsLength);
            // When ambiguity is true, the shorter symbol set is used, which leaves out brackets,
            // quotes, the backtick and the pipe.
            var symbols = ShuffleChars(ambiguity ? "~!@#$%^&*-_=+\\:;<,>.?/" : "~`!@#$%^&*()-_=+{[}]|\\:;\"'<,>.?/").Take(symbolsLength);
            // Letters fill the rest: a length of 16 with 3 digits and 2 symbols takes 11 letters.
            // If digits plus symbols exceed the length, Take gets a negative count and adds no
            // letters.
            var characters = ShuffleChars("qwertyuiopasdfghjklzxcvbnmQWERTYUIOPASDFGHJKLZXCVBNM").Take(passwordLength - digitsLength - symbolsLength);
            var password = digits.Concat(symbols.Concat(characters)).ToList();

            using (var randomNumber = RandomNumberGenerator.Create())
            {
                // This is a Fisher–Yates shuffle: each position from the end swaps with a
                // uniformly chosen index at or below it, so the digits and symbols do not stay at
                // the front.
                for (var i = password.Count - 1; i > 0; i--)
                {
                    var j = NextRandomIndex(randomNumber, i + 1);
                    var temp = password[i];
                    password[i] = password[j];
                    password[j] = temp;
                }
            }

            return new string(password.ToArray());
        }

        public static async Task<string> GeneratePassPhraseAsync(int numberOfWords, string separator)
        {
            var words = await ShuffleWords(numberOfWords, separator);

            return string.Join(separator, words.Take(numberOfWords));
        }

        private static async Task<IEnumerable<string>> ShuffleWords(int numberOfWords, string separator)
        {
            var words = new List<string>();
            var agileWords = new List<string>();

            await Task.Run(() =>
            {
                CoreResources.ReadString("TalroNix.OnePassword.Resources.AgileWords.txt", line => agileWords.Add(line));
            });

            using (var randomNumber = RandomNumberGenerator.Create())
            {
                // The loop runs numberOfWords + 1 times, capped at 100. Asking for 4 words draws 5
                // and the caller keeps 4. A negative count draws none.
                for (var iter = 0; iter < 100 && !(numberOfWords < 0); iter++)
                {
                    var index = NextRandomIndex(randomNumber, agileWords.Count);
                    var selectedIndex = index % agileWords.Count;
                    words.Add(agileWords[selectedIndex]);
                    numberOfWords--;
                }
            }

            return words;
        }

        private static int NextRandomIndex(RandomNumberGenerator generator, int count)
        {
            var bytes = new byte[4];
            // Rejection sampling removes modulo bias. For count 10, uint.MaxValue % 10 is 5, so
            // limit is 4294967290 and only the top six values are redrawn. count must be positive,
            // because zero throws DivideByZeroException.
            var limit = uint.MaxValue - uint.MaxValue % (uint) count;
            uint value;

            do
            {
                generator.GetBytes(bytes);
                value = BitConverter.ToUInt32(bytes, 0);
            } while (value >= limit);

            return (int) (value % (uint) count);
        }

        static IEnumerable<char> ShuffleChars(IEnumerable<char> availableChars)
        {
            var charsLeft = new List<char>(availableChars);

            // Picked characters are not removed from charsLeft, so a character can repeat. The
            // loop stops after 100 rounds of GenerateRandom indices.
            for (var iter = 0; iter < 100 && charsLeft.Count > 0; iter++)
            {
                foreach (var index in ObjectModel.Cryptography.GenerateRandom(charsLeft.Count))
                {
                    var selectedIndex = index % charsLeft.Count;

                    yield return charsLeft[selectedIndex];
                }
            }
        }
    }
}

/*
 * Builds random passwords in two ways: from a character set assembled out of settings, or by
 * joining words picked from an embedded word list. Both paths draw indices through NextRandom,
 * which reads a cryptographic generator and uses rejection sampling so that every index in its
 * range is equally likely.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace TalroNix.OnePassword {
    internal static class PasswordGenerator {
        public static string GenerateCharPassword(bool useDigits, bool useSymbols, bool useAmbiguous, int length) {
            var charDict = The.Settings.PasswordGeneratorCharChars.AsQueryable();

            if (useDigits)
                charDict = charDict.Union(The.Settings.PasswordGeneratorCharDigits);

            if (useSymbols)
                charDict = charDict.Union(The.Settings.PasswordGeneratorCharSymbols);

            // Ambiguous characters are removed after both unions, so they are dropped even when
            // they came from the digit or symbol sets; Union and Except also collapse duplicate
            // characters.
            if (!useAmbiguous)
                charDict = charDict.Except(The.Settings.PasswordGeneratorCharAmbiguous);

            // If the set ends up empty and length is positive, NextRandom returns 0 and indexing
            // the empty array throws.
            var dictionary = charDict.ToArray();
            // Each index is drawn uniformly from 0 up to, not including, the dictionary's length.
            var cInts = new char[length];
            using(var randomNumber = RandomNumberGenerator.Create()) {
                for (int j = 0; j < length; j++)
                    cInts[j] = dictionary[NextRandom(randomNumber, 0, dictionary.Length)];
            }

            return new string(cInts);
        }

        public static async Task<string> GenerateWordPasswordAsync(int numberOfWords, string separator) {
            // ShuffleWords can return one word more than asked for, for example 5 picks for 4
            // words, so Take trims the list back to numberOfWords.
            var words = (await ShuffleWords(numberOfWords, separator)).Take(numberOfWords);
            return string.Join(separator, words);
        }

        private static async Task<IEnumerable<string>> ShuffleWords(int numberOfWords, string separator) {
            var words = new List<string>();
            var agileWords = new List<string>();

            // The embedded word list is read line by line on a thread-pool task before any word is
            // picked.
            await Task.Run(() => {
                CoreResources.ReadString("TalroNix.OnePassword.Resources.AgileWords.txt", line => agileWords.Add(line));
            });

            using(var randomNumber = RandomNumberGenerator.Create()) {
                // The loop stops after 100 picks at most, whatever numberOfWords asks for.
                for(int i = 0; (i < 100 && numberOfWords >= 0); i++) {
                    var number = NextRandom(randomNumber, 1, agileWords.Count);
                    var selectedIndex = (number % agileWords.Count);
                    words.Add(agileWords[selectedIndex]);
                    numberOfWords--;
                }
            }

            return words;
        }

        private static int NextRandom(RandomNumberGenerator generator, int minValue, int maxValue) {
            if(minValue > maxValue)
                throw new ArgumentOutOfRangeException(nameof(minValue));
            // The subtraction is done in long so that wide spans such as int.MinValue to
            // int.MaxValue do not overflow before the cast to uint.
            var range = (uint)((long)maxValue - minValue);
            if(range == 0)
                return minValue;

            // limit is the largest multiple of range that fits in a uint, so the modulo below is
            // unbiased; with range 10, uint.MaxValue % 10 is 5, limit is 4294967290, and the six
            // values from there up are redrawn.
            var limit = uint.MaxValue - uint.MaxValue % range;
            var bytes = new byte[4];
            uint value;
            do {
                generator.GetBytes(bytes);
                value = BitConverter.ToUInt32(bytes, 0);
            } while(value >= limit);

            return (int)(minValue + value % range);
        }
    }
}

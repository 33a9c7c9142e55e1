/*
 * Builds an exception from key and value text pairs, storing them alongside a message made by
 * joining every pair with decoded separators. The constructors set the message through FormatPairs
 * and then store the pair; the accessors read the row at currentIndex, which defaults to zero.
 */
using System;
using System.Text;
using Resources;

namespace Collections.KeyValue {
    class KeyValueException : System.ApplicationException {
        /// <summary>
        /// One pair of code and text; the message is the formatted pair.
        /// </summary>
        public KeyValueException(string key, string value)
            : base(FormatPairs(new string[,] { { key, value } })) {
            SetPair(key, value);
        }

        public KeyValueException(string key, string value, string tag)
            : this(key, value) {
            // Chaining to the two-argument constructor first sets the message and the pair before
            // the tag is stored.
            this.tag = tag;
        }

        private void SetPair(string key, string value) {
            pairs = new string[,] {
                { key, value }
            };
        }

        private static string FormatPairs(string[,] source) {
            // A null or empty array yields a null message.
            if (source == null || source.Length == 0) {
                return null;
            }

            // Each row is key, separator, value. Later rows get a second separator in front, so
            // two rows give key0 S value0 T key1 S value1.
            StringBuilder builder = new StringBuilder(source[0, 0] + StringDecoder.Decode(6634) + source[0, 1]);
            for (int i = 1; i < source.GetLength(0); i++) {
                builder.Append(StringDecoder.Decode(5088) + source[i, 0] + StringDecoder.Decode(6634) + source[i, 1]);
            }

            return builder.ToString();
        }

        public string CurrentValue() {
            // Returns null rather than indexing when no pairs exist.
            if (pairs != null && pairs.Length != 0) {
                return pairs[currentIndex, 1];
            }

            return null;
        }

        public string CurrentKey() {
            if (pairs != null && pairs.Length != 0) {
                return pairs[currentIndex, 0];
            }

            return null;
        }

        public string Tag() { return tag; }

        public string[,] Pairs() { return pairs; }

        private int currentIndex;
        private string tag;
        private string[,] pairs;
    }
}

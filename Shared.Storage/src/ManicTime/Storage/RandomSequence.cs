using System;
using System.Globalization;

namespace ManicTime.Storage
{
    /// <summary>
    /// An ordering number with a random part, so two stores that count to the same number still
    /// make different ids. Formatted as "sequence-random", e.g. "12-3f2a91c0".
    /// </summary>
    public class RandomSequence
    {
        private static readonly Random _random = new Random();

        public int Sequence { get; }

        public int RandomPart { get; }

        public RandomSequence(int sequence, int randomPart)
        {
            Sequence = sequence;
            RandomPart = randomPart;
        }

        public static RandomSequence Create(int sequence)
        {
            // System.Random is not thread-safe, so draws on the shared instance are serialised.
            lock (_random)
            {
                return new RandomSequence(sequence, _random.Next());
            }
        }

        public RandomSequence Next()
        {
            // Nothing of this random part is kept. The next value gets a fresh draw.
            return Create(Sequence + 1);
        }

        public string Format()
        {
            // Random.Next never returns a negative value, so x8 always gives exactly eight hex
            // digits. The sequence part stays decimal.
            return string.Format(CultureInfo.InvariantCulture, "{0}-{1:x8}", Sequence, RandomPart);
        }

        public static RandomSequence Parse(string value)
        {
            if (value == null)
            {
                return null;
            }

            // A value with no '-' makes IndexOf return -1, and Substring then throws.
            var separatorIndex = value.IndexOf('-');
            return new RandomSequence(int.Parse(value.Substring(0, separatorIndex), CultureInfo.InvariantCulture),
                int.Parse(value.Substring(separatorIndex + 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        }

        public override bool Equals(object obj)
        {
            return obj is RandomSequence other && other.Sequence == Sequence && other.RandomPart == RandomPart;
        }

        public override int GetHashCode()
        {
            return Sequence * 397 ^ RandomPart;
        }

        public override string ToString()
        {
            return Format();
        }
    }
}

/*
 * Defines equality for pairs of strings that ignores case under the current culture, so such pairs
 * can key hashed collections.
 */
using System;
using System.Collections.Generic;

namespace Ixtelin.GameManagerServiceLib
{
    public class CaseInsensitiveTupleEqualityComparer : IEqualityComparer<Tuple<string, string>>
    {
        public bool Equals(Tuple<string, string> obj1, Tuple<string, string> obj2)
        {
            return StringComparer.CurrentCultureIgnoreCase.Equals(obj1.Item1, obj2.Item1) && StringComparer.CurrentCultureIgnoreCase.Equals(obj1.Item2, obj2.Item2);
        }

        public int GetHashCode(Tuple<string, string> tuple)
        {
            unchecked
            {
                // Null items hash as empty strings, and XOR makes swapped pairs such as (a, b) and
                // (b, a) hash alike, which Equals then tells apart.
                return StringComparer.CurrentCultureIgnoreCase.GetHashCode(tuple.Item1 ?? string.Empty) ^
                        StringComparer.CurrentCultureIgnoreCase.GetHashCode(tuple.Item2 ?? string.Empty);
            }
        }
    }
}

using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.ManicTime.Server
{
    /// <summary>
    /// Helper methods for <see cref="IList{T}"/>
    /// </summary>
    public static class EnumerableExtensions
    {        
        /// <summary>
        /// Returns true if the collection is null or empty. Returns false otherwise.
        /// </summary>
        public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this IList<T> collection)
        {
            // NotNullWhen(false) lets callers use the list without a null check once this returns
            // false.
            return collection == null || collection.Count == 0;
        }

        /// <summary>
        /// The values joined with ", ".
        /// </summary>
        public static string Join(this IEnumerable<string> values)
        {
            return string.Join(", ", values);
        }

        /// <summary>
        /// Removes each of <paramref name="items"/> from the list.
        /// </summary>
        public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
        {
            // List.Remove drops only the first match per item. Items absent from the list are
            // ignored, and duplicates in items remove that many copies.
            foreach (var item in items)
                list.Remove(item);
        }
    }
}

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
            return collection == null || collection.Count == 0;
        }
    }
}

namespace taltaTro.Hurricane.Extensions
{
    using System.Collections.Concurrent;

    /// <summary>
    /// Extension methods for <see cref="ConcurrentBag{T}" />.
    /// </summary>
    public static class ConcurrentBagExtensions
    {
        /// <summary>
        /// Takes every item out of the bag.
        /// </summary>
        /// <typeparam name="T">The item type.</typeparam>
        /// <param name="bag">The bag.</param>
        public static void Clear<T>(this ConcurrentBag<T> bag)
        {
            T item;
            while (bag.TryTake(out item))
            {
            }
        }
    }
}

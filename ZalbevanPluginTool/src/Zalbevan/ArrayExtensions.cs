namespace Zalbevan
{
    using System;

    public static class ArrayExtensions
    {
        /// <summary>
        /// A copy of length items from index on.
        /// </summary>
        public static T[] SubArray<T>(this T[] array, Int32 index, Int32 length)
        {
            var result = new T[length];
            Array.Copy(array, index, result, 0, length);
            return result;
        }
    }
}

/*
 * Turns JSON array text into a list without throwing on malformed JSON.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Core.Framework.Util
{
    public static class StringExtension
    {
        /// <summary>
        /// JSON数组转换为List，无法转换时返回空List
        /// </summary>
        public static List<T> TryToList<T>(this string json)
        {
            try
            {
                // The literal "null" deserializes to null, so ?? still yields an empty list.
                // "[1,2]" gives two items.
                return JsonConvert.DeserializeObject<List<T>>(json) ?? new List<T>();
            }
            catch (JsonException)
            {
                return new List<T>();
            }
        }
    }
}

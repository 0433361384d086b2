/*
 * Reads a dictionary value without throwing on a missing key: it returns default(V), such as null
 * or 0, and writes a console notice instead.
 */
using System;
using System.Collections.Generic;

namespace MelviRix.Test.Script
{
    public static class DictionaryExtension
    {
        public static V GetValue<K, V>(this IDictionary<K,V> @this, K key)
        {
            V val;
            if (@this.ContainsKey(key))
            {
                val = @this[key];
            }
            else
            {
                val = default(V);
                Console.WriteLine("字典中不存在Key={0}的值！", key);
            }
            return val;
        }
    }
}

/*
 * Turns strings into UTF-8 bytes and bytes into Base64, so value.GetBytes().ToBase64()
 * Base64-encodes text.
 */
using System;
using System.Text;

namespace TorviLor.Framework
{
    internal static class Extensions
    {
        public static byte[] GetBytes(this string value)
        {
            return Encoding.UTF8.GetBytes(value);
        }

        public static string ToBase64(this byte[] bytes)
        {
            return Convert.ToBase64String(bytes);
        }
    }
}

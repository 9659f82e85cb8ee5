using System;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;

namespace Scan2View;

/// <summary>Small hashing and collection helpers.</summary>
internal static class Compat
{
    /// <summary>First <paramref name="length"/> hex chars of the SHA-1 digest.</summary>
    public static string ShortHash(byte[] data, int length)
    {
        using var sha = SHA1.Create();
        // BitConverter gives "AB-CD-..." pairs. Removing the dashes leaves 40 uppercase hex chars
        // for SHA-1's 20 bytes.
        var hex = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        // A length above 40 returns the whole digest and zero returns an empty string. A negative
        // length makes Substring throw.
        return hex.Substring(0, Math.Min(length, hex.Length));
    }

    /// <summary>Short hash of the UTF-8 bytes of a string.</summary>
    public static string ShortHash(string text, int length) =>
        ShortHash(Encoding.UTF8.GetBytes(text), length);

    /// <summary>The value for the key, or the type's default when missing.</summary>
    public static TValue ValueOrDefault<TKey, TValue>(
        this IDictionary<TKey, TValue> d, TKey key) =>
        d.TryGetValue(key, out var v) ? v : default;

    /// <summary>All values of an enum as an array.</summary>
    public static T[] EnumValues<T>() where T : struct, Enum
        => (T[])Enum.GetValues(typeof(T));
}

/*
 * Turns a string of hexadecimal digit pairs into bytes, looking up each character
 * case-insensitively and throwing ArgumentException for any character outside 0-9 and a-f.
 */
using System;
using System.Collections.Generic;
using System.Linq;


static class CharCodec
{

    static readonly Dictionary<char, byte> hexDictionary =
        "0123456789abcdef".Select((v, i) => new { Char = v, Value = (byte)i }).ToDictionary(v => v.Char, v => v.Value);


    public static byte[] DecodeToBytes(string input)
    {
        if (input == null) return null;

        // An odd-length input drops its last character, so "abc" gives the single byte 0xAB.
        var result = new byte[input.Length / 2];
        for (var i = 0; i + 1 < input.Length; i += 2)
        {
            // The first character of each pair is the high nibble: "1F" gives (1 << 4) | 15 = 31.
            result[i / 2] = (byte)((ToByte(input[i]) << 4) | ToByte(input[i + 1]));
        }
        return result;
    }

    static byte ToByte(char c)
    {
        byte result;
        if (!hexDictionary.TryGetValue(char.ToLower(c), out result))
            throw new ArgumentException(FormattableString.Invariant($"Invalid hexademical character '{c}' found in License Configuration"), nameof(c));

        return result;
    }
}

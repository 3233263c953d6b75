/*
 * Helpers that turn stored strings back into text at runtime, used across the editor for labels,
 * tags and messages.
 */
using System;
using System.Text;

internal class TextCodec
{
    /// <summary>
    /// The byte cast keeps only the low 8 bits, so 'A' (65) becomes char 190.
    /// </summary>
    internal static string InvertChars(string value)
    {
        string str = "";
        for (int index = 0; index < value.Length; ++index)
            str += ((char)(255 - (byte)value[index])).ToString();
        return str;
    }

    /// <summary>
    /// The decoded bytes are read as UTF-16 little-endian.
    /// </summary>
    internal static string DecodeBase64(string value)
    {
        byte[] bytes = Convert.FromBase64String(value);
        return Encoding.Unicode.GetString(bytes, 0, bytes.Length);
    }
}

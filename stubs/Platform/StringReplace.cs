// Stand-in for string.Replace(string, string, StringComparison) (.NET Core 2.0+), which net48 lacks.
using System.Text;

namespace System;

internal static class StringReplaceExtensions
{
    public static string Replace(this string text, string oldValue, string? newValue, StringComparison comparisonType)
    {
        // A null oldValue throws ArgumentException here; .NET throws ArgumentNullException.
        if (string.IsNullOrEmpty(oldValue))
            throw new ArgumentException("String cannot be of zero length.", nameof(oldValue));

        var result = new StringBuilder(text.Length);
        int start = 0;
        int index;
        while ((index = text.IndexOf(oldValue, start, comparisonType)) >= 0)
        {
            result.Append(text, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }

        return result.Append(text, start, text.Length - start).ToString();
    }
}

/*
 * Yields each case-insensitive ordinal match position. Because this is an iterator, the
 * empty-value exception surfaces only when enumeration starts.
 */
using System;
using System.Collections.Generic;

public static class StringExtension {
    public static IEnumerable<int> AllIndexesOF(this string str, string value) {
        if (String.IsNullOrEmpty(value))
            throw new ArgumentException("the string to find may not be empty", "value");
        // Searching resumes past each match, e.g. "aAa" for "aa" yields only 0.
        for (int index = 0; ; index+=value.Length) {
            index = str.IndexOf(value, index, StringComparison.OrdinalIgnoreCase);
            if (index == -1)
                break;
            yield return index;
        }
    }
}

/*
 * Looks up one property value of a scene object by key, ignoring case under the current culture
 * and skipping two reserved keys and empty keys. Returns the first match trimmed, or an empty
 * string when there are no properties or nothing matches.
 */
using System;
using System.Collections.Generic;
using static SceneBuilder2;

public class ObjectDescriptionHelper
{
    public static string GetDescriptionKeyValue(ObjectColliderMem obj, string keyValue)
    {
        IList<vim.EntryStringString> properties = obj.LoadProperties();
        if (properties == null)
            return string.Empty;
        foreach (vim.EntryStringString en in properties)
        {
            if (en.key == "evvirel_data" || en.key == "ecoScorecard")
            {
                continue;
            }

            string value = en.value.Trim();
            string key = en.key;
            if (string.IsNullOrEmpty(key)) continue;
            if (string.Equals(key, keyValue, StringComparison.CurrentCultureIgnoreCase))
                return value;
        }
        return string.Empty;
    }
}

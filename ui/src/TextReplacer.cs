/*
 * Also runs in the editor: on its first Update it swaps this GameObject's Text component for a
 * ZText, copying each same-named writable property value, then destroys itself.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using aux;

[ExecuteInEditMode]
public class TextReplacer : MonoBehaviour
{
    [SerializeField] bool run = true;
    void Update()
    {
        if (run)
        {
            // The flag is cleared first so the swap runs only once.
            run = false;
            GameObject go = this.gameObject;
            Text text = this.GetComponent<Text>();

            var textProperties = TypeHelper.GetProperties(text);
            var dict = new Dictionary<string, object>();
            foreach (var tp in textProperties)
            {
                // Values are read before the Text is destroyed.
                dict[tp.Name] = tp.GetValue(text, null);
            }
            DestroyImmediate(text);
            var zt = go.AddComponent<ZText>();
            {
                bool failed = false;
                var ztProperties = TypeHelper.GetProperties(zt);
                foreach (var tp in ztProperties)
                {
                    object obj;
                    if (dict.TryGetValue(tp.Name, out obj))
                    {
                        // Read-only properties are skipped; a property whose setter throws is
                        // skipped and reported in one error.
                        try
                        {
                            if (!tp.CanWrite)
                            {
                                continue;
                            }
                            tp.SetValue(zt, obj, null);

                        }
                        catch (Exception) { failed = true; };
                    }
                }
                zt.material = null;
                if (failed)
                {
                    Debug.LogError("error: " + failed);
                }
                // The helper component removes itself once the swap is done.
                DestroyImmediate(this);

            }

        }

    }
}

/*
 * Exposes a plain string as an IGotName; nameStr returns the string unchanged.
 */
using UnityEngine;

public class StringWrapper : IGotName {
    public StringWrapper(string name) {
        this.name = name;
    }

    public string name { get; private set; }
    public string nameStr { get { return name; } }
}

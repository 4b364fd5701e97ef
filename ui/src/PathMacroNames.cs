using aux;

public enum PathMacroNames
{
    /// <summary>
    /// Values are explicit, so stored numbers stay fixed if members are reordered; 1 to 4 and 6 to
    /// 99 are unnamed.
    /// </summary>
    Desktop = 0,                
    MyDocuments = 5,
    CurrentProjectFolder = 100,
}

/*
 * Treats PDF and scanned sheet bodies as vector; a null sheet is not.
 */
using UnityEngine;
using static ralveto.Project;

public static class SheetExtension
{
    public static bool IsVector(this Sheet sheet)
    {
        return sheet != null && (sheet.BodyType == Sheet.BodyTypeEnum.PDF || sheet.BodyType == Sheet.BodyTypeEnum.Scan);
    }
}

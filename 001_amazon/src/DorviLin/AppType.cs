using System;

namespace DorviLin
{
    /// <summary>
    /// application type has to complement ApplicationName in ../web/amazon/RevisionManagerService/amazon.js
    /// </summary>

    public enum AppType {
        /// <summary>
        /// Member order sets the numeric values, so new types go at the end to keep stored or sent
        /// values stable.
        /// </summary>
        Share, ShareGUI, Console
        , Editor    // in S3: remote editor, Vimed: local editor
        , Viewer    // WebViewer: Viewer
        , Revit
        , Autocad
        , Navisworks
        , NavisworksClashes
        , Archicad
        , Sketchup       
        , ImportFBX
        , ImportIFC
        , Rhino
    }
}

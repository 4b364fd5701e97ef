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
        // types named since by the service (DorviLin) and the service GUI (BribeRo)
        , BimTracking
        , BimTrackingWithOfflineSupport
        , BluBeam
        , Pds
        , Seven
        , AutodeskInventor
        , MicrostationBentley
        , AutocadCivil3D
        , Tekla
        , Solidworks
        , AdvanceSteel
        , Form_ITWO
        , Archline_XP
        , PlannerImport
        , AutoCAD_Orbiter

        // other names of the same values
        , None = -1
        , SHARE_MASTER = Share
        , AppShareGUIMirror = ShareGUI
        , AppConsoleMirror = Console
        , AppEditorMirror = Editor
        , AppViewerMirror = Viewer
        , AppCadMirror = Revit
        , AutodeskRevit = Revit
        , AppAutoCadMirror = Autocad
        , AutoCAD = Autocad
        , AppNavisWorksMirror = Navisworks
        , ArchiCAD = Archicad
        , AppSketchupMirror = Sketchup
        , SketchUp = Sketchup
        , AppBimTrackingMirror = BimTracking
        , AppBimTrackingWithOfflineSupportMirror = BimTrackingWithOfflineSupport
        , AppBluBeamMirror = BluBeam
        , AppPdsMirror = Pds
        , AppSevenMirror = Seven
    }
}

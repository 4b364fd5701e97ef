/*
 * Places one clickable button on the sheet overlay for each viewport that has a crop box, then
 * opens the section cut in 3D from whichever button is clicked. CreateOpenSheetBtns first destroys
 * the previous buttons through Clear and then builds new ones. Each button's callback loads the
 * scene if needed and only then starts OpenSheetIn3d. That coroutine turns the viewport into a
 * section plane, switches to the section-cut state, and hands the plane and sheet to the scene
 * singletons.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using application.logic;

public class Sheet2SceneButtons : CommonSheetButtonsContainer
{
    [SerializeField]
    private ui.common.Element port3dButtonPrefab = default(ui.common.Element);
    private List<ui.common.Element> port3dButtons = new List<ui.common.Element>();

    /// <summary>
    /// Both input overrides return true for every mouse position and do nothing else; the buttons
    /// react through their own callbacks.
    /// </summary>
    public override bool Click(Vector2 mouse) { return true; }

    public override bool DoubleClick(Vector2 mouse) { return true; }

    public void CreateOpenSheetBtns(ralveto.Project.Sheet sheetDoc, ISheetView sheetView)
    {
        // The path and extents are read before Clear so that the closures below capture this
        // view's values.
        var curSheetPath = sheetView.SheetPath;
        Vector2 curSheetExtents = sheetView.SheetExtents;
        // Runs before the null check, so a sheet with no content is left with no buttons.
        Clear();
        if (sheetDoc.sheet == null)
            return;
        var s = sheetDoc.sheet;
        Init(sheetDoc);
        if (s.outline != null)
        {
            foreach (var port in s.viewPorts)
            {
                if (port.cropBox == null)
                    continue;
                // Vector sheets get a rectangle fixed against the current view extents; other
                // sheets use the plain viewport rectangle.
                var ortho = SheetExtension.IsVector(sheetDoc);
                var rect = ortho ? SheetsHelper.GetFixedPortRect(s, port, curSheetExtents) : SheetsHelper.GetPortRect(s, port);
                var btn = Object.Instantiate(port3dButtonPrefab);
                btn.transform.parent = markers2dContainerTransform;
                var pos = rect.position;
                // The vertical coordinate is mirrored for the overlay, so a rectangle at y 0.2 is
                // placed at 0.8.
                pos.y = 1f - pos.y;
                btn.setPosition(pos);
                // A per-iteration copy, so each button's closure keeps its own viewport.
                vim.SViewPort portLocal = port;
                btn.clickCallback += () => {

                    System.Action<bool> cb = (bool isLoaded) =>
                    {
                        // The coroutine starts only when the load reports success.
                        if (isLoaded)
                            StartCoroutine(OpenSheetIn3d(sheetDoc, portLocal, curSheetPath));
                    };

                    ui.screens.SceneScreen.LoadTheSceneIfNotLoaded(cb);
                };
                port3dButtons.Add(btn);
            }
        }
        markers2dContainer.refreshRect();
    }

    public override void Clear()
    {
        foreach (var b in port3dButtons)
        {
            // The button is detached before Destroy because Unity defers the actual destruction to
            // the end of the frame.
            b.gameObject.transform.parent = null;
            Destroy(b.gameObject);
        }
        port3dButtons.Clear();
    }

    /// <summary>
    /// The plane passes through the viewport matrix's origin and faces against the view direction,
    /// and the camera centre is the port point (0.3, 0.5). The plane and the sheet are applied only
    /// after two frame ends have passed since the state change.
    /// </summary>
    IEnumerator OpenSheetIn3d(ralveto.Project.Sheet sheetDoc, vim.SViewPort port, string sheetPath)
    {
        Statistics.AddStat(vim.StatActionType.SectionCutOverSheet, null);
        Matrix4x4 tr = SheetsHelper.GetViewportMatrix(sheetDoc, port);
        var orig = tr.MultiplyPoint(Vector3.zero);
        var norm = SheetsHelper.GetPortViewDir(sheetDoc, port);
        var plane = new Plane(-norm, orig);
        var centerPos = SheetsHelper.ConvertPortPos2Scene(sheetDoc, port, new Vector2(0.3f, 0.5f));
        if (SheetExtension.IsVector(sheetDoc))
            aux.Singleton<SceneSheet>.Instance.UseDocumentLink(sheetPath);
        aux.Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SECTION_CUT;
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();
        aux.Singleton<SectionCut>.Instance.SetSectionPlane(plane, centerPos);
        aux.Singleton<SceneSheet>.Instance.SetSheet(sheetDoc, port, true, true);

    }
}

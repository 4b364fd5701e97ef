/*
 * Builds and keeps up a filterable, sorted list of level entries in an iGUI scroll view, plus a
 * separate entry for the camera's current level. Create starts a coroutine that clears the list,
 * lets ListOfLevelsBuilder add entries through OnLayerAdded, then sorts them and sizes the scroll
 * area. It runs once until a scene load or close marks the list stale again. Filter changes enable
 * or disable entries and resize the area. SelectLevel and SelectCurrentLevel mark one entry
 * selected and raise LevelSelected, and a click on an entry's visibility button is passed on as
 * SelectLevelButtonClicked.
 */
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using vim;

[RequireComponent(typeof(iGUIScrollView)), RequireComponent(typeof(ListOfLevelsBuilder))]
public class iGUILevelsList : MonoBehaviour {

    private ListOfLevelsBuilder levelsListBuilder;

    private iGUIScrollView levelsScrollView;

    // Used to speedup resorting
    private Transform levelsScrollViewTransform;

    [SerializeField]
    private LevelElementCurrent _CurrentCameraLevel;

    public iGUIScrollView holder {
        get {
            return levelsScrollView;
        }
    }

    private List<LevelElement> levels = new List<LevelElement>();

    private LevelElementBase _SelectedItem;

    /// <summary>
    /// True until a rebuild starts; scene load or close sets it back so the next Create rebuilds.
    /// </summary>
    private bool _NeedRebuildLevels = true;

    [SerializeField]
    private SimpleFilterViewImpl objectsFilterView;

    private FilterImpl<LevelElement> filter = new FilterImpl<LevelElement>();

    /// <summary>
    /// Raised at the end of each rebuild; SelectLevel adds one-shot retries here when its level is
    /// not listed yet.
    /// </summary>
    private event System.Action onListCreated;

    private void Awake() {
        levelsListBuilder = GetComponent<ListOfLevelsBuilder>();
        levelsScrollView = GetComponent<iGUIScrollView>();
        levelsScrollViewTransform = levelsScrollView.transform;
        // Both scene events clear the list at once and mark it for rebuild; the rebuild itself
        // waits for the next Create.
        aux.Singleton<SceneLoader>.Instance.SceneClosed += ClearLevelsList;
        aux.Singleton<SceneLoader>.Instance.SceneLoaded += ClearLevelsList;
        _CurrentCameraLevel.VisibilityButtonClicked += HandleCurrentVisibilityButtonClicked;
        // The filter is connected only when a filter view is assigned; otherwise PassFilter runs
        // with no request connected.
        if(objectsFilterView != null) {
            filter.ConnectRequest(new LevelFilterRequest(objectsFilterView));
            filter.OnFilterChanged += OnFilterChanged;
        }
        aux.Singleton<SettingsService>.Instance.CurrentSettings.UnitsChanged += HandleUnitsChanged;
    }

    private void HandleUnitsChanged(settings.UnitsEnum units) {
        foreach(var level in levels) {
            level.RefreshHeightLabel();
        }
        _CurrentCameraLevel.RefreshHeightLabel();
    }

    private void OnFilterChanged() {
        foreach(var level in levels) {
            // Disabled entries stay in levels; AdjustAreaHeight counts only the enabled ones.
            level.container.setEnabled(filter.PassFilter(level));
        }
        AdjustAreaHeight();
    }

    private void HandleCurrentVisibilityButtonClicked(LevelElementCurrent currentLevel) {
        if(SelectCurrentLevelButtonClicked != null) {
            SelectCurrentLevelButtonClicked();
        }
    }

    void OnDestroy() {
        // The singleton is checked first because it may already be gone when this object is
        // destroyed.
        if(aux.Singleton<SceneLoader>.Instance != null) {
            aux.Singleton<SceneLoader>.Instance.SceneClosed -= ClearLevelsList;
            aux.Singleton<SceneLoader>.Instance.SceneLoaded -= ClearLevelsList;
        }
    }

    public void Create() {
        // Clearing the flag before the coroutine starts means repeated Create calls while building
        // start no second rebuild.
        if(_NeedRebuildLevels) {
            _NeedRebuildLevels = false;
            StartCoroutine(RebuildLevelsList());
        }
    }

    private void ClearLevelsList(string str) {
        _NeedRebuildLevels = true;
        Clear();
    }

    private void Clear() {
        _SelectedItem = null;
        levelsScrollView.removeAll();
        levels.Clear();
        
    }
    
    /// <summary>
    /// Clears first, so entries from an earlier build never mix with the new ones.
    /// </summary>
    private System.Collections.IEnumerator RebuildLevelsList() {
        Clear();
        var coroutine = levelsListBuilder.BuildItems(OnLayerAdded);
        // The builder's enumerator is stepped by hand and each yielded value passed on, so its
        // waits run inside this coroutine.
        while(coroutine.MoveNext()) {
            yield return coroutine.Current;
        }
        levelsScrollView.refreshRect();
        SortItems();
        AdjustAreaHeight();
        if(onListCreated != null) onListCreated();
    }

    public event System.Action<vim.LevelDef> SelectLevelButtonClicked;

    public event System.Action SelectCurrentLevelButtonClicked;

    public event System.Action<LevelElementBase> LevelSelected;

    private void OnLayerAdded(LevelElement levelGUI) { // Handle when new level added
        // Each new entry gets the current filter state right away, before sorting or resizing.
        levels.Add(levelGUI);
        levelGUI.container.setEnabled(filter.PassFilter(levelGUI));
        levelGUI.transform.parent = levelsScrollViewTransform; // Place to scroll
        levelGUI.VisibilityButtonClicked += HandleVisibilityButtonClicked; // Add Listener
    }

    /// <summary>
    /// Works on a copy without null entries, so levels itself keeps its insertion order. Each
    /// entry's GameObject is renamed by its sorted position; for example the entry at index 7
    /// becomes "007.level".
    /// </summary>
    private void SortItems() {
        var tmplevels = new List<LevelElement>();
        foreach(LevelElement level in levels) {
            if(level == null) {
                continue;
            }
            tmplevels.Add(level);
        }
        tmplevels.Sort(LevelElementBase.Comparer);
        for(int i = 0; i < tmplevels.Count; ++i) {
            tmplevels[i].gameObject.name = i.ToString("000") + ".level";
        }
        levelsScrollView.refreshRect();
    }

    /// <summary>
    /// Assumes every row is as tall as the first item; for example rows 30 high with 4 enabled
    /// entries give an area height of 120. With no items the height is 0.
    /// </summary>
    private void AdjustAreaHeight() {
        if(levelsScrollView.items.Length > 0) {
            float itemHeight = levelsScrollView.items[0].getAbsoluteRectNonScaled().height;
            levelsScrollView.areaHeight = itemHeight * levels.FindAll((l) => l.container.enabled).Count;
        } else {
            levelsScrollView.areaHeight = 0;
        }
        levelsScrollView.refreshRect();
    }

    private void HandleVisibilityButtonClicked(LevelElement levelGUI) {
        // A click on the entry that is already selected raises nothing.
        if(_SelectedItem == levelGUI) {
            return;
        }
        if(SelectLevelButtonClicked != null) {
            SelectLevelButtonClicked(levelGUI.level);
        }
    }

    public void SetCurrentHeight(float height) {
        _CurrentCameraLevel.SetHeight(height);
    }

    public void SelectCurrentLevel() {
        SelectItem(_CurrentCameraLevel);
    }

    /// <summary>
    /// If the level is found, it is selected at once and nothing is queued.
    /// </summary>
    public void SelectLevel(LevelDef level) {
        foreach(var l in levels) {
            if(l.level == level) {
                SelectItem(l);
                return;
            }
        }

        // Otherwise a retry is queued for the end of the next rebuild. The second delegate removes
        // the handler after its first run, so each retry runs once; if the level is still missing,
        // that retry queues a new one.
        System.Action listCreated = () => SelectLevel(level);
        listCreated += () => onListCreated -= listCreated;
        onListCreated += listCreated;
    }

    private void SelectItem(LevelElementBase level) {
        // The previous selection, which may be the current-camera entry, is unselected before the
        // new one is marked.
        if(_SelectedItem != null) {
            _SelectedItem.Unselect();
        }
        level.Select();
        _SelectedItem = level;
        if(LevelSelected != null) {
            LevelSelected(_SelectedItem);
        }
    }

    //animates clipping on new level
    System.Collections.IEnumerator AnimateClipping(float from, float to) {
        const float time = 0.4f;
        var timeLeft = time;
        while(timeLeft > 0) {
            // Goes from 0 to nearly 1 as time runs out; for example 0.1 s into the 0.4 s run,
            // timeLeft is 0.3 and the factor is 0.25.
            var lerpFactor = 1.0f - (timeLeft / time);
            SceneBuilder2.Instance.SetMapClipping(Mathf.Lerp(from, to, lerpFactor));
            timeLeft -= Time.deltaTime;
            yield return null;
        }

        // The last frame's factor stops short of 1, so the final value is set exactly here.
        SceneBuilder2.Instance.SetMapClipping(to);
    }
}

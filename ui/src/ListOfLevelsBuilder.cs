/*
 * A coroutine that creates one LevelElement from itemPrefab for each level of the current scene.
 * Each row is initialized and handed to the caller's action, and the coroutine yields the fraction
 * of levels processed so far.
 */
using UnityEngine;
using System.Collections;
using System;

public class ListOfLevelsBuilder : MonoBehaviour {
    public GameObject itemPrefab;

    private T CreateItem<T>() where T : Component {
        GameObject instance = Instantiate(itemPrefab);
        if (instance == null)
            return null;
        return instance.GetComponent<T>();
    }

    public IEnumerator BuildItems(Action<LevelElement> actionOnTheItem) {
        if (actionOnTheItem == null)
            yield break;

        vim.SceneDef sdef = SceneBuilder2.Instance.GetSceneDef();
        var layers = sdef.levels;
        float progress = 0;
        // Each handled level adds 1/Count. With 4 levels it yields 0.25, 0.5, 0.75 and 1, and a
        // level whose item could not be created yields nothing.
        float step = 1f / layers.Count;
        foreach (var layer in layers) {
            var item = CreateItem<LevelElement>();
            if (item == null)
                continue;
            item.Initialize(layer);
            actionOnTheItem(item);
            yield return progress += step;
        }
    }
}

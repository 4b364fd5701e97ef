/*
 * Builds pooled UI rows and group headers that describe an object, from either a plain key/value
 * list or tooltip entries. Each constructor picks a private generator. Generate gives that
 * generator the prefabs, asks it for rows and then groups, and copies out the display name it
 * found while building. Spawned objects are parented under the given transform. The tooltip-entry
 * generator builds rows and groups together the first time either list is requested and returns
 * the same cached lists after that.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class DescriptionsWrapper
{
    /// <summary>
    /// SetPrefabs must be called before the Generate methods, because the implementations return
    /// empty lists while the prefab they need is null.
    /// </summary>
    private interface ItemsGenerator
    {
        int EntriesCount();
        string GetName();

        void SetPrefabs(GameObject itemPrefab, GameObject groupPrefab);
        List<DecriptionRow> GenerateItems(Transform parent);
        List<DescriptionGroup> GenerateGroups(Transform parent);
    }

    /// <summary>
    /// Holds the prefabs and the pooled spawning helpers, with defaults that give no name, no
    /// entries and empty lists.
    /// </summary>
    private abstract class DefaultItemsGenerator : ItemsGenerator
    {
        protected GameObject groupPrefab;
        protected GameObject itemPrefab;

        public virtual string GetName()
        {
            return string.Empty;
        }

        public void SetPrefabs(GameObject itemPrefab, GameObject groupPrefab)
        {
            this.groupPrefab = groupPrefab;
            this.itemPrefab = itemPrefab;
        }

        #region Item generataion
        /// <summary>
        /// Resets visibility and highlighting because a pooled instance may keep state from its
        /// last use. Returns null when the prefab is null or the spawned object tests false under
        /// Unity's object-to-bool conversion.
        /// </summary>
        protected DecriptionRow AddRow(GameObject rowPrefab)
        {
            if (rowPrefab == null) return null;
            var holder = ObjectPoolExtensions.Spawn(rowPrefab);
            if (holder == false) return null;
            var item = holder.GetComponent<DecriptionRow>();
            item.RestoreVisibility();
            item.RemoveHighlighting();
            return item;
        }
        #endregion

        #region Group Generation
        /// <summary>
        /// Same pooling pattern as AddRow for group headers, but only visibility is reset.
        /// </summary>
        protected DescriptionGroup AddGroup(GameObject groupPrefab)
        {
            if (groupPrefab == null) return null;
            var holder = ObjectPoolExtensions.Spawn(groupPrefab);
            if (holder == false) return null;
            var group = holder.GetComponent<DescriptionGroup>();
            group.RestoreVisibility();

            return group;
        }
        #endregion

        public virtual List<DecriptionRow> GenerateItems(Transform parent)
        {
            return new List<DecriptionRow>();
        }

        public virtual List<DescriptionGroup> GenerateGroups(Transform parent)
        {
            return new List<DescriptionGroup>();
        }

        public virtual int EntriesCount()
        {
            return 0;
        }
    }

    /// <summary>
    /// Turns each key/value pair into one flat row and produces no groups.
    /// </summary>
    private class ItemsGeneratorFromList : DefaultItemsGenerator
    {
        string name = string.Empty;
        private readonly List<KeyValuePair<string, string>> entries;

        public ItemsGeneratorFromList(List<KeyValuePair<string, string>> entries)
        {
            if (entries == null)
                this.entries = new List<KeyValuePair<string, string>>();
            else
                this.entries = entries;
        }

        /// <summary>
        /// Spawns a fresh row for every pair on each call, so calling it a second time spawns
        /// another full set. A pair keyed exactly "Name:" is shown as "Object Name", and its value
        /// becomes what GetName returns; if several pairs have that key, the last one wins.
        /// </summary>
        public override List<DecriptionRow> GenerateItems(Transform parent)
        {
            if (itemPrefab == null) return new List<DecriptionRow>();

            var results = new List<DecriptionRow>();
            foreach (var entry in entries)
            {
                string key = entry.Key;
                if (entry.Key == "Name:")
                {
                    name = entry.Value;
                    key = "Object Name";
                }

                var val = AddRow(itemPrefab);
                val.Set(key, entry.Value);
                val.transform.parent = parent;

                results.Add(val);
            }
            return results;
        }

        public override string GetName()
        {
            return name;
        }

        public override int EntriesCount()
        {
            return entries.Count;
        }
    }

    public DescriptionsWrapper(List<ToolTip.Entry> entries)
    {
        generator = new ItemsGeneratorFromEntries(entries);
    }

    public DescriptionsWrapper(List<KeyValuePair<string, string>> entries)
    {
        generator = new ItemsGeneratorFromList(entries);
    }

    private readonly ItemsGenerator generator;
    public string Name = string.Empty;
    /// <summary>
    /// Empty until Generate runs. After that they hold the list the generator returned, which for
    /// tooltip entries is the generator's own cached list.
    /// </summary>
    private List<DecriptionRow> items = new List<DecriptionRow>();
    private List<DescriptionGroup> groups = new List<DescriptionGroup>();

    public int EntriesCount()
    {
        return generator.EntriesCount();
    }

    public List<DecriptionRow> GetItems()
    {
        return items;
    }

    public List<DescriptionGroup> GetGroups()
    {
        return groups;
    }

    private class ItemsGeneratorFromEntries : DefaultItemsGenerator
    {
        string name = string.Empty;
        private readonly List<ToolTip.Entry> entries;
        private readonly List<DescriptionGroup> groups = new List<DescriptionGroup>();
        private readonly List<DecriptionRow> items = new List<DecriptionRow>();
        /// <summary>
        /// Set at the start of generate, so whichever of GenerateItems or GenerateGroups runs first
        /// builds everything, using the parent passed to that first call.
        /// </summary>
        private bool isGenerated;

        public ItemsGeneratorFromEntries(List<ToolTip.Entry> entries)
        {
            if (entries == null)
                this.entries = new List<ToolTip.Entry>();
            else
                this.entries = entries;
        }

        public override List<DescriptionGroup> GenerateGroups(Transform parent)
        {
            if (groupPrefab == null) return new List<DescriptionGroup>();
            if (!isGenerated) generate(parent);
            return groups;
        }

        public override List<DecriptionRow> GenerateItems(Transform parent)
        {
            if (itemPrefab == null) return new List<DecriptionRow>();
            if (!isGenerated) generate(parent);

            return items;
        }

        #region Items And Group Generation
        /// <summary>
        /// Puts plain entries first, in their given order, and category entries after them, sorted
        /// by ordinal CategoryName, then walks that list once. A category spawns a group header
        /// plus one row per property, and each of those rows is also added to the group. A plain
        /// entry spawns one row; a key of exactly "Name" is shown as "Object Name" and sets the
        /// name.
        /// </summary>
        private void generate(Transform parent)
        {
            isGenerated = true;

            var itemsCollection = new List<ToolTip.Entry>();
            var groupsCollection = new List<ToolTip.Entry>();
            foreach (ToolTip.Entry entry in entries)
            {
                if (entry.isCategory)
                    groupsCollection.Add(entry);
                else
                    itemsCollection.Add(entry);                
            }

            groupsCollection.Sort((entry, entry1) => 
                string.Compare(entry.CategoryName, entry1.CategoryName, System.StringComparison.Ordinal));
            
            itemsCollection.AddRange(groupsCollection);
            // we should sort entries by isCategory attribute

            {
                // Sort index shared by rows and groups. It advances once per category property and
                // once more per entry. With one plain entry followed by a category of two
                // properties, the plain row gets 0, the group and its first row get 1, the second
                // row gets 2, and the next entry starts at 4.
                int order = 0;
                foreach (ToolTip.Entry entry in itemsCollection)
                {
                    if (entry.isCategory)
                    {
                        DescriptionGroup group = AddGroup(groupPrefab);
                        if (group != null)
                        {
                            group.SetName(entry.CategoryName);
                            group.transform.parent = parent;
                            group.SetOrder(order);
                        }

                        foreach (KeyValuePair<string, string> prop in entry.props)
                        {
                            DecriptionRow row = AddRow(itemPrefab);
                            row.Set(prop.Key, prop.Value);
                            row.transform.parent = parent;
                            row.SetOrder(order);
                            items.Add(row);
                            if (group != null) group.AddDescription(row);
                            order++;
                        }

                        if (group != null) groups.Add(group);
                    }
                    else
                    {
                        var key = entry.key;
                        if (entry.key == "Name")
                        {
                            name = entry.value;
                            key = "Object Name";
                        }
                        var row = AddRow(itemPrefab);
                        row.Set(key, entry.value);
                        row.transform.parent = parent;
                        row.SetOrder(order);
                        items.Add(row);
                    }

                    order++;
                }
            }
        }
        #endregion

        public override string GetName()
        {
            return name;
        }

        /// <summary>
        /// Counts one per entry plus one per category property, which matches the rows plus group
        /// headers that generate builds. A plain entry and a category with three properties give 1
        /// + (1 + 3) = 5.
        /// </summary>
        public override int EntriesCount()
        {
            int count = 0;

            foreach (ToolTip.Entry entry in entries)
            {
                count++;
                if (entry.isCategory)
                    count += entry.props.Count;
            }

            return count;
        }
    }

    /// <summary>
    /// Yields progress 0.5 after the rows are built and 1.0 after the groups and the name are read.
    /// The prefabs are set first because both generators return empty lists without them.
    /// </summary>
    public IEnumerator Generate(Transform parent, GameObject itemPrefab, GameObject groupPrefab)
    {
        float progress = 0;
        generator.SetPrefabs(itemPrefab, groupPrefab);
        items = generator.GenerateItems(parent);
        progress += 0.5f;
        yield return progress;
        groups = generator.GenerateGroups(parent);
        Name = generator.GetName();
        progress += 0.5f;
        yield return progress;
    }
}

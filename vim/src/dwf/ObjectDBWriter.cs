/*
 * Receives parsed DWF property sets, objects and instances through the IParseDWFWriteHandler
 * callbacks and stores them in a SQLite database as tables of string hashes. Property sets from
 * OnProperties are kept in memory under the hash of their id and linked to each other through
 * their refs, including refs to sets that arrive later. Objects then gather their own properties
 * plus everything reachable through refs, and for each category/name pair the first one found
 * wins. Each string is stored once per hash in StringsDictionary, each property becomes a
 * PropertyKeysValues row of hashes, and instances get rows with parent links in the two hierarchy
 * tables. The constructor creates and empties the tables, and OnBegin and OnEnd wrap all callback
 * writes in one transaction.
 */
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using ralveto.db;
using vim;

namespace dwf {
    public class ObjectDBWriter : IParseDWFWriteHandler
    {
        /// <summary>
        /// A property set plus the other sets it refers to; CollectProperties walks this graph to
        /// flatten it into one list.
        /// </summary>
        class PropertiesContainer
        {
            public List<IDefinedProperty> properties;
            public List<PropertiesContainer> refs;

            /// <summary>
            /// Adds each property unless an existing one has both its category and its name.
            /// With no list yet, a copy of the incoming list is taken, so later merges leave the
            /// caller's list as it is.
            /// </summary>
            public void MergeProperties(List<IDefinedProperty> otherProperties) 
            {
                
                if (this.properties == null) 
                {
                    this.properties = new List<IDefinedProperty>(otherProperties);
                    return;
                }

                // Only entries present before this call are compared, so equal pairs inside
                // otherProperties are all added: existing [(A,x)] merged with incoming
                // [(A,x),(B,y),(B,y)] gives [(A,x),(B,y),(B,y)].
                int existingPropCount = this.properties.Count;
                
                foreach (IDefinedProperty newProp in otherProperties) 
                {
                    bool anyFound = false;
                    for (int pi = 0; pi < existingPropCount; pi++) 
                    {
                        IDefinedProperty existingProp = this.properties[pi];
                        //- if new one contains an uncommon prop with an equivalent common prop object then ignore
                        if (existingProp.HashCategory == newProp.HashCategory && existingProp.HashName == newProp.HashName) 
                        {
                            anyFound = true;
                            break;
                        }
                    }
                    // On a match the property already held is kept and the incoming one is
                    // dropped.
                    if (!anyFound)
                    {
                        this.properties.Add(newProp);
                    }
                }
            }


            /// <summary>
            /// Merges pp's own properties first, then walks its refs depth first, so a property met
            /// earlier in that walk beats an equal category/name found deeper; a container reached
            /// by two paths is merged twice but adds nothing new the second time.
            /// </summary>
            public void CollectProperties(PropertiesContainer pp) 
            {
                if (pp.properties != null) 
                {
                    this.MergeProperties(pp.properties);
                }
                if (pp.refs != null) 
                {
                    foreach (PropertiesContainer nref in pp.refs) 
                    {
                        this.CollectProperties(nref);
                    }
                }
            }
        }

        /// <summary>
        /// Opened by the constructor; every table write in this class goes through it.
        /// </summary>
        private SQLite.SQLiteConnection dbc;
        /// <summary>
        /// Hashes already written to StringsDictionary, shared by categories, names and values;
        /// because the constructor empties the table, this set mirrors it, and a string whose hash
        /// equals an earlier one is never stored.
        /// </summary>
        HashSet<uint> stringHashes = new HashSet<uint>();
        /// <summary>
        /// Ids that have a row in ObjectsInSceneHierarchy; a child id found here takes the Update
        /// path instead of a new insert.
        /// </summary>
        HashSet<uint> objectInSceneHashes = new HashSet<uint>();
        /// <summary>
        /// Ids that have a row in ObjectPropertiesHierarchy, so later calls for the same id keep
        /// the first ParentProperties.
        /// </summary>
        HashSet<uint> objectPropertiesHashes = new HashSet<uint>();
        /// <summary>
        /// Hash => Property representation
        /// </summary>
        Dictionary<uint, PropertiesContainer> dictProperties = new Dictionary<uint, PropertiesContainer>();
        /// <summary>
        /// Hash To set of origins
        /// </summary>
        Dictionary<uint, HashSet<uint>> dictRefBacklinks = new Dictionary<uint, HashSet<uint>>();


        /// <summary>
        /// Creates the four tables if needed and deletes all their rows in one transaction, so each
        /// run starts empty and the hash sets match the tables; on any exception it rolls back and
        /// sets IsValid to false.
        /// </summary>
        public ObjectDBWriter(string path)
        {
            this.IsValid = true;
            this.dbc = new SQLite.SQLiteConnection(path, true);
            try
            {
                this.dbc.RunInTransaction(() =>
                {
                    this.dbc.CreateTable<ObjectsInSceneHierarchy>();
                    this.dbc.CreateTable<ObjectPropertiesHierarchy>();
                    this.dbc.CreateTable<PropertyKeysValues>();
                    this.dbc.CreateTable<StringsDictionary>();

                    this.dbc.DeleteAll<ObjectsInSceneHierarchy>();
                    this.dbc.DeleteAll<ObjectPropertiesHierarchy>();
                    this.dbc.DeleteAll<PropertyKeysValues>();
                    this.dbc.DeleteAll<StringsDictionary>();
                });
            }
            catch (Exception)
            {
                dbc.Rollback();
                this.IsValid = false;
            }
        }


        /// <summary>
        /// False only when table setup in the constructor threw.
        /// </summary>
        public bool IsValid 
        {
            get;
            private set;
        }

        /// <summary>
        /// Everything written by the callbacks stays in this transaction until OnEnd commits it.
        /// </summary>
        public void OnBegin()
        {
            this.dbc.BeginTransaction();
        }

        public void OnEnd()
        {
            this.dbc.Commit();
        }

        /// <summary>
        /// Same as the four-argument overload with no numeric container refs.
        /// </summary>
        public void OnProperties(string id, string refs, List<IDefinedProperty> _properties)
        {
            OnProperties(id, refs, _properties, null);
        }

        /// <summary>
        /// Writes the object's properties merged with every set reachable from the hash tokens of
        /// each Refs string; no hierarchy rows are written.
        /// </summary>
        public void OnObject(IDefinedObject defObject)
        {
            uint hashedId = vim.Hash.Int(defObject.Id);

            PropertiesContainer allProperties = this.CollectProperties(defObject.Refs, defObject.Properties);
            this.WritePropertiesImpl(hashedId, allProperties.properties);
        }

        /// <summary>
        /// Like OnObject, then records the instance in both hierarchy tables with InstanceObjectId
        /// as its property parent and the ids in InstanceChildrenId as its scene children.
        /// </summary>
        public void OnObjectInstance(IDefinedObject defObject)
        {
            uint hashedId = vim.Hash.Int(defObject.Id);
            
            {
                PropertiesContainer allProperties = this.CollectProperties(defObject.Refs, defObject.Properties);
                this.WritePropertiesImpl(hashedId, allProperties.properties);
            }

            this.WriteObjectInstanceImpl(hashedId, defObject.Id, defObject.InstanceObjectId, defObject.InstanceChildrenId);
        }

        /// <summary>
        /// Registers a property set under the hash of id and writes nothing yet; the list is stored
        /// as given, not copied. A second set with the same hash, even from a different id that
        /// hashes alike, throws.
        /// </summary>
        public void OnProperties(string id, string refs, List<IDefinedProperty> _properties, List<uint> propertyContainerRefs)
        {
            uint hashedId = vim.Hash.Int(id);
            
            if (this.dictProperties.ContainsKey(hashedId)) 
            {
                throw new Exception("Duplicate property encountered");
            }

            PropertiesContainer pc = new PropertiesContainer();
            pc.properties = _properties;
            this.dictProperties.Add(hashedId, pc);
            // Links this set to its own refs and to earlier sets that were waiting for it.
            ResolveRefs(hashedId, refs, propertyContainerRefs, pc);
        }
        /// <summary>
        /// refId is merged only if it names a registered set, while every refs token must already
        /// be registered; parentId becomes this object's ParentProperties and no children are
        /// written.
        /// </summary>
        public void OnObject(string id, string refs, List<IDefinedProperty> _properties, uint refId, uint parentId)
        {
            uint hashedId = vim.Hash.Int(id);

            PropertiesContainer allProperties = this.CollectProperties(refs, _properties);
            if (this.dictProperties.ContainsKey(refId)) 
            {
                allProperties.CollectProperties(this.dictProperties[refId]);
            }
            this.WritePropertiesImpl(hashedId, allProperties.properties);
            this.WriteObjectInstanceImpl(hashedId, id, parentId, null);
        }

        /// <summary>
        /// Records only the hierarchy rows, with objectId as the property parent; no properties are
        /// written.
        /// </summary>
        public void OnObjectInstance(string id, uint objectId)
        {
            uint hashedId = vim.Hash.Int(id);
            this.WriteObjectInstanceImpl(hashedId, id, objectId, null);
        }

        //- resolve Refs etc./ Only get us properties if a property definition is first found
        void ResolveRefs(uint hashedId, string refs, List<uint> propertyContainerRefs, PropertiesContainer pc)
        {
            //undo others' references to us
            if (this.dictRefBacklinks.ContainsKey(hashedId))
            {
                //we were referenced by others
                var hashSetOrigins = this.dictRefBacklinks[hashedId];
                // Each set that named this hash before it existed now gets this container in its
                // refs; the waiting entry is then removed, since later lookups find the hash in
                // dictProperties.
                foreach (uint originId in hashSetOrigins) 
                {
                    if (this.dictProperties[originId].refs == null) 
                    {
                        this.dictProperties[originId].refs = new List<PropertiesContainer>();
                    }
                    this.dictProperties[originId].refs.Add(pc);
                }

                //clearup
                this.dictRefBacklinks.Remove(hashedId);
            }

            //resolve our own references
            if (String.IsNullOrEmpty(refs)) {
                // With refs null or empty the method ends here, before propertyContainerRefs is
                // read.
                return;
            }
            if (pc.refs == null) {
                pc.refs = new List<PropertiesContainer>();
            }
            // A known hash is linked at once, and an unknown one records this set as waiting on
            // it, so the order of OnProperties calls does not matter. Example: B refers to A
            // before A arrives, so dictRefBacklinks[hash(A)] = {hash(B)}, and registering A adds
            // it to B's refs.
            Action<uint> refProcessor = (h) => {
                if (this.dictProperties.ContainsKey(h)) 
                {
                    pc.refs.Add(this.dictProperties[h]);
                }
                else 
                {
                    if (this.dictRefBacklinks.ContainsKey(h))
                    {
                        this.dictRefBacklinks[h].Add(hashedId);
                    }
                    else 
                    {
                        this.dictRefBacklinks.Add(h, new HashSet<uint>() { hashedId });
                    }
                }
            };
            vim.Hash.ProcessHashTokens(refs, refProcessor);

            if (propertyContainerRefs != null) 
            {
                // Numeric refs are linked the same way as the string tokens.
                propertyContainerRefs.ForEach(refProcessor);
            }
        }

        /// <summary>
        /// Starts from the given list itself, so merged properties are appended to the caller's
        /// list; every hash token must already be in dictProperties, or the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        PropertiesContainer CollectProperties(List<string> refs, List<IDefinedProperty> properties)
        {
            PropertiesContainer topProp = new PropertiesContainer();
            topProp.properties = properties;
            if (refs != null && refs.Count > 0) 
            {
                foreach (string refsnode in refs) 
                {
                    vim.Hash.ProcessHashTokens(refsnode, (h) => {
                        topProp.CollectProperties(this.dictProperties[h]);
                    });
                }
            }

            return topProp;
        }

        /// <summary>
        /// Same as the list overload for a single refs string, with the same rule that every token
        /// must be registered.
        /// </summary>
        PropertiesContainer CollectProperties(string refs, List<IDefinedProperty> properties)
        {
            PropertiesContainer topProp = new PropertiesContainer();
            topProp.properties = properties;
            vim.Hash.ProcessHashTokens(refs, (h) => {
                topProp.CollectProperties(this.dictProperties[h]);
            });

            return topProp;
        }
        /// <summary>
        /// Writes one PropertyKeysValues row per property, keyed by hashedId and holding the hashes
        /// of category, name and value; a string goes into StringsDictionary only the first time
        /// its hash is seen. Rows for a repeated hashedId are not filtered, so writing the same id
        /// twice repeats its rows.
        /// </summary>
        void WritePropertiesImpl(uint hashedId, List<IDefinedProperty> properties)
        {
            if (properties != null) 
            {
                foreach (IDefinedProperty prop in properties) 
                {
                    // One row object serves up to three inserts; Id and Value are set before each
                    // one.
                    StringsDictionary strings = new StringsDictionary();
                    if (!this.stringHashes.Contains(prop.HashCategory))
                    {
                        this.stringHashes.Add(prop.HashCategory);
                        strings.Id = prop.HashCategory;
                        strings.Value = prop.Category;
                        this.dbc.Insert(strings);
                    }
                    if (!this.stringHashes.Contains(prop.HashName))
                    {
                        stringHashes.Add(prop.HashName);
                        strings.Id = prop.HashName;
                        strings.Value = prop.Name;
                        this.dbc.Insert(strings);
                    }
                    if (!this.stringHashes.Contains(prop.HashValue)) {
                        stringHashes.Add(prop.HashValue);
                        strings.Id = prop.HashValue;
                        strings.Value = prop.Value;
                        this.dbc.Insert(strings);
                    }
                    PropertyKeysValues pkv = new PropertyKeysValues();
                    pkv.Id = hashedId;
                    pkv.GroupKeyId = prop.HashCategory;
                    pkv.KeyId = prop.HashName;
                    pkv.ValueId = prop.HashValue;
                    this.dbc.Insert(pkv);
                }
            }
        }
        
        /// <summary>
        /// Writes the property-parent row and the scene row for hashedId at most once each, then
        /// attaches any children listed in instanceChildrenId.
        /// </summary>
        void WriteObjectInstanceImpl(uint hashedId, string id, uint hashedObjectId, string instanceChildrenId)
        {
            //simple instance relationship
            if (!this.objectPropertiesHashes.Contains(hashedId))
            {
                var objDescendant = new ObjectPropertiesHierarchy() {
                    Id = hashedId,
                    ParentProperties = hashedObjectId
                };
                this.dbc.Insert(objDescendant);
                this.objectPropertiesHashes.Add(hashedId);
            }

            //create the hierarchy of object/ instances
            if (!this.objectInSceneHashes.Contains(hashedId))
            {
                // ParentObject stays 0 here; a parent is set only when this id appears as another
                // instance's child.
                var instHierarchy = new ObjectsInSceneHierarchy() {
                    EvvirelId = hashedId,
                    Guid = id,

                    Properties = hashedId,
                };

                this.dbc.Insert(instHierarchy);
                this.objectInSceneHashes.Add(hashedId);
            }

            // A null separator array splits on any whitespace and empty entries are dropped, so "a
            // b" yields the two ids a and b.
            if (!String.IsNullOrEmpty(instanceChildrenId))
            {
                //init the references to the Geometry/Instances hierarchy
                string[] childrenIds = instanceChildrenId.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                int cc = childrenIds.Length;
                for (int ci = 0; ci < cc; ci++)
                {
                    uint hashedChild = vim.Hash.Int(childrenIds[ci]);
                    var objSceneDescendant = new ObjectsInSceneHierarchy() {
                        EvvirelId = hashedChild,
                        Guid = childrenIds[ci],
                        Properties = hashedChild,
                        ParentObject = hashedId,
                    };

                    // A child first seen here is inserted with this parent; a child that already
                    // has a row, for example from its own earlier instance call with ParentObject
                    // 0, is passed to Update with this parent instead.
                    if (!this.objectInSceneHashes.Contains(hashedChild))
                    {
                        this.dbc.Insert(objSceneDescendant);
                        this.objectInSceneHashes.Add(hashedChild);
                    }
                    else
                    {
                        this.dbc.Update(objSceneDescendant);
                    }
                }
            }
        }
    }
}

/*
 * Keeps a scene as lists of content-hashed chunks (textures, light maps, materials, meshes,
 * objects and lights) and moves them between memory and a remote store. LoadChunks reads a JSON
 * table of per-category hash lists and records which hashes count as inserted. It then rebuilds
 * each category through a load filter, reusing chunks already held in chunksHashMap, and turns id
 * placeholders in materials and objects into real texture and mesh references once those lists are
 * filled. PutChunks uploads whatever the put filter does not skip, and CollectChunks merges
 * in-memory duplicates by hash, rewriting references and renumbering ids. Loading and uploading
 * can run several categories on pool threads, joined with EndInvoke before cross-references are
 * resolved.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using MindTouch.IO;
using LitJson;
using ralveto;
using ralveto.description;
using ralveto.difference;
using ralveto.scene;
using ICSharpCode.SharpZipLib.Core;
using Object = ralveto.scene.Object;
using Texture = ralveto.scene.Texture;
using Material = ralveto.scene.Material;
using Mesh = ralveto.scene.Mesh;
using Light = ralveto.scene.Light;
using Lod = ralveto.scene.Lod;
using Surface = ralveto.scene.Surface;

namespace amazon.lib
{
	/// <summary>
	/// Adds hash-based chunk bookkeeping, per-category change tracking and remote load and store to
	/// the base scene; the six category lists it works on (Textures, LightMaps, Materials, Meshes,
	/// Objects, Lights) come from the base class.
	/// </summary>
	class Scene2 : ralveto.scene.Scene
	{
        /// <summary>
        /// Category names serve as keys into categoryChanges, categoryLocallyChanges and
        /// categoryConflicts, and are also passed as the category to the store calls.
        /// </summary>
        internal const string TexturesCategory = "Textures";
        internal const string LightMapsCategory = "LightMaps";
        internal const string MaterialsCategory = "Materials";
        internal const string LightsCategory = "Lights";
        internal const string MeshesCategory = "Meshes";
        internal const string ObjectsCategory = "Objects";
        /// <summary>
        /// 8388608 is 8 × 1024 × 1024; it is passed as the batch size to BatchWrite for textures,
        /// light maps and meshes.
        /// </summary>
        const int maxBatchSize = 8388608;

        [Hidden]
        internal IDictionary<ulong, Chunk> chunksHashMap = new Dictionary<ulong, Chunk>(vim.UInt64Comparer.Instance);

        [Hidden]
        internal IDictionary<string, Changes> categoryChanges;

        [Hidden]
        internal IDictionary<string, Changes> categoryLocallyChanges;

        [Hidden]
        internal IDictionary<string, IDictionary<int, string>> categoryConflicts;

        BelbevikProject project;

        /// <summary>
        /// Guards the lazy creation in CreateLoadFilter, which can run on several pool threads at
        /// once during a multi-threaded load.
        /// </summary>
        object categoryConflictsLock = new object();

        internal Scene2(BelbevikProject project)
	    {
            this.project = project;
        }

        [Hidden]
	    public bool IsLoaded
	    {
	        get
	        {
	            // True once at least one mesh is present, so a scene holding only textures or
	            // lights still reads as not loaded.
	            return Meshes.Count > 0;
	        }
	    }

        [Hidden]
	    internal int NumChunks
	    {
            get { return chunksHashMap.Count; }
	    }

        /// <summary>
        /// Static, so it is shared by every Scene2; LoadChunks and PutChunks overwrite it, and
        /// doPutChunks writes under its string form.
        /// </summary>
        internal static int currentRevision = 0;

        internal static string CurrentRevisionStr
        {
            // Formatted with the invariant culture so the revision string has no culture-dependent
            // digits or separators.
            get { return currentRevision.ToString(CultureInfo.InvariantCulture); }
        }

        

        /// <summary>
        /// Static; holds the table most recently deserialized by LoadChunks.
        /// </summary>
        internal static VimTable currentVimTable = null;

        /// <summary>
        /// Drives the parser over the whole stream, feeding each yielded value to progress, and
        /// returns parser.Error; progress is forced to 1 once parsing ends, whatever the last
        /// yielded value was.
        /// </summary>
        internal string LoadFromStream(Stream stream, BelbevikProgressArgs progress)
        {
            ralveto.description.Parser parser = new ralveto.description.Parser();
            ralveto.Serializer.SceneBuilder b = new ralveto.Serializer.SceneBuilder(parser, this);

            foreach (float p in parser.Parse(stream))
            {
                progress.SetValue(Convert.ToSingle(p));
            }
            progress.SetValue(1f);
            
            return parser.Error;
        }

        /// <summary>
        /// Repoints one material map when it refers to a merged duplicate: with the pair (5, 2), a
        /// map whose Id is 5 becomes Textures[2]. The ref parameter lets it overwrite the
        /// material's own field, and a null map is left alone.
        /// </summary>
        void correctMatTexture(ref Texture map, KeyValuePair<int, int> id)
        {
            if (map != null)
            {
                if (map.Id == id.Key)
                {
                    map = Textures[id.Value];
                }
            }
        }

        /// <summary>
        /// Drops every element whose Id is a key in lst, then renumbers the survivors so Id equals
        /// list position. With Ids 0..4 and lst holding key 3, the element at index 3 goes and the
        /// old Id 4 becomes 3. Elements that are not ISceneElement are never removed or renumbered
        /// but still take up an index.
        /// </summary>
        static void removeUnusedAndUpdateChunksId<T>(IList<T> chunks, List<KeyValuePair<int, int>> lst)
        {
            for (int i = 0; i < chunks.Count; i++)
            {
                ISceneElement data = chunks[i] as ISceneElement;
                if (data == null) continue;
                // Exists scans lst for every element, so the pass costs elements × duplicates.
                if (lst.Exists(delegate(KeyValuePair<int, int> it) { return it.Key == data.Id; }))
                {
                    chunks.RemoveAt(i);
                    // Stepping back one revisits the index that the element after the removed one
                    // has just moved into.
                    i--;
                }
            }

            // A second pass, after all removals, makes ids dense from 0, matching the positions
            // other code uses to index these lists.
            for (int ci = 0; ci < chunks.Count; ci++)
            {
                ISceneElement chunk = chunks[ci] as ISceneElement;
                if (chunk == null) continue;
                chunk.Id = ci;
            }
        }

        /// <summary>
        /// Deduplicates each category in turn, taking hashes from vimTable when given. Each
        /// callback receives (duplicate id, kept id) pairs and repoints whatever refers to a
        /// duplicate before the list is compacted. The order follows the references: materials hold
        /// textures, mesh surfaces hold materials, objects hold meshes, and lights hold an object
        /// index.
        /// </summary>
        internal void CollectChunks(VimTable vimTable = null)
        {
            Belbevik.SetWriteChunksAsId(false);
            Stopwatch sw = Stopwatch.StartNew();

            // Texture references are repointed while ids are still the old ones, since both
            // correctMatTexture and the sky box loop compare against the original Id values.
            UpdateChunks(Textures, vimTable == null ? null : vimTable.Textures, delegate(List<KeyValuePair<int, int>> lst)
                {
                    foreach (var id in lst)
                    {
                        foreach (Material m in Materials)
                        {
                            correctMatTexture(ref m.DiffuseMap, id);
                            correctMatTexture(ref m.SpecularMap, id);
                            correctMatTexture(ref m.NormalMap, id);
                        }
                        if (Environment.SkyBoxTexturesId != null)
                        {
                            for (int i = 0; i < Environment.SkyBoxTexturesId.Length; i++)
                            {
                                if (Environment.SkyBoxTexturesId[i] == id.Key)
                                {
                                    Environment.SkyBoxTexturesId[i] = id.Value;
                                }
                            }
                        }
                    }

                    // Sky box ids are plain indices that compaction would shift, so the Texture
                    // objects are captured first and their new positions looked up afterwards; a
                    // sky box id of 4 becomes 3 if one texture before it is removed.
                    Texture[] tempSkyBoxTextures = null;
                    if (Environment.SkyBoxTexturesId != null)
                    {
                        tempSkyBoxTextures = new Texture[Environment.SkyBoxTexturesId.Length];
                        for (int i = 0; i < Environment.SkyBoxTexturesId.Length; i++)
                        {
                            tempSkyBoxTextures[i] = Textures[Environment.SkyBoxTexturesId[i]];
                        }
                    }
                    
                    removeUnusedAndUpdateChunksId(Textures, lst);

                    if (tempSkyBoxTextures != null)
                    {
                        for (int i = 0; i < Environment.SkyBoxTexturesId.Length; i++)
                        {
                            // IndexOf gives -1 for a texture no longer in the list.
                            Environment.SkyBoxTexturesId[i] = Textures.IndexOf(tempSkyBoxTextures[i]);
                        }
                    }
                });

            // Objects refer to light maps by index, so each object's light-map textures are
            // captured as objects (with duplicates redirected to the kept one), the list is
            // compacted, and the indices are restored by IndexOf.
            UpdateChunks(LightMaps, vimTable == null ? null : vimTable.LightMaps, delegate(List<KeyValuePair<int, int>> lst)
                {
                    Dictionary<Object, List<LightMapTexture>> tempChunks = new Dictionary<Object, List<LightMapTexture>>();
                    foreach (Object obj in Objects)
                    {
                        List<LightMapTexture> lsttemp = new List<LightMapTexture>();
                        foreach (var l in obj.lightMaps)
                        {
                            int lmId = l.LightMapTextureId;
                            foreach (var id in lst)
                            {
                                // Replaces a duplicate's id with the id of the kept light map
                                // before that map is looked up.
                                if (id.Key == lmId) lmId = id.Value;
                            }
                            lsttemp.Add(LightMaps[lmId]);
                        }
                        if (lst.Count > 0)
                        {
                            tempChunks.Add(obj, lsttemp);
                        }  
                    }
                    removeUnusedAndUpdateChunksId(LightMaps, lst);
                    foreach (var obj in Objects)
                    {
                        List<LightMapTexture> lsttemp;
                        if (tempChunks.TryGetValue(obj, out lsttemp))
                        {
                            // i walks lsttemp in the same order it was filled from obj.lightMaps,
                            // so each entry goes back to the light map it came from.
                            int i = 0;
                            foreach (var l in obj.lightMaps)
                            {
                                l.LightMapTextureId = LightMaps.IndexOf(lsttemp[i++]);
                            }
                        }
                    }
                });

            // Surfaces hold Material objects rather than indices, so once they point at the kept
            // material no index needs recovering after compaction.
            UpdateChunks(Materials, vimTable == null ? null : vimTable.Materials, delegate(List<KeyValuePair<int, int>> lst)
                {
                    foreach (var id in lst)
                    {
                        foreach (Mesh mesh in Meshes)
                        {
                            foreach (Lod lod in mesh.Lods)
                            {
                                foreach (Surface surface in lod.Surfaces)
                                {
                                    if (surface.Material.Id == id.Key)
                                    {
                                        surface.Material = Materials[id.Value];
                                    }
                                }
                            }
                        }
                    }

                    removeUnusedAndUpdateChunksId(Materials, lst);
                });

            // Objects hold Mesh references, so only those pointing at a duplicate are swapped;
            // objects without a mesh are skipped.
            UpdateChunks(Meshes, vimTable == null ? null : vimTable.Meshes, delegate(List<KeyValuePair<int, int>> lst)
                {
                    foreach (var id in lst)
                    {
                        foreach (Object obj in Objects)
                        {
                            if (obj.Mesh != null && obj.Mesh.Id == id.Key)
                            {
                                obj.Mesh = Meshes[id.Value];
                            }
                        }
                    }

                    removeUnusedAndUpdateChunksId(Meshes, lst);
                });

            // Lights store an object index in objCount. A light whose index is in range captures
            // its object (redirected if it was a duplicate), and after compaction the index is
            // recovered by IndexOf. A light whose objCount is not below Objects.Count keeps its
            // value.
            UpdateChunks(Objects, vimTable == null ? null : vimTable.Objects, delegate(List<KeyValuePair<int, int>> lst)
                {
                    Dictionary<Light, Object> tempChunks = new Dictionary<Light, Object>();
                    foreach (Light l in Lights)
                    {
                        if (l.objCount < Objects.Count)
                        {
                            int objId = l.objCount;
                            foreach (var id in lst)
                            {
                                if (id.Key == objId) objId = id.Value;
                            }
                            tempChunks.Add(l, Objects[objId]);
                        }
                    }

                    removeUnusedAndUpdateChunksId(Objects, lst);

                    foreach (Light l in Lights)
                    {
                        Object obj;
                        if (tempChunks.TryGetValue(l, out obj))
                        {
                            l.objCount = Objects.IndexOf(obj);
                        }
                    }
                });

            // Lights come last and nothing here refers to them, so they only need compacting.
            UpdateChunks(Lights, vimTable == null ? null : vimTable.Lights, delegate(List<KeyValuePair<int, int>> lst)
                {
                    removeUnusedAndUpdateChunksId(Lights, lst);
                });
        }

        /// <summary>
        /// Resets each list's ids to their positions without removing anything, in the same
        /// category order CollectChunks uses.
        /// </summary>
        internal void FixChunksId()
        {
            UpdateChunkId(Textures);
            UpdateChunkId(LightMaps);
            UpdateChunkId(Materials);
            UpdateChunkId(Meshes);
            UpdateChunkId(Objects);
            UpdateChunkId(Lights);
        }

        /// <summary>
        /// When hashes are supplied there must be one per chunk, or NeedCommitException is thrown.
        /// A supplied hash that fails to parse is recomputed from Data. The first chunk per hash is
        /// registered and later ones produce (own Id, kept Id) pairs: for A(Id 0, h1), B(Id 1, h2),
        /// C(Id 2, h1) the map gains h1→A and h2→B and the callback gets [(2, 0)]. The callback
        /// runs only if at least one duplicate was found.
        /// </summary>
        void UpdateChunks<T>(ICollection<T> chunks, string[] chunksHashes, Action<List<KeyValuePair<int, int>>> updateDepends) where T : Chunk
        {
            if (chunksHashes != null && chunksHashes.Length != chunks.Count)
            {
                throw new NeedCommitException(typeof(T).Name + " : chunksHashes.Length(" + chunksHashes.Length + ") != chunks.Count(" +
                                              chunks.Count + ")");
            }
            List<KeyValuePair<int, int>> ids = null;
            int i = 0;
            foreach (var chunk in chunks)
            {
                bool tp = false;
                if (chunksHashes != null)
                {
                    // tryParse writes straight into chunk.Hash; i advances only when hashes are
                    // supplied, keeping it in step with the enumeration.
                    tp = Extensions.tryParse(chunksHashes[i++], out chunk.Hash);
                }

                if (!tp)
                {
                    chunk.Hash = Extensions.getHash(chunk.Data);
                }

                Chunk tochunk;
                if (chunksHashMap.TryGetValue(chunk.Hash, out tochunk))
                {
                    // A duplicate that is not an ISceneElement is neither registered nor reported,
                    // so it stays in the list unchanged.
                    ISceneElement data = chunk as ISceneElement;
                    if (data != null)
                    {
                        if (ids == null)
                        {
                            ids = new List<KeyValuePair<int, int>>();
                        }
                        ids.Add(new KeyValuePair<int, int>((chunk as ISceneElement).Id, (tochunk as ISceneElement).Id));
                    }
                }
                else
                {
                    chunksHashMap.Add(chunk.Hash, chunk);
                }
            }

            if (ids != null)
            {
                updateDepends(ids);
            }
        }

        /// <summary>
        /// Numbers elements by enumeration position; non-ISceneElement items are skipped but still
        /// consume a number.
        /// </summary>
        void UpdateChunkId<T>(IEnumerable<T> chunks) where T : Chunk
        {
            int i = 0;

            foreach (var chunk in chunks)
            {
                ISceneElement data = chunk as ISceneElement;
                if (data != null)
                {
                    data.Id = i;
                }
                i++;
            }
        }

        /// <summary>
        /// Returns null for an unknown hash, but throws SceneConflictException with "typeMismatch"
        /// when the hash is held by a chunk of another type, such as a mesh hash looked up as a
        /// texture.
        /// </summary>
        T findChunk<T>(ulong otherChunk) where T : Chunk
        {
            Chunk c;
            if (chunksHashMap.TryGetValue(otherChunk, out c))
            {
                T res = c as T;
                if (res == null)
                {
                    throw new SceneConflictException(otherChunk, "typeMismatch");
                }

                return res;
            }
            return null;
        }

        /// <summary>
        /// Reads count bytes from pos (count -1 means the whole stream). In HierStream file mode,
        /// RawData wraps that range, reusing the HierStream passed by ref across calls. Otherwise
        /// the data is decompressed into memory, directly for the whole stream or from a copied
        /// slice. The name comes from "Name" metadata.
        /// </summary>
        static void readTexFrom(Texture tex, Stream stream, NameValueCollection metadata, ref HierStream currentTexElementsStream, byte[] tmp_buffer, string groupMasterKey = null, int pos = 0, int count = -1, ChunkedMemoryStream tmpDecompStream = null)
        {
            if (count == -1) count = (int)stream.Length;
            if (HierStream.IsUseFileStream)
            {
                tex.RawData = HierStream.Create(stream, ref currentTexElementsStream, groupMasterKey, pos, count, tmp_buffer);
            }
            else
            {
                // Only a read of the whole stream can be decompressed in place; any narrower range
                // is first copied into its own MemoryStream.
                if (pos == 0 && count == stream.Length)
                {
                    tex.RawData = Utils.DecompressChunked(stream, tmp_buffer, tmpDecompStream);
                }
                else
                {
                    using (MemoryStream newstream = new MemoryStream())
                    {
                        ralveto.Utils.Copy(stream, newstream, pos, count, tmp_buffer);
                        tex.RawData = Utils.DecompressChunked(newstream, tmp_buffer, tmpDecompStream);
                    }
                }
            }

            tex.FileName = S3Sample.GetMetadataValue(metadata, "Name");
            // Only light maps carry a Format value.
            LightMapTexture lmtex = tex as LightMapTexture;
            if (lmtex != null)
            {
                string strFormat = S3Sample.tryGetMetadata(metadata, "Format");
                // TryParse also fails on a missing value, so a light map without Format metadata
                // falls back to 3 and an error is logged.
                if (!int.TryParse(strFormat, out lmtex.Format))
                {
                    lmtex.Format = 3;
                    Log.Write("Error parsing LightMap format");
                }
            }
        }

        /// <summary>
        /// Always sets the id. When chunksSet is null or contains the hash, it downloads the object
        /// keyed by the decimal hash string into memory with its metadata and reads it as a
        /// texture; it returns false only when chunksSet excludes the hash.
        /// </summary>
        static bool getTexture<T>(int id, ulong hash, HashSet<ulong> chunksSet, string category, T tex, byte[] tmp_buffer) where T : Texture
        {
            tex.Id = id;
            HierStream currentTexElementsStream = null;
            if (chunksSet == null || chunksSet.Contains(hash))
            {
                using (var stream = new MemoryStream())
                {
                    NameValueCollection metadata = new NameValueCollection();

                    S3Sample.ReadingAnObject(hash.ToString(CultureInfo.InvariantCulture), stream, category, metadata);
                    tex.Hash = hash;
                    readTexFrom(tex, stream, metadata, ref currentTexElementsStream, tmp_buffer, null);
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null when the category's inserted list is empty, which tells loaders to keep the
        /// current list. Otherwise it makes sure the category has a conflict map, maps locally
        /// inserted hashes to current chunk ids, and passes the project a predicate that tells
        /// whether a hash is already held as a T. That predicate can throw through findChunk on a
        /// type mismatch.
        /// </summary>
        ILoadFilter CreateLoadFilter<T>(string category) where T : Chunk
        {
            var inserted = Belbevik.GetInsertedChunks(categoryChanges, category);
            if (inserted != null && inserted.Count == 0)
            {
                return null;
            }
            var locallyInserted = Belbevik.GetInsertedChunks(categoryLocallyChanges, category);
            IDictionary<int, String> tempConflicts;
            // Loaders for different categories call this concurrently in the multi-threaded path,
            // and each needs its own conflict map, created once.
            lock (categoryConflictsLock)
            {
                if (categoryConflicts == null)
                {
                    categoryConflicts = new Dictionary<string, IDictionary<int, string>>();
                }

                if (!categoryConflicts.TryGetValue(category, out tempConflicts))
                {
                    tempConflicts = new Dictionary<int, string>(vim.IntComparer.Instance);
                    categoryConflicts.Add(category, tempConflicts);
                }
            }
            Dictionary<int, ulong> idtoHash = new Dictionary<int, ulong>(vim.IntComparer.Instance);
            if (locallyInserted != null)
            {
                foreach (var h in locallyInserted)
                {
                    Chunk c;
                	// A hash not in the map leaves c null, which the as-cast turns into a skipped
                	// entry.
                	chunksHashMap.TryGetValue(h, out c);
                    ISceneElement data = c as ISceneElement;
                    if (data != null)
                    {
                        idtoHash.Add(data.Id, h);
                    }
                }
            }

            return project.GetLoadedFilter(delegate(ulong hash) { return findChunk<T>(hash) != null; }, category,
                                           inserted, idtoHash, tempConflicts);
        }

        /// <summary>
        /// A null or empty list creates no entry; Dictionary.Add throws if cat is already present,
        /// so each category may be added only once.
        /// </summary>
        void addCat(string cat, string[] list)
        {
            if (list != null && list.Length > 0)
            {
                if (categoryChanges == null)
                {
                    categoryChanges = new Dictionary<string, Changes>();
                }
                categoryChanges.Add(cat, new Changes
                {
                    inserted = new List<string>(list)
                });
            }
        }

        /// <summary>
        /// Overwrites the inserted list only for categories that already have an entry; it reads
        /// categoryChanges without a null check and is only called once that dictionary exists.
        /// </summary>
        void fillCats(string cat, string[] list)
        {
            Changes ch;
            if (categoryChanges.TryGetValue(cat, out ch))
            {
                if (ch != null) ch.inserted = new List<string>(list);
            }
        }

        /// <summary>
        /// On the first load each non-empty category records the table's full hash list as
        /// inserted, so everything is loaded. Later, and only when S3Sample.UseS3_DB is set, the
        /// lights, materials and objects entries are refreshed from the new table.
        /// </summary>
        void createChanges(VimTable sc2)
        {
            if (categoryChanges == null)
            {
                addCat(LightMapsCategory, sc2.LightMaps);
                addCat(LightsCategory, sc2.Lights);
                addCat(MaterialsCategory, sc2.Materials);
                addCat(MeshesCategory, sc2.Meshes);
                addCat(ObjectsCategory, sc2.Objects);
                addCat(TexturesCategory, sc2.Textures);
            }
            else if (S3Sample.UseS3_DB)
            {
                fillCats(LightsCategory, sc2.Lights);
                fillCats(MaterialsCategory, sc2.Materials);
                fillCats(ObjectsCategory, sc2.Objects);
            }
        }

        /// <summary>
        /// Sets the shared revision, parses the JSON table, records changes and loads every
        /// category, either in parallel or in order. Returns whether any category replaced or added
        /// chunks or the environment. In the sequential order, textures come before materials and
        /// meshes before objects, because materials and objects resolve their id placeholders
        /// against those lists as they load.
        /// </summary>
        internal bool LoadChunks(int revision, string new_json_scene, BelbevikProgressArgs progress, bool bCheck = true)
        {
            Stopwatch sw = Stopwatch.StartNew();
            currentRevision = revision;
            bool bChanged = false;
            bool bAsync = S3Sample.UseAsync;
            VimTable sc2 = Belbevik.Deserialize<VimTable>(new_json_scene);
            createChanges(sc2);
            currentVimTable = sc2;
            if (bAsync)
            {
                bChanged = LoadChunksMultiThread(sc2, progress, bCheck);
            }
            else
            {
                // Counts go in the order tex, lm, mtrl, light, mesh, obj, which must match both
                // the objType enum and the objWeight array.
                ProgressHelper ph = new ProgressHelper(progress, sc2.Textures.Length, sc2.LightMaps.Length, sc2.Materials.Length, sc2.Lights.Length, sc2.Meshes.Length, sc2.Objects.Length);
                Belbevik.SetWriteChunksAsId(false);
                float stat = 0;
                // One 64 KiB scratch buffer (65536 = 64 × 1024) is shared by the sequential
                // loaders; the parallel path gives each worker its own.
                byte[] tmp_buffer = new byte[65536];
                LoadTextures(sc2, ph, ref bChanged, tmp_buffer);
                // stat adds up each category's weighted share, so progress reaches a fraction
                // built from the six per-category steps.
                progress.SetValue(stat += ph.getStep(ProgressHelper.objType.tex));
                LoadLightmaps(sc2, ph, ref bChanged, tmp_buffer);
                progress.SetValue(stat += ph.getStep(ProgressHelper.objType.lm));
                
                // Passing false makes materials resolve their texture maps right away against the
                // Textures just loaded.
                LoadMaterials(sc2, ph, ref bChanged, false);
                progress.SetValue(stat += ph.getStep(ProgressHelper.objType.mtrl));
                LoadEnvironment(sc2, ref bChanged);
                LoadMeshes(sc2, ph, ref bChanged, tmp_buffer);
                progress.SetValue(stat += ph.getStep(ProgressHelper.objType.mesh));
                LoadObjects(sc2, ph, ref bChanged, false);
                progress.SetValue(stat += ph.getStep(ProgressHelper.objType.obj));
                LoadLights(sc2, ph, ref bChanged);
            }
            Log.Write("LoadChunks : {0} ms", sw.ElapsedMilliseconds);
            return bChanged;
        }
        
        /// <summary>
        /// Returns null when the category's inserted list is empty, so nothing in it is uploaded;
        /// otherwise the project's filter decides which hashes to skip.
        /// </summary>
        IFilter CreatePutFilter(string category)
        {
            var inserted = Belbevik.GetInsertedChunks(categoryChanges, category);
            if (inserted != null && inserted.Count == 0)
            {
                return null;
            }
            return project.GetPutFilter(category, inserted);
        }

        /// <summary>
        /// Uploads every category. A revision string that fails to parse leaves currentRevision at
        /// 0, as TryParse does. Progress weights use the counts of the lists in memory.
        /// </summary>
        internal void PutChunks(String revisionStr, BelbevikProgressArgs progress)
        {
            Stopwatch sw = Stopwatch.StartNew();
            Int32.TryParse(revisionStr, out currentRevision);
            ProgressHelper ph = new ProgressHelper(progress, Textures.Count, LightMaps.Count, Materials.Count, Lights.Count, Meshes.Count, Objects.Count);
            bool bAsync = S3Sample.UseAsync;
            if (bAsync)
            {
                PutChunksMultiThread(ph);
            }
            else
            {
                float stat = 0;
                PutTextures(ph);
                progress.SetValue(stat += ph.getStep(ProgressHelper.objType.tex));
                PutLightmaps(ph);
                progress.SetValue(stat += ph.getStep(ProgressHelper.objType.lm));
                PutMaterials(ph);
                progress.SetValue(stat += ph.getStep(ProgressHelper.objType.mtrl));
                PutLights(ph);
                progress.SetValue(stat += ph.getStep(ProgressHelper.objType.light));
                PutMeshes(ph);
                progress.SetValue(stat += ph.getStep(ProgressHelper.objType.mesh));
                PutObjects(ph);
                // The last step sets progress to 1 outright rather than adding the objects' share.
                progress.SetValue(1f);
            }
            Log.Write("PutChunks : {0} ms", sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Rethrows the given exception; null is ignored.
        /// </summary>
        void CheckException(Exception e)
        {
            if (e != null)
            {
                throw e;
            }
        }

        /// <summary>
        /// These delegates mirror the loader signatures so BeginInvoke can run the loaders on pool
        /// threads; a ref flag only comes back to the caller through the matching EndInvoke.
        /// </summary>
        delegate void LoadTexDelegate(VimTable t, ProgressHelper ph, ref bool b, byte[] buf);
        delegate List<Material> LoadMaterialDelegate(VimTable t, ProgressHelper ph, ref bool b, bool bAsync);
        delegate List<Material> LoadMeshDelegate(VimTable t, ProgressHelper ph, ref bool b, byte[] buf, LoadMaterialDelegate loadMat, IAsyncResult loadMatRes);
        delegate List<Material> LoadObjDelegate(VimTable t, ProgressHelper ph, ref bool b, LoadMeshDelegate loadMat, IAsyncResult loadMatRes);
		delegate void PutChunksDelegate(ProgressHelper ph);

		/// <summary>
		/// Blocks until the material loader ends, taking its flag into b, and only then loads
		/// meshes; it returns the materials whose texture maps still have to be resolved.
		/// </summary>
		List<Material> AsyncLoadMesh(VimTable t, ProgressHelper ph, ref bool b, byte[] buf, LoadMaterialDelegate loadMat, IAsyncResult loadMatRes)
		{
			List<Material> mtrls = loadMat.EndInvoke(ref b, loadMatRes);
			LoadMeshes(t, ph, ref b, buf);
			return mtrls;
		}

		List<Material> AsyncLoadObj(VimTable t, ProgressHelper ph, ref bool b, LoadMeshDelegate loadMeshes, IAsyncResult loadMeshesRes)
		{
			List<Object> objects = LoadObjects(t, ph, ref b, true);
			List<Material> mtrls = loadMeshes.EndInvoke(ref b, loadMeshesRes);
			foreach (Object obj in objects)
			{
				if (obj.Mesh != null)
					obj.Mesh = obj.Mesh.Id != -1 ? Meshes[obj.Mesh.Id] : null;
			}
			LoadLights(t, ph, ref b);
			return mtrls;
		}

		/// <summary>
		/// Starts textures, light maps and the chain of materials then meshes on pool threads, and
		/// meanwhile loads the environment, objects and lights on this thread. Objects and
		/// materials load in deferred mode, so their mesh and texture placeholders are resolved
		/// only after the workers that fill Meshes and Textures have been joined.
		/// </summary>
		internal bool LoadChunksMultiThread(VimTable sc2, BelbevikProgressArgs progress, bool bCheck = true)
		{
			bool bChanged = false;
			ProgressHelper ph = new ProgressHelper(progress, sc2.Textures.Length, sc2.LightMaps.Length, sc2.Materials.Length, sc2.Lights.Length,
													  sc2.Meshes.Length, sc2.Objects.Length);
			Belbevik.SetWriteChunksAsId(false);
			LoadTexDelegate loadTextures = LoadTextures;
			// Each worker gets its own 64 KiB buffer, since these buffers are scratch space and
			// concurrent use would mix their contents.
			IAsyncResult loadTexturesRes = loadTextures.BeginInvoke(sc2, ph, ref bChanged, new byte[65536], null, null);
            LoadTexDelegate loadLightmaps = LoadLightmaps;
            IAsyncResult loadLightmapsRes = loadLightmaps.BeginInvoke(sc2, ph, ref bChanged, new byte[65536], null, null);
			LoadMaterialDelegate loadMaterials = LoadMaterials;
			IAsyncResult loadMatRes = loadMaterials.BeginInvoke(sc2, ph, ref bChanged, true, null, null);
			LoadEnvironment(sc2, ref bChanged);
			LoadMeshDelegate loadMeshes = AsyncLoadMesh;
			IAsyncResult loadMeshesRes = loadMeshes.BeginInvoke(sc2, ph, ref bChanged, new byte[65536], loadMaterials, loadMatRes, null, null);
			// Objects load while meshes are still loading, so the returned objects keep
			// placeholder meshes that carry only an Id.
			List<Object> objects = LoadObjects(sc2, ph, ref bChanged, true);
			LoadLights(sc2, ph, ref bChanged);
			// Each EndInvoke writes a worker's final flag into bWorker, which is OR-ed into
			// bChanged right after and reused for the next join.
			bool bWorker = false;
			List<Material> mt = loadMeshes.EndInvoke(ref bWorker, loadMeshesRes);
			bChanged |= bWorker;
			// Meshes is complete only after the mesh chain is joined, so placeholder Ids become
			// real meshes here; Id -1 means no mesh.
			foreach (Object obj in objects)
			{
				if (obj.Mesh != null)
					obj.Mesh = obj.Mesh.Id != -1 ? Meshes[obj.Mesh.Id] : null;
			}
			// Textures must be joined before materials' map Ids are looked up in Textures below.
			loadTextures.EndInvoke(ref bWorker, loadTexturesRes);
			bChanged |= bWorker;
			if (mt != null)
			{
				foreach (Material mtr in mt)
				{
					if (mtr.DiffuseMap != null)
					{
						mtr.DiffuseMap = mtr.DiffuseMap.Id != -1 ? Textures[mtr.DiffuseMap.Id] : null;
						mtr.SpecularMap = mtr.SpecularMap.Id != -1 ? Textures[mtr.SpecularMap.Id] : null;
						mtr.NormalMap = mtr.NormalMap.Id != -1 ? Textures[mtr.NormalMap.Id] : null;
					}

				}
			}
            // Light maps are joined last because nothing in this method reads LightMaps.
            loadLightmaps.EndInvoke(ref bWorker, loadLightmapsRes);
            bChanged |= bWorker;
			return bChanged;
		}
		
		/// <summary>
		/// Only records how many chunks the filter loaded, and only when a filter ran.
		/// </summary>
		void PostLoadChunks<T>(IList<T> chunks, string category, ref bool bChanged, ILoadFilter filter) where T : Chunk
		{
		    if (filter != null)
		    {
                AddStatisticEntry(category, filter.NumLoaded, 0, true);
		    }
		}

        /// <summary>
        /// Reuses a chunk already held under this hash: gives it the table position as id, appends
        /// it and advances progress. Returns false for an unknown hash, and throws through
        /// findChunk when the hash belongs to a chunk of another type.
        /// </summary>
        bool AddExisting<T>(ulong hash, int id, IList<T> chunks, ProgressHelper.Item ph1) where T : Chunk
        {
            var chunk = findChunk<T>(hash);
            if (chunk != null)
            {
                ISceneElement data = chunk as ISceneElement;
                if (data != null)
                {
                    data.Id = id;
                }
                chunks.Add(chunk);
                ph1.IncrementProgress(); 
                return true;
            }
            return false;
        }

        void TryClear<T>(IList<T> chunks)
        {
            chunks.Clear();
        }

	    /// <summary>
	    /// With no filter the Textures list is left as it is. Otherwise it is rebuilt in table
	    /// order: known hashes are reused, and each other hash the filter does not skip goes
	    /// through GetLoaded. Its callbacks fetch a single stored object, read from a slice of a
	    /// grouped stream, and store the result. The local copy bChanged2 exists because lambdas
	    /// cannot capture a ref parameter.
	    /// </summary>
	    void LoadTextures(VimTable sc2, ProgressHelper ph, ref bool bChanged, byte[] tmp_buffer = null)
		{
			// tex_i is incremented before use, so the first table entry gets 0. The lambdas
			// capture the variable itself and read its value when they run.
			int tex_i = -1;
            ProgressHelper.Item ph1 = ph.CreateFor(ProgressHelper.objType.tex);
            bool bChanged2 = bChanged;
		    ILoadFilter filter = CreateLoadFilter<Texture>(TexturesCategory);
			if (filter != null)
			{
                // The list is rebuilt from empty, so positions follow the table as entries are
                // appended or stored.
                TryClear(Textures);

				using (ChunkedMemoryStream tmpDecompStream = new ChunkedMemoryStream())
				{
					HierStream currentTexElementsStream = null;
                    foreach (string s in sc2.Textures)
                    {
                        tex_i++;

                        ulong hash;
                        Extensions.tryParse(s, out hash);
                        if (AddExisting(hash, tex_i, Textures, ph1))
                        {
                            continue;
                        }
                        if (!filter.IsSkip(hash))
                        {
                            filter.GetLoaded<Texture>(hash,
                                t =>
                                    {
                                        if (!getTexture(tex_i, hash, null, TexturesCategory, t, tmp_buffer))
                                        {
                                            t = getTexture(t.FileName);
                                            filter.SetChunk(hash, t);
                                        }
                                        // The hash is recomputed from the loaded data instead of
                                        // trusting the table string.
                                        t.Hash = Extensions.getHash(t.Data);
                                    },
                                (t, stream, el) =>
                                    {
                                        // el describes an element packed inside a larger stored
                                        // object: its master key, its offset in that object and
                                        // its length.
                                        readTexFrom(t, stream, el.metadata.toNameValueCollection(), ref currentTexElementsStream, tmp_buffer, el.masterKey, el.offsetInMaster, el.length, tmpDecompStream);
                                        t.Id = tex_i;
                                        t.Hash = Extensions.getHash(t.Data);
                                    },
                                null,
                                t =>
                                    {
                                        bChanged2 = true; 
                                        // Stores at the table position when that slot exists and
                                        // appends otherwise; with three entries and tex_i 3, the
                                        // texture is appended as index 3.
                                        if (tex_i < Textures.Count)
                                        {
                                            Textures[tex_i] = t;
                                        }
                                        else
                                        {
                                            Textures.Add(t);
                                        }
                                    }
                                );
                        }
                        ph1.IncrementProgress();
                    }
				}
			}
		    PostLoadChunks(Textures, TexturesCategory, ref bChanged2, filter);
            bChanged = bChanged2;
		}

        /// <summary>
        /// Same flow as LoadTextures for the LightMaps list. readTexFrom also parses each light
        /// map's Format metadata.
        /// </summary>
        void LoadLightmaps(VimTable sc2, ProgressHelper ph, ref bool bChanged, byte[] tmp_buf = null)
        {
            bool bChanged2 = bChanged;
            int tex_i = -1;
            ProgressHelper.Item ph1 = ph.CreateFor(ProgressHelper.objType.lm);

            ILoadFilter filter = CreateLoadFilter<LightMapTexture>(LightMapsCategory);
            if (filter != null)
            {
                TryClear(LightMaps);
                tex_i = -1;
                using (ChunkedMemoryStream tmpDecompStream = new ChunkedMemoryStream())
                {
                    HierStream currentTexElementsStream = null;
                    foreach (string s in sc2.LightMaps)
                    {
                        tex_i++;
                        ulong hash;
                        Extensions.tryParse(s, out hash);
                        if (AddExisting(hash, tex_i, LightMaps, ph1))
                        {
                            continue;
                        }
                        if (!filter.IsSkip(hash))
                        {
                            filter.GetLoaded<LightMapTexture>(hash,
                                t =>
                                {
                                    getTexture(tex_i, hash, null, LightMapsCategory, t, tmp_buf);
                                    t.Hash = Extensions.getHash(t.Data);
                                },
                                (t, stream, el) =>
                                {
                                    readTexFrom(t, stream, el.metadata.toNameValueCollection(), ref currentTexElementsStream, tmp_buf, el.masterKey, el.offsetInMaster, el.length, tmpDecompStream);
                                    t.Id = tex_i;
                                    t.Hash = Extensions.getHash(t.Data);
                                },
                                null,
                                t =>
                                {
                                    bChanged2 = true;
                                    if (tex_i < LightMaps.Count)
                                    {
                                        LightMaps[tex_i] = t;
                                    }
                                    else
                                    {
                                        LightMaps.Add(t);
                                    }
                                }
                                );
                        }
                        ph1.IncrementProgress();
                    }
                }
            }
            PostLoadChunks(LightMaps, LightMapsCategory, ref bChanged2, filter);
            bChanged = bChanged2;
        }

        /// <summary>
        /// Materials arrive only through the final callback. In synchronous mode each map
        /// placeholder is resolved against Textures, which must already be loaded. In deferred mode
        /// the material is also collected into the returned list so the caller can resolve it
        /// later. The returned list stays empty in synchronous mode.
        /// </summary>
        List<Material> LoadMaterials(VimTable sc2, ProgressHelper ph, ref bool bChanged, bool bAsync)
		{
            bool ch = bChanged;
            ILoadFilter filter = null;
            int tex_i = -1;
			List<Material> materials = new List<Material>();
            ProgressHelper.Item ph1 = ph.CreateFor(ProgressHelper.objType.mtrl);
            
		    if ((filter = CreateLoadFilter<Material>(MaterialsCategory)) != null)
		    {
                TryClear(Materials);

		        tex_i = -1;
		        foreach (string s in sc2.Materials)
		        {
		            tex_i++;
                    ulong hash;
                    Extensions.tryParse(s, out hash);
                    if (AddExisting(hash, tex_i, Materials, ph1))
                    {
                        continue;
                    }
                    if (!filter.IsSkip(hash))
                    {
                        filter.GetLoaded<Material>(hash, null, null, null,
                           m =>
                           {
                                if (bAsync)
                                {
                                    materials.Add(m);
                                }
                                else if (m.DiffuseMap != null)
                                {
                                    // The maps carry only an Id at this point; Id -1 means no
                                    // texture and becomes null.
                                    m.DiffuseMap = m.DiffuseMap.Id != -1 ? Textures[m.DiffuseMap.Id] : null;
                                    m.SpecularMap = m.SpecularMap.Id != -1 ? Textures[m.SpecularMap.Id] : null;
                                    m.NormalMap = m.NormalMap.Id != -1 ? Textures[m.NormalMap.Id] : null;
                                }

                                Materials.Add(m);
                           });
                    }
                    ph1.IncrementProgress();
		        }
                PostLoadChunks(Materials, MaterialsCategory, ref ch, filter);
		    }
            bChanged = ch;
            if (filter != null)
            {
                filter.Clean();
            }
		    return materials;
		}

        /// <summary>
        /// Decompresses the whole compressed stream into a new mesh. When a reusable chunked stream
        /// is given it is used as the target; otherwise a temporary stream is created and disposed
        /// right after SetData.
        /// </summary>
        Mesh createMesh(ChunkedMemoryStream compressedStream, byte[] tmp_buf, ChunkedMemoryStream tmpDecompressedStream)
        {
            Mesh mesh = new Mesh();
            if (tmpDecompressedStream == null)
            {
                using (var decompStream = Utils.Decompress2Stream(compressedStream, tmp_buf))
                {
                    mesh.SetData(decompStream);
                }
            }
            else
            {
                Utils.Decompress2ChunkedStream(compressedStream, tmp_buf, tmpDecompressedStream);
                mesh.SetData(tmpDecompressedStream);
            }

            return mesh;
        }

        /// <summary>
        /// Rebuilds Meshes when the filter is not null. For project version "v1.01" mesh data is
        /// decompressed and parsed through the parser, and the mesh is taken from the scene
        /// builder's GeometryCache; other versions go through createMesh or a HierStream. One
        /// parser, builder and pair of scratch streams are reused for every mesh.
        /// </summary>
        void LoadMeshes(VimTable sc2, ProgressHelper ph, ref bool bChanged, byte[] tmp_buf = null)
		{
			int tex_i = -1;
			bool ch = bChanged;

		    ProgressHelper.Item ph1 = ph.CreateFor(ProgressHelper.objType.mesh);
			ILoadFilter filter = null;
			if ((filter = CreateLoadFilter<Mesh>(MeshesCategory)) != null)
			{
                TryClear(Meshes);
                ralveto.description.Parser parser = new ralveto.description.Parser();
                var sceneBuilder = new ralveto.Serializer.SceneBuilder(parser, this);
			    using (ChunkedMemoryStream tmpMeshStream = new ChunkedMemoryStream())
			    {
                    using (ChunkedMemoryStream tmpDecompStream = new ChunkedMemoryStream())
                    {
                        HierStream currentElementsStream = null;
                        foreach (string s in sc2.Meshes)
                        {
                            tex_i++;
                            ulong hash;
                            Extensions.tryParse(s, out hash);
                            if (AddExisting(hash, tex_i, Meshes, ph1))
                            {
                                continue;
                            }
                            if (!filter.IsSkip(hash))
                            {
                                filter.GetLoaded<Mesh>(hash,
                                    m =>
                                    {
                                        // The scratch stream is rewound before each fetch so every
                                        // download starts writing at offset 0.
                                        tmpMeshStream.Position = 0;
                                        S3Sample.ReadingAnObject(hash.ToString(CultureInfo.InvariantCulture), tmpMeshStream, MeshesCategory, null);
                                        Mesh mesh;
                                        if (project.Params.version == "v1.01")
                                        {
                                            Utils.Decompress2ChunkedStream(tmpMeshStream, tmp_buf, tmpDecompStream);
                                            BinaryReader r = new BinaryReader(tmpDecompStream);
                                            parser.ParseMesh(r, 0);
                                            mesh = sceneBuilder.GeometryCache;
                                        }
                                        else
                                        {
                                            mesh = createMesh(tmpMeshStream, tmp_buf, tmpDecompStream);
                                            Meshes.Add(mesh);
                                        }
                                        mesh.Hash = Extensions.getHash(mesh.Data);
                                        filter.SetChunk(hash, mesh);
                                    },
                                   (m, stream, el) =>
                                   {
                                       // Data is copied out of the grouped stream unless
                                       // file-stream mode is on for a non-v1.01 project, in which
                                       // case HierStream reads the range in place. SetLength trims
                                       // bytes left over from a longer earlier mesh: after a
                                       // 1000-byte mesh, a 600-byte one would otherwise keep old
                                       // bytes 600 to 999.
                                       if (!HierStream.IsUseFileStream || project.Params.version == "v1.01")
                                       {
                                           tmpMeshStream.Position = 0;
                                           ralveto.Utils.Copy(stream, tmpMeshStream, el.offsetInMaster, el.length, tmp_buf);
                                           tmpMeshStream.Position = 0;
                                           tmpMeshStream.SetLength(el.length);
                                       }
                                       Mesh mesh;
                                       if (project.Params.version == "v1.01")
                                       {
                                           Utils.Decompress2ChunkedStream(tmpMeshStream, tmp_buf, tmpDecompStream);
                                           BinaryReader r = new BinaryReader(tmpDecompStream);
                                           parser.ParseMesh(r, 0);
                                           mesh = sceneBuilder.GeometryCache;
                                       }
                                       else
                                       {
                                           if (HierStream.IsUseFileStream)
                                           {
                                               mesh = new Mesh();
                                               mesh.SetData(HierStream.Create(stream, ref currentElementsStream, el.masterKey, el.offsetInMaster, el.length, tmp_buf));
                                           }
                                           else
                                           {
                                               mesh = createMesh(tmpMeshStream, tmp_buf, tmpDecompStream);
                                           }
                                           Meshes.Add(mesh);
                                       }
                                       mesh.Hash = Extensions.getHash(mesh.Data);
                                       // The hash is compared only when the data is fully in
                                       // memory, and a mismatch is just logged; the mesh is still
                                       // registered under the table hash.
                                       if (!HierStream.IsUseFileStream)
                                       {
                                           if (mesh.Hash != hash)
                                           {
                                               Log.Write("hash mismatch");
                                           }
                                       }
                                       filter.SetChunk(hash, mesh);
                                   },
                                   m => Meshes.Add(m),
                                    m => ch = true
                                    );
                            }
                            ph1.IncrementProgress();
                        }
                        // Runs once after all meshes are processed, not once per mesh.
                        Mesh.CleanupInternalData();
                    }
			    }
			}
		    PostLoadChunks(Meshes, MeshesCategory, ref ch, filter);
            bChanged = ch;
		}

		/// <summary>
		/// Same flow as LoadMaterials for Objects. In synchronous mode mesh placeholders resolve
		/// against Meshes at once, and in deferred mode new objects are returned so the caller can
		/// resolve them after meshes finish.
		/// </summary>
		List<Object> LoadObjects(VimTable sc2, ProgressHelper ph, ref bool bChanged, bool bAsync)
		{
			List<Object> objects = new List<Object>();
			bool ch = bChanged;
			ILoadFilter filter = null;
			int tex_i = -1;
		    ProgressHelper.Item ph1 = ph.CreateFor(ProgressHelper.objType.obj);
			if ((filter = CreateLoadFilter<Object>(ObjectsCategory)) != null)
			{
                TryClear(Objects);
			    tex_i = -1;
				foreach (string s in sc2.Objects)
				{
					tex_i++;
                    ulong hash;
                    Extensions.tryParse(s, out hash);
                    if (AddExisting(hash, tex_i, Objects, ph1))
                    {
                        continue;
                    }
                    if (!filter.IsSkip(hash))
                    {
                        filter.GetLoaded<Object>(hash, null, null, null,
                           o =>
                           {
                                if (bAsync)
                                {
                                    objects.Add(o);
                                }
                                else
                                {
                                    if (o.Mesh != null)
                                        o.Mesh = o.Mesh.Id != -1 ? Meshes[o.Mesh.Id] : null;
                                }

                                // Any newly loaded object marks the scene as changed.
                                if (!ch) ch = true;
                                Objects.Add(o);
                           });
                    }
                    ph1.IncrementProgress();
				}
                PostLoadChunks(Objects, ObjectsCategory, ref ch, filter);
			}
		    bChanged = ch;
            if (filter != null)
            {
                filter.Clean();
            }
		    return objects;
		}

		/// <summary>
		/// Rebuilds Lights when the filter is not null. A newly loaded light replaces the slot at
		/// its table position if one exists and is appended otherwise, and either way the scene
		/// counts as changed.
		/// </summary>
		void LoadLights(VimTable sc2, ProgressHelper ph, ref bool bChanged)
		{
			bool ch = bChanged;
			int tex_i = -1;
			ILoadFilter filter = null;
			if ((filter = CreateLoadFilter<Light>(LightsCategory)) != null)
			{
                TryClear(Lights);

				// The progress item is created inside the filter branch, so a skipped lights
				// category adds no progress.
				var ph1 = ph.CreateFor(ProgressHelper.objType.light);
				foreach (string s in sc2.Lights)
				{
					tex_i++;
                    ulong hash;
                    Extensions.tryParse(s, out hash);
                    if (AddExisting(hash, tex_i, Lights, ph1))
                    {
                        continue;
                    }
				    if (!filter.IsSkip(hash))
                    {
                        filter.GetLoaded<Light>(hash, null, null, null,
                           l =>
                           {
                               ch = true;

                               if (tex_i < Lights.Count)
                               {
                                   Lights[tex_i] = l;
                               }
                               else
                               {
                                   Lights.Add(l);
                               }
                           });
                    }
                    ph1.IncrementProgress();
				}
                PostLoadChunks(Lights, LightsCategory, ref ch, filter);
			}
		    bChanged = ch;
		}

        /// <summary>
        /// Replaces the whole environment from the table when there is no "Environment" change
        /// entry, or when that entry lists inserted items. An entry with a null or empty inserted
        /// list leaves the current environment and the flag untouched.
        /// </summary>
        void LoadEnvironment(VimTable sc2, ref bool bChanged)
		{
			Changes ch = null;
			if (categoryChanges != null)
			{
				categoryChanges.TryGetValue("Environment", out ch);
			}

		    if (ch == null || (ch.inserted != null && ch.inserted.Count > 0))
		    {
		        Changes chl = null;
		        if (categoryLocallyChanges != null)
		        {
		            categoryLocallyChanges.TryGetValue("Environment", out chl);
                }
                bChanged = true;
                Environment = sc2.Environment;
		    }
		}

        /// <summary>
        /// With no filter, the category's whole progress share is added and nothing is written. In
        /// UseWriteS3_DB mode the entire collection is serialized to JSON and written once under
        /// the current revision, provided any chunk is not skipped. Otherwise each chunk that is
        /// not skipped goes through a batch put, whose callback reports progress as a fraction of
        /// this category.
        /// </summary>
        void doPutChunks<T>(ProgressHelper ph, string category, ProgressHelper.objType progressType, ICollection<T> chunks) where T : Chunk
        {
            IFilter filter = CreatePutFilter(category);
            if (filter == null)
            {
                ph.IncrementFor(progressType);
                return;
            }
            if (S3Sample.UseWriteS3_DB)
            {
                foreach (T c in chunks)
                {
                    if (filter == null || !filter.IsSkip(c.Hash))
                    {
                        // The whole list is serialized, not just c, and break makes it a single
                        // write however many chunks qualify.
                        var val = JsonMapper.ToJson(chunks);
                        BelbevikProject.writeString(val, CurrentRevisionStr, category);
                        break;
                    }
                }
            }
            else
            {
                var putProcess = ph.CreateFor(progressType);
                using (var bw = S3Sample.DBClient.BatchPut(category, step => putProcess.IncrementProgress(step)))
                {
                    foreach (T c in chunks)
                    {
                        if (filter != null && filter.IsSkip(c.Hash))
                        {
                            continue;
                        }
                        bw.PutChunk(c);
                    }
                }
            }
            if (filter != null)
            {
                AddStatisticEntry(category, filter.NumProceeded);
            }
        }

        /// <summary>
        /// Uploads each texture that is not skipped, compressed and keyed by its decimal hash, with
        /// its file name as metadata. The cast requires RawData to hold a byte[] at this point.
        /// </summary>
        void PutTextures(ProgressHelper ph)
        {
            IFilter filter = CreatePutFilter(TexturesCategory);
		    if (filter == null)
		    {
                ph.IncrementFor(ProgressHelper.objType.tex);
                return;
		    }
			using (var bw = S3Sample.BatchWrite(TexturesCategory, maxBatchSize, 0))
			{
			    var putProcess = ph.CreateFor(ProgressHelper.objType.tex);
			    foreach (Texture t in Textures)
                {
                    if (filter == null || !filter.IsSkip(t.Hash))
                    {
                        using (MemoryStream ms = Utils.Compress((Byte[])t.RawData, -1))
                        {
                            // The metadata array is a key followed by its value; the name is first
                            // passed through MakeUSASCIICompatible.
                            bw.Add(t.Hash.ToString(CultureInfo.InvariantCulture), ms, TexturesCategory, new[] { "NameBase64", S3Sample.MakeUSASCIICompatible(t.FileName) });
                        }
                    }
                    putProcess.IncrementProgress();
			    }
                // The statistic uses filter.NumProceeded, the count kept by the filter rather than
                // by this loop.
                if (filter != null)
                {
                    AddStatisticEntry(TexturesCategory, filter.NumProceeded);
                }
            }
        }

        /// <summary>
        /// Same as PutTextures, except that the metadata is the light map's Format, the value
        /// readTexFrom parses back on load.
        /// </summary>
        void PutLightmaps(ProgressHelper ph)
        {
            IFilter filter = CreatePutFilter(LightMapsCategory);
            if (filter == null)
            {
                ph.IncrementFor(ProgressHelper.objType.lm);
                return;
            }
            using (var bw = S3Sample.BatchWrite(LightMapsCategory, maxBatchSize, 0))
            {
                var putProcess = ph.CreateFor(ProgressHelper.objType.lm);
                foreach (var lm in LightMaps)
                {
                    if (filter == null || !filter.IsSkip(lm.Hash))
                    {
                        using (MemoryStream ms = Utils.Compress((Byte[])lm.RawData, -1))
                        {
                            bw.Add(lm.Hash.ToString(CultureInfo.InvariantCulture), ms, LightMapsCategory, 
                                new[] { "Format", lm.Format.ToString(CultureInfo.InvariantCulture) });
                        }
                    }
                    putProcess.IncrementProgress();
                }
                if (filter != null)
                {
                    AddStatisticEntry(LightMapsCategory, filter.NumProceeded);
                }
            }
        }

		void PutMaterials(ProgressHelper ph)
		{
            doPutChunks(ph, MaterialsCategory, ProgressHelper.objType.mtrl, Materials);
		}

		void PutLights(ProgressHelper ph)
		{
            doPutChunks(ph, LightsCategory, ProgressHelper.objType.light, Lights);
		}

		/// <summary>
		/// First separates the meshes to upload from the skipped ones, counting skipped ones as
		/// progress right away. Each remaining mesh is then serialized with ralveto.Serializer,
		/// compressed and added to the batch under its decimal hash.
		/// </summary>
		void PutMeshes(ProgressHelper ph)
		{
            IFilter filter = CreatePutFilter(MeshesCategory);
		    if (filter == null)
		    {
                ph.IncrementFor(ProgressHelper.objType.mesh);
                return;
		    }
            using (var bw = S3Sample.BatchWrite(MeshesCategory, maxBatchSize, 0))
            {
                var putProcess = ph.CreateFor(ProgressHelper.objType.mesh);
                List<Mesh> res = new List<Mesh>();
                foreach (Mesh m in Meshes)
                {
                    if (filter != null && filter.IsSkip(m.Hash))
                    {
                        putProcess.IncrementProgress();
                        continue;
                    }
                    res.Add(m);
                }
                foreach (Mesh m in res)
                {
                    using (var objStream = new MemoryStream())
                    {
                        BinaryWriter objWriter = new BinaryWriter(objStream);
                        ralveto.Serializer.Write(m, objWriter);

                        // GetBuffer returns the stream's whole internal array, which can be longer
                        // than what was written, so the length is passed explicitly.
                        using (var ms = Utils.Compress(objStream.GetBuffer(), (int)objStream.Length))
                        {
                            bw.Add(m.Hash.ToString(CultureInfo.InvariantCulture), ms, MeshesCategory);
                        }
                    }
                    putProcess.IncrementProgress();
                }
                if (filter != null)
                {
                    AddStatisticEntry(MeshesCategory, filter.NumProceeded);
                }
            }
        }

		void PutObjects(ProgressHelper ph)
		{
            doPutChunks(ph, ObjectsCategory, ProgressHelper.objType.obj, Objects);
		}

		/// <summary>
		/// Runs five uploads on pool threads and meshes on this thread, then joins them all.
		/// EndInvoke rethrows any exception a worker raised. Every upload shares the same
		/// ProgressHelper.
		/// </summary>
		void PutChunksMultiThread(ProgressHelper ph)
		{
			PutChunksDelegate pTextures = PutTextures;
			IAsyncResult pTexturesRes = pTextures.BeginInvoke(ph, null, null);
			PutChunksDelegate pLightmaps = PutLightmaps;
			IAsyncResult pLightmapsRes = pLightmaps.BeginInvoke(ph, null, null);
			PutChunksDelegate pMaterials = PutMaterials;
			IAsyncResult pMaterialsRes = pMaterials.BeginInvoke(ph, null, null);
            PutChunksDelegate pLights = PutLights;
            IAsyncResult pLightsRes = pLights.BeginInvoke(ph, null, null);
			PutChunksDelegate pObjects = PutObjects;
			IAsyncResult pObjectsRes = pObjects.BeginInvoke(ph, null, null);
			PutMeshes(ph);
			pTextures.EndInvoke(pTexturesRes);
			pLightmaps.EndInvoke(pLightmapsRes);
			pMaterials.EndInvoke(pMaterialsRes);
            pLights.EndInvoke(pLightsRes);
			pObjects.EndInvoke(pObjectsRes);
		}

        /// <summary>
        /// Thrown by UpdateChunks when the supplied hash list and the chunk list differ in length.
        /// </summary>
        public class NeedCommitException : Exception
        {
            public NeedCommitException(String msg) : base(msg) { }
        }
    
        #region helper classes

        /// <summary>
        /// Load entries are keyed "sceneUpdate_" and upload entries "sceneCommit_", each followed
        /// by this scene's hash code so that different scenes are counted apart.
        /// </summary>
        void AddStatisticEntry(string category, int nObjects, long size = 0, bool bLoad = false)
        {
            Statistics.Instance.Add((bLoad ? "sceneUpdate_" : "sceneCommit_") + GetHashCode().ToString(CultureInfo.InvariantCulture), category, nObjects, size);
        }

        /// <summary>
        /// Splits overall progress across categories by item count times a per-category weight. The
        /// weights add up to 1.00. With 10 textures, 10 materials, 5 meshes and 5 objects the total
        /// is 6.5 + 0.1 + 0.55 + 0.1 = 7.25, so the textures' share is 6.5 / 7.25, about 0.90.
        /// </summary>
        class ProgressHelper
        {
            public enum objType
            {
                /// <summary>
                /// The enum values index both objWeight and c, so all three must stay in the same
                /// order.
                /// </summary>
                tex = 0,
                lm = 1,
                mtrl = 2,
                light = 3,
                mesh = 4,
                obj = 5
            };
            static readonly float[] objWeight = new float[] { 0.65f, 0.2f, 0.01f, 0.01f, 0.11f, 0.02f };
          
            public ProgressHelper(BelbevikProgressArgs progress, int tex, int lm, int m, int l, int mesh, int o)
            {
                this.progress = progress;
                total_w = tex * objWeight[0] + lm * objWeight[1] + m * objWeight[2] + l * objWeight[3] + mesh * objWeight[4] + o * objWeight[5];
                c = new[] { tex, lm, m, l, mesh, o };
            }
            float total_w;
            int[] c;
            BelbevikProgressArgs progress;

            internal float getStep(objType t)
            {
                // When every count is zero the total is zero, and 0 is returned instead of
                // dividing 0 by 0.
                if (0 == total_w) return 0;
                return ((c[(int)t] * objWeight[(int)t]) / total_w);
            }

            /// <summary>
            /// Adds a category's whole share in one go, used when that category is skipped.
            /// </summary>
            public void IncrementFor(objType t)
            {
                if (progress != null)
                    progress.Increment(getStep(t));
            }

            public Item CreateFor(objType t)
            {
                return new Item(progress, getStep(t), c[(int)t]);
            }

            /// <summary>
            /// Holds one category's share of the progress, handed out per item or per fraction.
            /// </summary>
            public class Item
            {
                private float currentStep;
                private int itemsCount;
                private BelbevikProgressArgs progress;

                internal Item(BelbevikProgressArgs progress, float step, int count)
                {
                    this.progress = progress;
                    currentStep = step;
                    itemsCount = count;
                }

                /// <summary>
                /// step is a fraction of this category, so 0.5 adds half its share; there is no
                /// null check on progress here.
                /// </summary>
                public void IncrementProgress(float step)
                {
                    progress.Increment(step * currentStep);
                }

                public void IncrementProgress()
                {
                    // Each item gets an equal slice of the category's share: a share of 0.4 over 8
                    // items adds 0.05 per call.
                    var step = currentStep / itemsCount;
                    if (progress != null)
                    {
                        progress.Increment(step);
                    }
                }

                /// <summary>
                /// Returns a child progress covering the given fraction of this category's share,
                /// half by default.
                /// </summary>
                public BelbevikProgressArgs createChild(float scale = 1f / 2f)
                {
                    return progress.Child(currentStep * scale);
                }
            };
        };
        
        #endregion

    }
}

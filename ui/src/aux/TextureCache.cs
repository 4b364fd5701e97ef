/*
 * Stores image bytes by id (the url with any query string cut off) in one shared append-only
 * stream, which is a temp file in the platform cache path or, if none can be opened, a
 * ChunkedMemoryStream. It decodes the bytes into reference-counted Texture2D objects on demand.
 * Request answers known ids at once or queues callbacks while a download is pending; it reads
 * local paths synchronously and fetches URIs through Web. use() registers each decoded texture in
 * map so the Texture-based calls can find its entry. memUsage totals estimated decoded sizes plus
 * in-memory stream bytes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using ralveto;
using amazon.lib;
using MindTouch.IO;

namespace aux
{
    public class TextureCache
    {
        /// <summary>
        /// Carries one request's callback; each public Request overload sets exactly one field, and
        /// response() calls whichever fields are non-null.
        /// </summary>
        private struct RequestAction
        {
            public Action<Texture> texture;
            public Action<byte[]> data;
            public Action<Texture, byte[]> texture_data;
        }

        /// <summary>
        /// Reverse lookup from a live decoded texture to its entry: use() adds the key when it
        /// decodes, and unUse() removes it when it destroys the texture.
        /// </summary>
        private static IDictionary<Texture, TextureCache> map = new Dictionary<Texture, TextureCache>();
        /// <summary>
        /// Entries are dropped only by Remove(string), so a failed id keeps its error flag and
        /// later requests for it get null results at once.
        /// </summary>
        private static IDictionary<string, TextureCache> idMap = new Dictionary<string, TextureCache>();
        /// <summary>
        /// Created lazily by getCacheStream(); each entry keeps only its pos and lenght inside this
        /// stream.
        /// </summary>
        private static Stream _cache = null;
        private static object memLock = new object();

        /// <summary>
        /// Outstanding use() calls; the texture is decoded on the 0 to 1 step and destroyed by
        /// unUse() on the 1 to 0 step.
        /// </summary>
        private int useTextureCounter = 0;
        private Texture2D texture;
        private bool noLongerReadable;
        private FilterMode filterMode;
        /// <summary>
        /// Computed once on the first decode and reused for every later decode's memUsage
        /// accounting.
        /// </summary>
        private int memSize = 0;
        /// <summary>
        /// Offset of this entry's bytes in the shared stream; stays -1 until setData succeeds, and
        /// each read path checks pos &gt;= 0.
        /// </summary>
        private long pos;
        private long lenght;
        /// <summary>
        /// Created only for URI entries; the download callback sets it back to null after answering
        /// it.
        /// </summary>
        private List<RequestAction> requests;

        /// <summary>
        /// Data passed in (by Add) is stored at once and marked downloaded; Request passes null and
        /// stores data later.
        /// </summary>
        private TextureCache(byte[] data, FilterMode filterMode, bool noLongerReadable)
        {
            this.filterMode = filterMode;
            this.noLongerReadable = noLongerReadable;

            pos = -1;
            if (data != null)
            {
                setData(data);
				downloaded = true;
            }
        }

        /// <summary>
        /// Setting image to null afterwards makes a second call do nothing.
        /// </summary>
        public static void UnuseTexture(iGUIImage imgContent)
        {
            // this decreases the counter and frees texture memory (by calling UnityEngine.Object.Destroy(texture) if counter reaches 0)
            if (imgContent != null && imgContent.image != null)
            {
                imgContent.image.UnUse();
                imgContent.image = null;
            }
        }

        // texture==null is only possible in textures downloading last sector.
        public static void RefreshGameObjectTexture(iGUIImage imgContent, Texture texture, Texture defaulTexture = null)
        {
            // With no image to take it, the incoming texture is handed straight to UnUse instead
            // of being kept.
            if(imgContent == null)
            {
                if(texture != null)
                {
                    texture.UnUse();
                }
                return;
            }

            // free previous texture
            UnuseTexture(imgContent);
         
            // A null texture falls back to defaulTexture, which may itself be null.
            imgContent.image = (texture != null ? texture : defaulTexture);
        }

        static string cacheFileName = null;
        /// <summary>
        /// On first call it tries tmptexturescache0.tmp to tmptexturescache9.tmp in the cache path,
        /// deleting each leftover file first, and keeps the first one CreateNew opens. With no
        /// cache path, or if all ten fail, it uses memory and sets cacheFileName to null, which
        /// setData checks.
        /// </summary>
        private static Stream getCacheStream()
        {
            if (_cache == null)
            {
                if (Singleton<Platform>.Instance != null && !string.IsNullOrEmpty(Singleton<Platform>.Instance.CachePath))
                {
                    string path = Singleton<Platform>.Instance.CachePath;
                    if (path[path.Length - 1] != Path.DirectorySeparatorChar)
                    {
                        path += Path.DirectorySeparatorChar;
                    }


                    for (int i = 0; i < 10; ++i)
                    {
                        cacheFileName = Path.Combine(path, "tmptexturescache" + i + ".tmp");
                        try
                        {
                            // A failed delete is ignored; CreateNew then throws for that name and
                            // the loop tries the next index.
                            if (File.Exists(cacheFileName))
                            {
                                File.Delete(cacheFileName);
                            }
                        }
                        catch
                        {
                        }
                        try
                        {
                            // FileShare.Read lets other readers open the file while this handle
                            // keeps write access.
                            _cache = File.Open(cacheFileName, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
                        }
                        catch
                        {
                            _cache = null;
                            continue;
                        }
                        break;
                    }
                }
                if (_cache == null)
                {
                    cacheFileName = null;
                    _cache = new ChunkedMemoryStream();
                }
            }
            return _cache;
        }
        /// <summary>
        /// In-memory streams are left alone; for a file, both fields are reset so the next
        /// getCacheStream() call opens a new file.
        /// </summary>
        private static void deleteCacheFile()
        {
            if (_cache != null && !string.IsNullOrEmpty(cacheFileName))
            {
                try
                {
                    _cache.Close();
                    File.Delete(cacheFileName);
                }
                catch
                {
                }
                _cache = null;
                cacheFileName = null;
            }
        }

        /// <summary>
        /// Smears the top set bit into all lower bits and adds one, giving the next power of two:
        /// 300 becomes 299 (100101011), then 511, then 512. 256 stays 256, and 0 wraps to
        /// 0xFFFFFFFF and back to 0.
        /// </summary>
        private static uint NextPOT(uint x)
        {
            --x;
            x |= x >> 1;
            x |= x >> 2;
            x |= x >> 4;
            x |= x >> 8;
            x |= x >> 16;
            return x + 1;
        }

        bool downloaded { get; set; }
        bool error { get; set; }
        /// <summary>
        /// Decoded-size estimates of live textures plus bytes written while the cache is in memory;
        /// file-backed bytes are not counted.
        /// </summary>
        static long memUsage = 0;

        /// <summary>
        /// Returns a new array read from the stream on each call, or null when nothing is stored.
        /// </summary>
        private byte[] getData()
        {
            if (pos >= 0)
            {
                Stream stream = getCacheStream();
                if (stream != null)
                {
                    var data = new byte[lenght];
                    stream.Position = pos;
                    stream.Read(data, 0, (int)lenght);
                    return data;
                }
            }
            return null;
        }
        /// <summary>
        /// Decodes only when the count is zero; later calls just raise the count. The count rises
        /// even when pos &lt; 0 or decoding fails, so the result can be null.
        /// </summary>
        private Texture2D use()
        {
            if (useTextureCounter == 0 && pos >= 0)
            {
                Stream stream = getCacheStream();
                if (stream != null)
                {
                    try
                    {
                        var data = new byte[lenght];
                        stream.Position = pos;
                        stream.Read(data, 0, (int)lenght);

                        // LoadImage replaces the 2x2 placeholder size with the image's own.
                        texture = new Texture2D(2, 2, TextureFormat.RGB24, false);
                        texture.LoadImage(data);
                        texture.filterMode = filterMode;
                        // A true second argument frees the CPU-side pixel copy after upload, which
                        // is why the estimate adds width*height*4 only for readable textures.
                        texture.Apply(false, noLongerReadable);//nonreadable

                        // Example: a readable bilinear 256x256 gives 262144*4/3 = 349525 for the
                        // mip chain, plus 262144, for 611669 bytes.
                        if (memSize == 0)
                        {
                            int width = texture.width;
                            int height = texture.height;
                            if (filterMode == FilterMode.Point)
                            {
                                memSize = width * height * 4; // RGBA32 fixed for Point?
                            }
                            else
                            {
                                memSize = (int)(width * height * 4 * 4d / 3); // RGBA32 Mipmap
                            }

                            if (!noLongerReadable)
                            {
                                memSize += width * height * 4;// RGBA32 extra memory
                            }
                        }

                        lock (memLock)
                        {
                            memUsage += memSize;
                        }
                    }
                    catch (Exception exc)
                    {
                        // Forcing the count to 1 makes unUse() destroy the partial texture; the ++
                        // below then brings the count back to 1.
                        if (texture != null)
                        {
                            // delete
                            useTextureCounter = 1;
                            unUse();
                        }
                        DebugConsole.LogError("{0}", exc);
                    }
                }
                if (texture != null)
                {
                    // Lets the Texture-based Use, UnUse and Remove find this entry.
                    map.Add(texture, this);
                }
            }
            ++useTextureCounter;
            return texture;
        }
        /// <summary>
        /// Drops every outstanding reference at once by collapsing the count to 1; returns true
        /// only if that released the texture.
        /// </summary>
        private bool remove()
        {
            if (useTextureCounter > 0)
            {
                useTextureCounter = 1;
                return unUse();
            }
            return false;
        }
        /// <summary>
        /// Returns true only on the step to zero; the count never goes below zero.
        /// </summary>
        private bool unUse()
        {
            if (useTextureCounter > 0)
            {
                --useTextureCounter;
                if (useTextureCounter == 0)
                {
                    if (texture != null)
                    {
                        map.Remove(texture);
                        UnityEngine.Object.Destroy(texture);
                        texture = null;

						lock (memLock)
						{
							memUsage -= memSize;
						}
					}
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Appends at the end of the stream and sets pos and lenght only after the write succeeds,
        /// so a failed write leaves pos unchanged.
        /// </summary>
        private void setData(byte[] data)
        {
            try
            {
                Stream stream = getCacheStream();
                if (stream != null)
                {
                    long tmp_pos = stream.Length;
                    stream.Position = tmp_pos;
                    stream.Write(data, 0, data.Length);
                    pos = tmp_pos;
                    lenght = data.Length;

                    // Only in-memory storage counts toward memUsage.
                    if (string.IsNullOrEmpty(cacheFileName))
                    {
                        lock (memLock)
                        {
                            memUsage += lenght;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                DebugConsole.LogError("{0}", exc);
            }
        }

        /// <summary>
        /// texture_data calls use() and getData() once more, so each set texture field adds one
        /// reference.
        /// </summary>
        private void response(RequestAction actions)
        {
            if (actions.texture != null)
            {
                actions.texture(use());
            }
            if (actions.data != null)
            {
                actions.data(getData());
            }
            if (actions.texture_data != null)
            {
                actions.texture_data(use(), getData());
            }
        }
        /// <summary>
        /// Dropping the query makes "a.png?v=2" and "a.png" share one entry, along with the first
        /// request's filterMode and noLongerReadable.
        /// </summary>
        private static void Request(string url, bool noLongerReadable, FilterMode filterMode, RequestAction actions)
        {
            bool is_uri = ProjectHelper.IsUri(url);

            if (is_uri)
            {
                // Escaping comes before the query is cut off, so the id is the escaped form.
                url = System.Uri.EscapeUriString(url); // MindTouch.TypeHelper.Escape is not in the tree
            }
            int i = url.IndexOf('?');
            string id = (i != -1) ? url.Remove(i) : url;

            // An entry with an error or with stored data answers at once; a pending URI entry
            // queues the callback until its download ends.
            if (idMap.ContainsKey(id))
            {
                TextureCache cache = idMap[id];
                if (cache.error)
                {
                    cache.response(actions);
                }
                else
                {
                    if (cache.downloaded)
                    {
                        cache.response(actions);
                    }
                    else
                    {
                        cache.requests.Add(actions);
                    }
                }
            }
            else if (!is_uri)
            {
                // The file is read synchronously, so the callback runs before Request returns,
                // with null results on failure.
                TextureCache cache = new TextureCache(null, filterMode, noLongerReadable);
                idMap.Add(id, cache);
                try
                {
                    byte[] data = File.ReadAllBytes(url);
                    cache.setData(data);
                    cache.downloaded = true;
                }
                catch (Exception exc)
                {
                    Debug.LogError("file: " + url + " Error: " + exc.ToString());
                    cache.error = true;
                }
                cache.response(actions);
            }
            else
            {
                TextureCache cache = new TextureCache(null, filterMode, noLongerReadable);
                idMap.Add(id, cache);
                cache.requests = new List<RequestAction>();
                cache.requests.Add(actions);

                // On success or failure the queued callbacks run in the order they arrived; the
                // list is detached before the loop.
                Web.RequestCachedDowloadUrl(url, (Result res, string path) => {
                    if (res != Result.Success)
                    {
                        cache.error = true;
                        Debug.LogError(res + ", url: " + url);
                    }
                    else
                    {
                        try 
                        {
                            byte[] data = File.ReadAllBytes(path);
                            cache.setData(data);
                            cache.downloaded = true;
                        }
                        catch (Exception exc)
                        {
                            Debug.LogError("file: " + url + " Error: " + exc.ToString());
                            cache.error = true;
                        }
					}
                    
					if (cache.requests != null)
                    {
                        List<RequestAction> requests = cache.requests;
                        cache.requests = null;
                        foreach (RequestAction req in requests)//response on query (guaranteed order)
                        {
                            cache.response(req);
                        }
                    }
                });
            }
        }

        public static void Request(string url, bool noLongerReadable, FilterMode filterMode, Action<Texture> action)
        {
            Request(url, noLongerReadable, filterMode, new RequestAction { texture = action });
        }
        public static void Request(string url, bool noLongerReadable, FilterMode filterMode, Action<byte[]> action)
        {
            Request(url, noLongerReadable, filterMode, new RequestAction { data = action });
        }
        public static void Request(string url, bool noLongerReadable, FilterMode filterMode, Action<Texture, byte[]> action)
        {
            Request(url, noLongerReadable, filterMode, new RequestAction { texture_data = action });
        }
        /// <summary>
        /// Does nothing if the id exists, so the first data and settings stay.
        /// </summary>
        public static void Add(string id, byte[] data, FilterMode filterMode = FilterMode.Bilinear, bool noLongerReadable = false)
        {
            if (!idMap.ContainsKey(id))
            {
                TextureCache texCache = new TextureCache(data, filterMode, noLongerReadable);
                idMap.Add(id, texCache);
            }
        }
        /// <summary>
        /// Releases any live texture and forgets the id; its bytes stay in the stream.
        /// </summary>
        public static void Remove(string id)
        {
            if (id == null)
            {
                return;
            }
            TextureCache texCache;
            if (idMap.TryGetValue(id, out texCache))
            {
                // Remove(Texture) ignores null, so an entry that was never decoded is simply
                // dropped.
                Remove(texCache.texture);
                idMap.Remove(id);
            }
        }
        public static bool Remove(Texture texture)
        {
            if (texture == null)
            {
                return false;
            }
            TextureCache texCache;
            if (map.TryGetValue(texture, out texCache))
            {
                texCache.remove();
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only after data is stored; pending and failed entries return false.
        /// </summary>
        public static bool Contains(string id)
        {
            if (idMap.ContainsKey(id))
            {
                TextureCache texCache = idMap[id];
                return texCache.downloaded;
            }
            return false;
        }
        /// <summary>
        /// Each non-null result adds one reference, which UnUse(Texture) releases.
        /// </summary>
        public static Texture Use(string id)
        {
            if (idMap.ContainsKey(id))
            {
                TextureCache texCache = idMap[id];
                if (texCache.downloaded)
                {
                    return idMap[id].use();
                }
            }
            return null;
        }
        /// <summary>
        /// Only textures decoded by this cache are counted; others give false.
        /// </summary>
        public static bool Use(Texture texture)
        {
            if (texture == null)
            {
                return false;
            }
            TextureCache texCache;
            if (map.TryGetValue(texture, out texCache))
            {
                return texCache.use() != null;
            }
            return false;
        }
        /// <summary>
        /// Returns true for any known texture, even if its count was already zero.
        /// </summary>
        public static bool UnUse(Texture texture)
        {
            if (texture == null)
            {
                return false;
            }
            TextureCache texCache;
            if (map.TryGetValue(texture, out texCache))
            {
                texCache.unUse();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a new copy of the bytes, or null while pending or after a failure.
        /// </summary>
        public static byte[] Raw(string id)
        {
            if (idMap.ContainsKey(id))
            {
                TextureCache texCache = idMap[id];
                if (texCache.downloaded)
                {
                    return texCache.getData();
                }
            }
            return null;
        }

        /// <summary>
        /// Only a file-backed cache is closed and deleted here.
        /// </summary>
        public static void OnAppQuit()
        {
            deleteCacheFile();
        }

        /// <summary>
        /// Read under memLock, the lock every update takes.
        /// </summary>
        public static long MemoryUsage()
        {
            lock (memLock)
            {
                return memUsage;
            }
        }
    }
}

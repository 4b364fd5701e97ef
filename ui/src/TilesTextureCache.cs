/*
 * Caches tile textures under a key built from a sheet GUID and a tile ID. Callers who ask while a
 * texture is still loading are queued and all notified when it arrives. Textures come either from
 * a streamed image request (GetTexture) or from a creator supplied by the caller and run one at a
 * time through a queue (GetTextureQueued). A per-key use count rises each time a texture is handed
 * out and falls in RemoveTileTextureFromCache, and the texture is freed when it reaches zero. A
 * removal requested while a texture is pending is marked and applied after loading, and a static
 * counter estimates texture memory.
 */
using amazon.lib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using aux;
using vim;
using Color = UnityEngine.Color;

public class TilesTextureCache : MonoBehaviour
{
	private static readonly object memLock = new object();
	/// <summary>
	/// Shared by all instances and guarded by memLock; each texture adds width × height × 4, so a
	/// 256×256 tile adds 262144.
	/// </summary>
	private static long memUsage;
	public static long MemUsed
	{
		get{return memUsage;}
		private set{ memUsage = value;}
	}
	
	public Texture2D EmptyTexture2D;
	bool waitingForTask;
	Texture tempTextureHolder;
    /// <summary>
    /// A null value marks a key whose texture is still loading; a non-null value is the finished
    /// texture.
    /// </summary>
    readonly Dictionary<string, Texture> textureByID = new Dictionary<string, Texture>();

	/// <summary>
	/// Callers waiting on a pending key; the entry is removed once they are notified, so a texture
	/// with no entry here is fully loaded.
	/// </summary>
	readonly Dictionary<string, List<Action<Texture>>> callbacksByID = new Dictionary<string, List<Action<Texture>>>();
	/// <summary>
	/// Hand-outs per key, one per callback served; the texture is freed only when this drops to
	/// zero.
	/// </summary>
	readonly Dictionary<string, int> textureUsage = new Dictionary<string, int>();
	/// <summary>
	/// Keys whose removal was requested before their texture could be counted down.
	/// </summary>
	readonly List<string> texturesForLateRemoval = new List<string>();
	/// <summary>
	/// Release actions for textures made through GetTextureQueued; textures without one are freed
	/// with Destroy.
	/// </summary>
	readonly Dictionary<string, Action<Texture>> textureDeleters = new Dictionary<string, Action<Texture>>();

	readonly Queue<Action> texQueue = new Queue<Action>();
		
	void Awake() 
	{
		// A 1×1 white texture with no mipmaps; Apply with true drops its CPU copy afterwards.
		EmptyTexture2D = new Texture2D(1, 1, TextureFormat.RGB565, false);
		EmptyTexture2D.SetPixel(0, 0, Color.white);
		EmptyTexture2D.Apply(false, true);
	}

	public static string MakeKey(string sheetGuid, string tileID)
	{
		// Plain concatenation: MakeKey("g1", "t7") gives "g1t7".
		return sheetGuid + tileID;
	}
    
    public IEnumerator GetTexture(TiledImage tiledImageDescriptor, string sheetGuid, string tileID, Action<Texture> callback)
    {
		var key = MakeKey(sheetGuid, tileID);
        // A known key either hands out the finished texture at once, counting one use, or joins
        // the waiting list; no second request is made.
        if (textureByID.ContainsKey(key))
        {
			if (textureByID[key] != null)
			{
				callback(textureByID[key]);
				UseTexture(key);
			}
			else
				callbacksByID[key].Add(callback);
            yield break;
        }
		
		// Placeholder entries make later callers for this key wait instead of starting another
		// load.
		textureByID.Add(key, null);
		callbacksByID.Add(key, new List<Action<Texture>>());
		
		Action<Stream> requestSheetTileCallback =
				(Stream stream) =>
				{
					using (stream)
					{
						// A failed or unseekable stream removes the placeholder so a later request
						// can retry; waiting callbacks are discarded without being called.
						if (stream == null)
						{
							DropPendingTexture(key);
							return;
						}

						if (!stream.CanSeek)
                        {
                            DropPendingTexture(key);
                            return;
						}
							
						// The key may have been cleared by ClearTextureQueue or ClearCache while
						// the request was in flight, in which case the result is ignored.
						if (!textureByID.ContainsKey(key) || !callbacksByID.ContainsKey(key))
							return;
						
						stream.Position = 0;//just in case...
						int read;
						// Copies the stream in 16 KB chunks because LoadImage needs the whole
						// encoded image as one byte array.
						byte[] buf = new byte[16 * 1024];
                        using (MemoryStream ms = new MemoryStream())
                        {
                            while ((read = stream.Read(buf, 0, buf.Length)) > 0)
                                ms.Write(buf, 0, read);

                            // The 2×2 size is only initial; LoadImage resizes the texture to the
                            // decoded image. Apply(true, true) builds mipmaps and drops the CPU
                            // copy.
                            var texture = new Texture2D(2, 2, TextureFormat.RGB565, false);
						    texture.LoadImage(ms.ToArray());
                            texture.filterMode = FilterMode.Trilinear;
						    texture.wrapMode = TextureWrapMode.Clamp;
						    texture.Apply(true, true);
							
						    lock (memLock)
							{
								memUsage += texture.width * texture.height * 4;
							}
							
						    textureByID[key] = texture;
						    // The requester joins the waiters so FinishedLoadingTexture serves it
						    // and counts its use along with the rest.
						    callbacksByID[key].Add(callback);
						    FinishedLoadingTexture(key);
                        }
					}
				}
			;
        amazon.lib.RevisionControl.RequestSheetTile(tiledImageDescriptor, tileID, requestSheetTileCallback);
		yield return null;
	}

	public void ClearTextureQueue()
	{
		// Drops queued creations and every still-pending entry while finished textures stay; loads
		// already in flight then find their key gone and do nothing.
		texQueue.Clear ();
		List<string> keys = textureByID.Where (entry => entry.Value == null).Select (entry => entry.Key).ToList ();
		foreach (string key in keys) 
		{
			textureByID.Remove (key);
			callbacksByID.Remove (key);
			texturesForLateRemoval.Remove (key);
		}
	}

	/// <summary>
	/// textureCreater receives onAllocated and onRendered and must eventually call onRendered,
	/// since only that moves the queue on.
	/// </summary>
	public void GetTextureQueued(string sheetGuid, string tileID, Action<Action<Texture>, Action<Texture>> textureCreater, Action<Texture> textureDeleter, Action<Texture> callback)
	{
		var key = MakeKey(sheetGuid, tileID);
		if (textureByID.ContainsKey(key))
		{
			if (textureByID[key] != null)
			{
				callback(textureByID[key]);
				UseTexture(key);
			}
			else
			{
				callbacksByID[key].Add(callback);
				// A removal requested while the texture was still pending stays marked and is
				// applied once loading finishes.
			}
			return;
		}

		textureByID.Add(key, null);
		callbacksByID.Add(key, new List<Action<Texture>>());
		
		// Records the new texture's memory and deleter and remembers the texture, so onRendered
		// can tell it belongs to this request.
		Action<Texture> onAllocated = (texture) =>
		{
			if (texture != null && textureByID.ContainsKey(key) && callbacksByID.ContainsKey(key))
			{
				texture.filterMode = FilterMode.Trilinear;
				texture.wrapMode = TextureWrapMode.Clamp;
				lock (memLock)
				{
					memUsage += texture.width * texture.height * 4;
				}
				textureDeleters[key] = textureDeleter;
				tempTextureHolder = texture;
			}
		};
		
		// Publishes the finished texture to all waiters, or releases it if the key was dropped in
		// the meantime, then starts the next queued creation.
		Action<Texture> onRendered = (texture) =>
		{
			if (texture != null && textureByID.ContainsKey(key) && callbacksByID.ContainsKey(key))
			{
				textureByID[key] = texture;
				callbacksByID[key].Add(callback);
				FinishedLoadingTexture(key);
			}
			
			// A texture whose key was dropped after allocation is released here.
			if (texture != null && tempTextureHolder == texture && (!textureByID.ContainsKey(key) || !callbacksByID.ContainsKey(key)))
			{
				// Memory is subtracted only if onAllocated recorded this texture, matching the
				// amount it added.
				if (textureDeleters.Remove(key))
				{
					lock (memLock)
					{
						memUsage -= texture.width * texture.height * 4;
					}
				}
				if (textureDeleter != null)
					textureDeleter(texture);
				else
					Destroy(texture);
			}
			tempTextureHolder = null;
			ProcessNextInQueue(false);
		};
	
		// The entry is re-checked when its turn comes, because it may have been cleared while
		// queued.
		texQueue.Enqueue(() => 
		{
			var haveMemoryCue = textureByID.ContainsKey(key) && callbacksByID.ContainsKey(key);
			// Removal was requested before creation began and nobody else waits, so the entry is
			// dropped and creation skipped.
			if (haveMemoryCue && texturesForLateRemoval.Contains(key) && callbacksByID[key].Count == 0)
			{ 
				textureByID.Remove(key);
				callbacksByID.Remove(key);
				texturesForLateRemoval.Remove(key);
				haveMemoryCue = false;
			}
			
			if (haveMemoryCue)
				textureCreater(onAllocated, onRendered);
			else
				ProcessNextInQueue(false);
		});

		// Passing true starts the queue only if nothing is running; otherwise the running task's
		// onRendered reaches this item later.
		ProcessNextInQueue(true);
	}

	/// <summary>
	/// Completion paths pass false so the queue always advances; an empty queue clears the flag so
	/// the next enqueue starts it again.
	/// </summary>
	void ProcessNextInQueue(bool bCheckWaiting)
	{
		if (bCheckWaiting && waitingForTask)
			return;

		if (texQueue.Count == 0)
		{
			waitingForTask = false;
			return;
		}

		waitingForTask = true;

		Action textureCreatedCallback = texQueue.Dequeue();
		textureCreatedCallback();
	}

	private void UseTexture(string key)
	{
		if (textureUsage.ContainsKey(key))
			textureUsage[key]++;
		else
			textureUsage.Add(key, 1);
	}
	
	private void UnUseTexture(string key)
	{
		if (textureUsage.ContainsKey(key))
			textureUsage[key]--;
	}

	/// <summary>
	/// Only a still-pending entry is removed; a finished texture under the same key is left in
	/// place.
	/// </summary>
	private void DropPendingTexture(string key)
	{
		if (textureByID.ContainsKey(key) && textureByID[key] == null)
		{
			textureByID.Remove(key);
			callbacksByID.Remove(key);
			texturesForLateRemoval.Remove(key);
		}
	}
	
	/// <summary>
	/// Hands the texture to each waiter and counts one use per waiter, then removes the waiter
	/// list; a removal marked during loading is applied once and takes back one of those uses.
	/// </summary>
	private void FinishedLoadingTexture(string key)
	{
		if (callbacksByID.ContainsKey(key))
		{
			foreach (var callback in callbacksByID[key])
			{
				callback(textureByID[key]);
				UseTexture(key);
			}
			callbacksByID.Remove(key);
			if (texturesForLateRemoval.Contains(key))
			{
				RemoveTileTextureFromCache(key);
				texturesForLateRemoval.Remove(key);
			}
		}
	}

	public void RemoveTileTextureFromCache(string sheetGuid, string tileID)
	{
		RemoveTileTextureFromCache(MakeKey(sheetGuid, tileID));
	}
	
	private void RemoveTileTextureFromCache(string key)
	{
		if (!textureByID.ContainsKey(key))
			return;

		if (textureUsage.ContainsKey(key) && textureUsage[key] <= 0)
			return;

		Texture texture = textureByID[key];
		
		// A pending texture, or one never handed out, cannot be counted down yet, so the removal
		// is marked and FinishedLoadingTexture applies it.
		if (texture == null || !textureUsage.ContainsKey(key))
		{
			if (!texturesForLateRemoval.Contains(key))
				texturesForLateRemoval.Add(key);
		}
		else
		{
			// Example: two callers received the texture, so the count is 2; the first removal
			// leaves 1 and keeps the texture, and the second reaches 0 and frees it.
			UnUseTexture(key);

			if (textureUsage.ContainsKey(key) && textureUsage[key] > 0)
				return;
			
			int used = texture.width * texture.height * 4;
			
			Action<Texture> dd;
			if (textureDeleters.TryGetValue(key, out dd) && dd != null)
			{
				// Clearing tempTextureHolder stops a later onRendered from releasing this texture
				// a second time.
				if (tempTextureHolder == texture)
					tempTextureHolder = null;
				dd(texture);
			}
			else
				Destroy(texture);
			
			lock (memLock)
			{
				memUsage -= used;
			}

        	if (textureUsage.ContainsKey(key))
			    textureUsage.Remove(key);
			textureByID.Remove(key);
			textureDeleters.Remove(key);
        }
    }

    public void ClearCache()
    {
		
        // Destroys every stored texture and resets all bookkeeping, including the shared memory
        // counter, whatever the use counts are.
        foreach (var guid in textureByID.Keys)
		    Destroy(textureByID[guid]);
		
		lock (memLock)
			memUsage = 0;

        textureByID.Clear();
		textureUsage.Clear();
        callbacksByID.Clear();
		texturesForLateRemoval.Clear();
        texQueue.Clear();
        textureDeleters.Clear();
    }

    bool debug;
    /// <summary>
    /// Debug overlay drawn only when debug is set; it shows keys in use, loaded textures, marked
    /// removals and keys still loading.
    /// </summary>
    private void OnGUI()
    {
        if (!debug) return;

		GUILayout.BeginArea(new Rect(0, 0, Screen.width, Screen.height));
        GUILayout.FlexibleSpace();
        GUILayout.BeginVertical();
        int uses = 0;
		foreach (var guid in textureUsage.Keys)
			if (textureUsage[guid] > 0)
				uses++;
		GUILayout.Label(" Textures used " + uses);
        
		int notNull = 0;
		foreach (var guid in textureByID.Keys)
			if (textureByID[guid] != null)
				notNull++;
		GUILayout.Label(" notNullTextures " + notNull);
		GUILayout.Label(" texturesForLateRemovalCount " + texturesForLateRemoval.Count);
		GUILayout.Label(" callbacksByIDCount " + callbacksByID.Count);
		GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
		GUILayout.EndArea();
    }
}

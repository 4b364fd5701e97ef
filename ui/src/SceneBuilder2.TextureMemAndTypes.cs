/*
 * Tracks the estimated memory cost and lifetime of each scene texture and lightmap, and holds the
 * helper types, interop argument structs and enums used by the rest of SceneBuilder2. A TextureMem
 * sizes itself from its definition, then Load reserves a cyclic buffer, counts memory and reads
 * the compressed bytes. Update later turns that buffer, or a native pointer, into a Texture2D and
 * returns the buffer. The shared counters on SceneBuilder2 change only under strategy_lock_mem,
 * and a streamed texture is released when its use counter falls to zero. RayCast keeps the nearest
 * hit across colliders, and the comparers sort objects by camera distance.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System;

public sealed partial class SceneBuilder2 {
	/// <summary>
	/// Per-texture record: the constructor fixes memSize, and Load, Update, Use/UnUse and
	/// RemoveUnUsed move it through reserved buffer, created instance and released states.
	/// </summary>
	private class TextureMem {
		/// <summary>
		/// Lightmaps are always costed as uncompressed 4-byte pixels with no mip share, e.g.
		/// 256x256 gives 262144. Other textures add one third for the mip chain.
		/// </summary>
		public TextureMem(int indx, bool isLightMap, vim.TextureDef def) {
			this.indx = indx;
			this.isLightMap = isLightMap;
			this.def = def;
			if (isLightMap) {
				this.memSize = (int)(def.width * def.height * 4);
				return;
			}
			switch (def.format) {
			case vim.TextureDef.ImageFormat.JPEG:
			case vim.TextureDef.ImageFormat.PNG:
			default:
				// PNG, JPEG and any unlisted format are costed as decoded 4-byte pixels plus mips,
				// e.g. 256x256 gives 262144*4/3 = 349525.
				memSize = (int)(def.width * def.height * 4 * 4 / 3.0);
				break;
			case vim.TextureDef.ImageFormat.DXT1:
				// DXT1 uses 8 bytes per 4x4 block, with each side rounded up to whole blocks. For
				// example, 10x6 gives 3*2 blocks = 48 bytes, and 64 with mips. DXT5 below uses 16
				// bytes per block.
				memSize = (int)(((def.width + 3) / 4) * ((def.height + 3) / 4) * 8 * 4 / 3.0); // align to 4
				;break;
			case vim.TextureDef.ImageFormat.DXT5:
				memSize = (int)(((def.width + 3) / 4) * ((def.height + 3) / 4) * 16* 4 / 3.0); // align to 4
				break;
			case vim.TextureDef.ImageFormat.PVRTC_RGB2:
			case vim.TextureDef.ImageFormat.PVRTC_RGBA2:
				// PVRTC 2bpp uses 8x4 pixel blocks of 8 bytes, with at least 2 blocks per side.
				// For example, 16x4 gives 2*2*8 = 32 bytes, and 42 with mips.
				int bpp = 32;
				int bw = def.width/8;
				int bh = def.height/4;
				int width = 2; // 2 or 4
				if (bw < 2) bw = 2;
				if (bh < 2) bh = 2;
				int pow2size = bw * bh * ((bpp*width) / 8);
				memSize = (int)(pow2size * 4 / 3.0);// count MipMaps
				break;
			case vim.TextureDef.ImageFormat.PVRTC_RGB4:
			case vim.TextureDef.ImageFormat.PVRTC_RGBA4:
				// PVRTC 4bpp uses 4x4 blocks of 8 bytes with the same 2-block minimum. For
				// example, 256x256 gives 64*64*8 = 32768 bytes, and 43690 with mips.
				int bpp2 = 16;
				int bw2 = def.width/4;
				int bh2 = def.height/4;
				int width2 = 4;
				if (bw2 < 2) bw2 = 2;
				if (bh2 < 2) bh2 = 2;
				int pow2size2 = bw2 * bh2 * ((bpp2*width2) / 8);
				memSize = (int)(pow2size2 * 4 / 3.0);// count MipMaps
				break;
			}
		}
		/// <summary>
		/// Only the first call, while the counter is still -1, starts counting and raises
		/// popularity. Later calls do nothing unless the counter has gone back to -1.
		/// </summary>
		public void InitUseCounter() {
			if (useCounter == -1) {
				useCounter = 0;
				popularity ++;
			}
		}
		/// <summary>
		/// Adds memSize to the per-frame check total at most once per strategy tick. With bInc
		/// false it neither marks the tick nor adds, so a dry run keeps answering true. If the
		/// strategy disables this kind, it returns false, and with bInc true the tick is still
		/// marked.
		/// </summary>
		public bool MemCheck(SceneBuilder2 SB, bool bInc) {
			if (strategy_tick != SB.strategy_cur_tick) {
				if (bInc) strategy_tick = SB.strategy_cur_tick;// текстура /lightmap не участвовала в проверке текущего кадра
				bool bSkip = isLightMap?SB.strategyIsNoLightMaps:SB.strategyIsNoTextures;
				if (!bSkip) {
					if (bInc) SB.strategy_cur_check_mem += memSize; // если стратегия не запрещает этот тип текстур, то инкремент кэша
					return true;// в первый раз инкремент кэша в этом кадре
				}
			}
			return false;// уже инкремент кэша произошел
		}
		/// <summary>
		/// Adds or subtracts memSize on both the per-kind counter and the overall counter in one
		/// locked step. Each positive call in Load must be matched by exactly one negative call in
		/// RemoveUnUsed or in Update's failure path.
		/// </summary>
		private void MemInc(SceneBuilder2 SB, bool bInc) {
			int sign = bInc?memSize:-memSize;
			lock(SB.strategy_lock_mem) {
				if (isLightMap)
					SB.strategy_cur_mem_lightmaps += sign;
				else
					SB.strategy_cur_mem_textures += sign;
				SB.strategy_cur_mem += sign;
			}
		}
		/// <summary>
		/// Counts the raw stored byte length held in the cyclic buffer, kept apart from the
		/// estimated texture memory in memSize.
		/// </summary>
		public void MemBufInc(SceneBuilder2 SB, bool bInc) {
			lock(SB.strategy_lock_mem) {
				SB.strategy_cur_mem_buf += bInc?((int)def.storage.lenght):(-(int)def.storage.lenght);
			}
		}
		public int indx { get; private set; }
		public bool isLightMap;
		public vim.TextureDef def;
		public int memSize;
		public IntPtr native = IntPtr.Zero; // this  pointer is required for deleting texture
		public bool instanceCreated;
		public Texture2D instance;
		public byte[] buffer = null;
		public bool error = false;
		/// <summary>
		/// Compared with SB.strategy_cur_tick in MemCheck so a texture is counted only once per
		/// frame.
		/// </summary>
		public int strategy_tick;
		/// <summary>
		/// Everything except PNG and JPEG, including PVRTC, is treated as native and waits for a
		/// native pointer in Update.
		/// </summary>
		public bool IsNative { get { return def.format != vim.TextureDef.ImageFormat.PNG && def.format != vim.TextureDef.ImageFormat.JPEG; } }
		//---- for streaming
		public int useCounter = -1;   //for grouping textures and lightmaps
		public int popularity = 0;
		/// <summary>
		/// The decrement and the possible release happen under one lock, so a concurrent Use cannot
		/// slip between them.
		/// </summary>
		public void UnUse() {
			lock(this) {
				useCounter --;
				RemoveUnUsed();
			}
		}
		/// <summary>
		/// Releases only when the counter is exactly zero and streaming is on for this kind. It
		/// destroys the Texture2D and any native texture, then undoes the memSize charge. The raw
		/// buffer counter is not changed here.
		/// </summary>
		public void RemoveUnUsed() {
			lock(this) {
				if (useCounter == 0) {
					if (isLightMap) { if(!SceneBuilder2.THIS.strategyIsStreamLightMaps) return; }
					else { if(!SceneBuilder2.THIS.strategyIsStreamTextures) return; }
					if (instanceCreated) {
						UnityEngine.Object.Destroy(instance);
						instance = null;
						instanceCreated = false;
						if (native != IntPtr.Zero) {
							SceneBuilder2.SceneBuilder_DeleteTexture(native);
							native = IntPtr.Zero;
						}
						MemInc(SceneBuilder2.THIS, false);
					}
				}
			}
		}
		public bool Used() {
			return useCounter > 0;
		}
		public void Use() {
			lock(this) {
				useCounter ++;
			}
		}
		/// <summary>
		/// Returns false only when the cyclic buffer cannot be allocated, so the caller can retry.
		/// An already loaded texture, an errored texture or a kind disabled by strategy all return
		/// true with nothing done.
		/// </summary>
		public bool Load(SceneBuilder2 SB) {// запрос выполняет SceneLoader или SceneBuilder за кадр если надо
			// buf может загружат SceneLoader, а native создает SceneBuilder при наличии buf
			if (instanceCreated || buffer != null || native != IntPtr.Zero || error) return true;// данные текстуры уже подгружены
			// A zero-length entry is marked as an error before any buffer or counter is touched,
			// so Update has nothing to free for it.
			if (def.storage.lenght == 0) { error = true; return true; }
			//
			if (isLightMap) {
				if (SB.strategyIsNoLightMaps)return true;
			}
			else {
				if (SB.strategyIsNoTextures)return true;
			}
			if (!CycleBuf.AllocTextureBuf(this, (int)def.storage.lenght)) return false;// не хватает драйвера или памяти приложения для размещения картинки,текстура не подгружается, программа использует ближайшие может быть более низкого качество
			// Both counters are charged before reading, so a failed read leaves them charged until
			// Update frees the buffer.
			MemBufInc(SB, true);// сюда добавлются только выделенные разделы
			MemInc(SB, true);
			// получаем картинку
			try {
				// единственный блокирующий вызов
				lock(SB.storage.UpdateMonitor) {
					string blobpath;
					long lenght;
					// With a shared file, the native reader fills the buffer at the position made
					// from the returned lenght plus the entry offset. The args wrapper is pinned
					// only for the length of that call.
					if (SB.getSharedFile(SB, def.storage.blob_index, -1, out blobpath, out lenght)) {
						var args = new LoadTextureArgs { buf = buffer };
						GCHandle gch = GCHandle.Alloc(args, GCHandleType.Pinned);
						bool b = SceneBuilder_LoadTexture(SB.sharedFileStream.Handle, lenght + def.storage.offset, (int)def.storage.lenght, gch.AddrOfPinnedObject());
						gch.Free();
						if(!b) throw new Exception( String.Format("Error reading texture from file {0}", blobpath));
					}
					else {
						// Without a shared file, the entry's stream is opened and the stored bytes
						// are read from the entry offset straight into the buffer.
						using (Stream str = SB.storage.OpenEntry(SB.getBlobPath(def.storage.blob_index))) {
							str.Position = def.storage.offset;
							str.Read(buffer, 0, (int)def.storage.lenght);
						}
					}
				}
			}
			catch(Exception e) {
				// The log call is posted through UnityDispatcher rather than called here, and the
				// error flag makes the next Update return the buffer.
				UnityDispatcher.BeginInvoke(new Action(delegate{
												DebugConsole.LogError("SceneBuilder thread: {0}", e);}));
				error = true;
			}
			if (IsNative && !error) SB.threadAddForLoadNativeTexture(this);// в другом потоке в job-cкрипте должны загрузиться текстуры квадрадной размерности
			return true;
		}
		private void LoadNative() {
			if (instanceCreated || buffer == null || native != IntPtr.Zero || error) return;// данные текстуры уже подгружены
		}
		/// <summary>
		/// Runs one of three conversions, decoded lightmap, external native texture or decoded
		/// image, then returns the buffer. It returns early, keeping the buffer, while a native
		/// texture has no pointer yet.
		/// </summary>
		public void Update() {// вызывается сценой, в главном потоке, можно создавать текстуру
			if (instanceCreated) return;// данные текстуры уже подгружены
			if (error) { // сборщик мусора не очень дружит с буферами. Удаление идет не сразу, считается вхоласую. Именно это заставляет выделять дополнительную память на ровном месте.
				if (buffer != null)  {
					MemBufInc(SceneBuilder2.THIS,false);
					SceneBuilder2.CycleBuf.FreeTextureBuf(this);
			}
				return;
			}
			if (buffer == null) return;
			if (isLightMap) {
				// Lightmaps are decoded into ARGB32 with no mip chain. Apply(false, true) then
				// drops the CPU copy, and point filtering avoids blending between texels.
				instance = new Texture2D(0,0,TextureFormat.ARGB32,false);
				if (!instance.LoadImage(buffer)) {
					DebugConsole.LogError("Can't load image for lightMap, blob: {0}", SceneBuilder2.THIS.getBlobPath(def.storage.blob_index));
					error = true;
				}
				else {
					instance.Apply(false, true);
					instance.anisoLevel = 0;
					instance.filterMode = FilterMode.Point;
					instanceCreated = true;
				}
			}
			else {
				if (IsNative) {
					if (native == IntPtr.Zero) return;
					if (native != IntPtr.Zero) {
						TextureFormat format = TextureFormat.DXT1;
						switch (def.format) {
						case vim.TextureDef.ImageFormat.DXT1: format = TextureFormat.DXT1; break;
						case vim.TextureDef.ImageFormat.DXT5: format = TextureFormat.DXT5; break;
						}
						// Wraps the existing native texture with mipmaps and linear sampling. Any
						// native format other than DXT5 is created as DXT1. instanceCreated is set
						// even when creation fails, so this step is not retried.
						instance = Texture2D.CreateExternalTexture(def.width, def.height, format, true, true, native);
						if (instance==null) {
							DebugConsole.LogError("Can't create external DXTtexture, blob: {0}", SceneBuilder2.THIS.getBlobPath(def.storage.blob_index));
							error = true;
						}
						else {
							instance.filterMode = FilterMode.Trilinear;
						}
						instanceCreated = true;
					}
				}
				else {
					// The 2x2 size is replaced by LoadImage, which resizes to the decoded image.
					instance = new Texture2D(2, 2);
					if (!instance.LoadImage(buffer)) {
						DebugConsole.LogError("Can't load image for texture, blob: {0}", SceneBuilder2.THIS.getBlobPath(def.storage.blob_index));
						error = true;
					}
					else {
						instance.filterMode = FilterMode.Trilinear;
						// Apply(true, true) rebuilds mipmaps and releases the CPU-side pixel copy.
						if (SceneBuilder2.THIS.bMakeTextureReadOnly) instance.Apply(true, true);
						instanceCreated = true;
					}
				}
			}
			// Reached after every conversion attempt, whether it succeeded or failed, so the
			// buffer and its counter are always released once a conversion has been tried.
			MemBufInc(SceneBuilder2.THIS,false);
			SceneBuilder2.CycleBuf.FreeTextureBuf(this);
			// On failure the partial instance, and any native texture with it, is destroyed, and
			// the memSize charge from Load is undone.
			if (error) {
				if (instance != null) {
					UnityEngine.Object.Destroy(instance);
					instance = null;
					if (native != IntPtr.Zero) {
						SceneBuilder2.SceneBuilder_DeleteTexture(native);
						native = IntPtr.Zero;
					}
				}
				MemInc(SceneBuilder2.THIS, false);
			}
		}
		/// <summary>
		/// Synchronous path that marks a use, loads and converts in one call. It can still return
		/// false, for example when a native format has no pointer yet.
		/// </summary>
		public bool LoadAndCreate() {
			if (instanceCreated) return true;
			Use();
			Load(SceneBuilder2.THIS);
			Update();
			return instanceCreated;
		}
	}
	private struct CreateTextureArgs {
		public byte [] buf;
	}
	/// <summary>
	/// Wraps the destination buffer. Load pins it and passes its address to
	/// SceneBuilder_LoadTexture.
	/// </summary>
	private struct LoadTextureArgs{
		public byte [] buf;
	}
	enum SupportedTextureFormat{
		UNKNOWN = -1,
		DEFAULT = 0,
		PVRTC = 1,
		DXT = 2,
	};
	enum AnsferNativeTexture{
		EMPTY = 0,
		OK = 1,
		WAIT = 2,
	}
	private struct Collider_GetMesh_Args{
		public Vector3 [] vertices;
		public int [] surface;
	};
	private struct Collider_New_Args{
		public int [] NIndexes;
	};
	private struct Collider_IntersectNearest_Args{
		public float [] floats;
	};
	private struct LoadBvhNodesArgs{
		public SceneBuilder2.QuantizedBvh.Node [] nodes;
	}
	public interface Obj {
		bool GetProperty(string key, out string value);
		bool GetProperty(string key, string groupkey, out string value);
		IList<vim.EntryStringString> LoadProperties();
		void BackLightWithColor(bool state, Color color, bool clash, bool opaque);
		float getRadius();
		vim.ObjectColliderDef GetColliderDef();
	};
	private struct LoadLodArgs{
		public byte [] buf;
		public Vector3 [] vertices;
		public Color32 [] colors;
		public Vector2 [] uvs1;
		public Vector2 [] uvs2;
		public Vector3 [] normals;
		public Vector4 [] tangents;
		public Color32 [] lights;
		public int [][] surfaces;
	}
	
	private partial class RayCast {
		// В объекте выделяем инстанс и считаем шансы на попадание в него, если шансы есть то делаем обход BVH
		public bool Intersect(ObjectColliderMem obj) {
			// Unlike bvhCallBackEvent, this checks no transparency or layer mask. It returns true
			// only when this object becomes the new nearest hit.
			if (!obj.error && obj.Loaded(Instance) && obj.enabled) {
				float dist2 = 0;
				Vector3 normal = new Vector3();
				bool backface = false;
				if (intersect(obj, ref dist2, ref normal, ref backface)) {
					// nearestDistance2 starts at maxDistance2, so a hit exactly at the limit is
					// kept only when nothing has been found yet.
					if (dist2 <= maxDistance2 && (nearest==null || dist2 < nearestDistance2)) {
						nearest = obj;
						nearestDistance2 = dist2;
						nearestNormal = normal;
						nearestBackface = backface;
						nearest_vert0 = bhvo_vert0;
						nearest_vert1 = bhvo_vert1;
						nearest_vert2 = bhvo_vert2;
						return true;
					}

				}
			}
			return false;
		}
		/// <summary>
		/// Called for each BVH leaf. subPart and triangleIndex are packed into an index into
		/// objectsColliderList, e.g. 1 and 5 give 65541. Out-of-range indices and objects that are
		/// errored, unloaded, disabled, transparent (when checked) or outside the layer mask are
		/// skipped.
		/// </summary>
		private void bvhCallBackEvent (int subPart, int triangleIndex) {
			int indx = subPart<<16|triangleIndex;
			SceneBuilder2 SB = Instance;
			if (indx<0 || indx>=SB.objectsColliderList.Count) return;
			ObjectColliderMem obj = SB.objectsColliderList[indx];
			if (obj.error || !obj.Loaded(SB) || !obj.enabled) return;
			if (check4transparency && obj.transparency) return;
			if ((layerMask&obj.layerMask) == 0) return;
			float dist2 = 0;
			Vector3 normal = new Vector3();
			bool backface = false;
			if (intersect(obj, ref dist2, ref normal, ref backface)) {
				if (dist2 > maxDistance2) return;
				if (nearest == null || dist2 < nearestDistance2) {
					nearest = obj;
					nearestDistance2 = dist2;
					nearestNormal = normal;
					nearestBackface = backface;
					nearest_vert0 = bhvo_vert0;
					nearest_vert1 = bhvo_vert1;
					nearest_vert2 = bhvo_vert2;
				}
			}
		}
		/// <summary>
		/// Tests the ray in the object's local space using the inverse instance matrix. The hit is
		/// then mapped back so the squared distance is measured in world units and can be compared
		/// across objects with different scales.
		/// </summary>
		private bool intersect(ObjectColliderMem obj, ref float dist2, ref Vector3 normal, ref bool backface) {
			Matrix4x4 inverse = obj.instanceInverseMatrix; // множитель можно роиграть если производить вычисления в локальных координатах

			// Получить локальные координаты луча
			Vector3 lcl_source = inverse.MultiplyPoint3x4(ray.origin);
			Vector3 lcl_target = inverse.MultiplyPoint3x4(ray_end);

			// Попытаться найти пересечение в локальных координатах
			float fraction = obj.colliderMem.Intersect(lcl_source, lcl_target, ref normal, ref backface);

			// A fraction of zero is treated as a miss, the same as a negative one.
			if (fraction > 0) { // найден пересекающийся треугольник
				// Return result
				Ray lcl_ray = new Ray(lcl_source,inverse.MultiplyVector(ray.direction));
				Vector3 lcl_hit = lcl_ray.GetPoint(fraction); // точка пересечения в пределах локального объема можно оптмизировать обьеденив с MultiplyVector в одну матрицу
				Vector3 hitPoint = obj.instanceMatrix.MultiplyPoint3x4(lcl_hit);

				dist2 = (hitPoint - ray.origin).sqrMagnitude;
				normal = obj.instanceMatrix.MultiplyVector(normal);

				// получить локальные вершины треугольника
				obj.colliderMem.GetIntersectTriangle(ref bhvo_vert0, ref bhvo_vert1, ref bhvo_vert2);
				// перевести данные из локальных в мировые координаты
				bhvo_vert0 = obj.instanceMatrix.MultiplyPoint3x4(bhvo_vert0);
				bhvo_vert1 = obj.instanceMatrix.MultiplyPoint3x4(bhvo_vert1);
				bhvo_vert2 = obj.instanceMatrix.MultiplyPoint3x4(bhvo_vert2);

				return true;
			}

			// A miss reports a very large distance so it can never beat a real hit.
			dist2 = 1e18f;
			return false;
		}
		/// <summary>
		/// Must run before each cast. For example, maxDistance 10 puts ray_end 10 units along the
		/// ray and sets the limit and the starting nearest distance to 100. check4transparency is
		/// not reset here.
		/// </summary>
		public void ReSet(Ray ray, float maxDistance, int layerMask) {
			this.ray = ray;
			this.ray_end = ray.GetPoint(maxDistance);
			this.maxDistance = maxDistance;
			this.maxDistance2 = maxDistance*maxDistance;
			this.nearestDistance2 = maxDistance2;
			this.layerMask = layerMask;
			nearest = null;
		}
	}
	public struct RaycastHitObj {
		public object obj;
		public float distance;
		public Vector3 point;
		public Vector3 normal; // the vector from the surface of the hit
		public bool backface;
	}
	private class BacklightObjectWrapper {
		public BacklightObjectWrapper() {
		}

		public Mesh backlightMesh { get; set; }
		public Material backlightMaterial { get; set; }
		public ObjectColliderMem backlightObject { get; set; }
	}
	public class TwoPlanes {
		public TwoPlanes() {
		}
		public TwoPlanes Clone() {
			TwoPlanes clone = new TwoPlanes();
			clone.n = n;
			clone.d1 = d1;
			clone.d2 = d2;
			return clone;
		}
		public Vector3 n;
		public float d1;
		public float d2;
	}
	/// <summary>
	/// Three plane pairs, each holding one normal with two offsets.
	/// </summary>
	public class ClippingBox {
		public ClippingBox() {
			planes = new TwoPlanes [3];
			planes[0] = new TwoPlanes();
			planes[1] = new TwoPlanes();
			planes[2] = new TwoPlanes();
		}
		/// <summary>
		/// Each pair is copied with TwoPlanes.Clone, so changing the clone leaves the original
		/// planes untouched.
		/// </summary>
		public ClippingBox Clone() {
			ClippingBox clone = new ClippingBox();
			for(int i=0;i<clone.planes.Length;++i) {
				clone.planes[i] = planes[i].Clone();
			}
			return clone;
		}
		public TwoPlanes [] planes;
	}
	/// <summary>
	/// Bit flags: LoadAll is the empty set, and ALL_LODS is the union of the six other bits, 63.
	/// </summary>
	[Flags]public enum Strategy {
		LoadAll = 0,
		NoTextures = 1,
		NoLightMaps = 2,
		StreamTextures = 4,
		StreamLightMaps = 8,
		StreamFrustum = 16,
		StreamArea = 32,
		// Every flag: strategy_changes starts with all of them marked as changed.
		ALL_LODS = NoTextures | NoLightMaps | StreamTextures | StreamLightMaps | StreamFrustum | StreamArea,
	};
	enum ClippingSegmentPlaneType {
		NO_CLIP = 0,
		EMPTY = 1,
		SEGMENT = 2,
	}
	enum ScreenShotState{
		None,
		Interval,
		Request,
		ExistInterval,
		Exist
	};
	private struct CycleBuf_AllocLodArgs{
		public int verticesCount;
		public int exist;
		public int [] surfaces;
	}
	private struct CycleBuf_InitArgs{
		public byte [] buffer;
		public byte [] byteArray;
		public UnityEngine.Vector2[] vector2Array;
		public UnityEngine.Vector3[] vector3Array;
		public UnityEngine.Vector4[] vector4Array;
		public UnityEngine.Color32[] color32Array;
		public int[] intArray;
		public int[][]int2Array;
	};
	public abstract class ObjectBaseMem {
		[NonSerialized] public bool enabled = true;							// overloaded from client script for turN off/on
		[NonSerialized] public Matrix4x4 instanceMatrix;					// To-World matrix! for inserting refObj into Scene
		[NonSerialized] public float radius;								// some estimation - radius in local coordinats
		[NonSerialized] public float radius2;
		[NonSerialized] public int layerMask;

		// strageties vars
		[NonSerialized] public Vector3 pos = new Vector3();					// for stream - display
		[NonSerialized] public int lastTick = -10000;						// for stream - display
		[NonSerialized] public int strategy_tick;							// для быстрого подсчета памяти
		[NonSerialized] public int currentLod = -1;
		[NonSerialized] public float distanceToCamera;						// для сортировки при разборе Lod
		[NonSerialized] public int hash_index;

		public bool isCreated {get; protected set; }
		public bool error {get; protected set; }

		protected ObjectBaseMem() {

		}

		/// <summary>
		/// Equality stays by reference, but hashing and the comparers' tie-break use hash_index, so
		/// it must not change while the object is stored.
		/// </summary>
		public override int GetHashCode()	{
			return hash_index;
		}

		public virtual void InitUseCounter() {

		}

		/// <summary>
		/// Base hooks do nothing, and PreCreate reports false.
		/// </summary>
		public virtual bool PreCreate() {
			return false;
		}

		public virtual void LoadAndCreate() {

		}
	}
	/// <summary>
	/// Distances within Mathf.Epsilon of each other count as equal and are ordered by hash
	/// difference, so distinct objects rarely compare as 0. For example, equal distances with
	/// hashes 3 and 7 give -4.
	/// </summary>
	private class ObjectBaseMemComparer< T > : IComparer< T > {
		public ObjectBaseMemComparer() {
		}
		public int Compare( T x, T y ) {
			float d0 = (x as ObjectBaseMem).distanceToCamera;
			float d1 = (y as ObjectBaseMem).distanceToCamera;
			if (d0 >= d1 - UnityEngine.Mathf.Epsilon && d0 <= d1 + UnityEngine.Mathf.Epsilon)
				return x.GetHashCode() - y.GetHashCode();//! Unity3d not comparing items with same DistFrameIndexes(
			if (d0 > d1)
				return 1;
			return -1;
		}
	}
	/// <summary>
	/// Same ordering as ObjectBaseMemComparer: ascending distance, with ties broken by hash.
	/// </summary>
	private class ObjectMemComparer< T > : IComparer< T > {
		public ObjectMemComparer() {
		}
		public int Compare( T x, T y ) {// ascending by distance
			float d0 = (x as ObjectBaseMem).distanceToCamera;
			float d1 = (y as ObjectBaseMem).distanceToCamera;
			if (d0 >= d1 - UnityEngine.Mathf.Epsilon && d0 <= d1 + UnityEngine.Mathf.Epsilon)
				return x.GetHashCode() - y.GetHashCode();//! Unity3d not comparing items with same DistFrameIndexes(
			if (d0 > d1)
				return 1;
			return -1;
		}
	}
	/// <summary>
	/// Close and Dispose do nothing, so disposing the reader leaves the underlying stream open for
	/// further reads.
	/// </summary>
	private class BinaryReaderNoClose : BinaryReader
	{
		public BinaryReaderNoClose(Stream input)
			: base(input)
		{ }
		public override void Close() { } // do not close stream
		protected override void Dispose(bool disposing) { } // do not close stream
	}
}

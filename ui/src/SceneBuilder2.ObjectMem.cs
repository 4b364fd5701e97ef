/*
 * Streams level-of-detail mesh data from shared files or storage blobs into managed arrays and
 * turns it into Unity meshes. It also tracks memory and use counts for scene objects and colliders
 * on the shared SceneBuilder2. LodBuf.Load fills the arrays and LodBuf.Update copies them into a
 * Mesh, while Lod pairs the two with a use counter and per-tick memory accounting. ObjectMem
 * resolves an object's mesh and material variants in PreCreate, then Use, Load and Update move it
 * to the requested LOD and release the previous one. ObjectColliderMem sets up collision data the
 * same way and adds property lookups and highlight requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public sealed partial class SceneBuilder2
{
	private partial class MeshMem
	{
		public partial class LodBuf
		{
			/// <summary>
			/// Sizes the buffer once, allocates arrays through Create and adds the bytes to the
			/// accounting. It then fills the arrays either with the native SceneBuilder_LoadLod on
			/// the shared file stream or by reading the blob with BinaryReader. Returns false only
			/// when Create fails; any exception while reading is logged and the buffer is still
			/// marked loaded.
			/// </summary>
			public bool Load(
				SceneBuilder2 SB,
				vim.LodDef def)
			{
				// memBuf is kept across calls, and zero means not yet sized. Example: 1000
				// vertices with normals only and one surface of 3000 indices gives 12000 + 12000 +
				// 12000 = 36000 bytes.
				if(memBuf == 0)
				{
					var count = def.verticesCount;
					{
						memBuf = 3 * 4 * count;
						if(def.exist_colors) memBuf += 4 * count;
						if(def.exist_uv1) memBuf += 2 * 4 * count;
						if(def.exist_uv2) memBuf += 2 * 4 * count;
						if(def.exist_normals) memBuf += 3 * 4 * count;
						if(def.exist_tangents) memBuf += 4 * 4 * count;
						if(def.exist_lights) memBuf += 4 * count;
						for(int i = 0; i < def.surfaces.Count; ++i)
						{
							var surface = def.surfaces[i];
							// Indices are counted at 4 bytes each, matching the int arrays later
							// handed to Mesh.SetTriangles.
							memBuf += 4 * surface.indicesCount;
						}
					}
				}
				if(!Create(def))
					return false;
				// Adds memBuf to the builder's accounting; Lod.Update subtracts it again after the
				// arrays are cleared.
				MemBufInc(SB, true);
				try
				{
					// Holding UpdateMonitor serializes this read with other code that locks the
					// same monitor, including use of the shared load buffer and file stream.
					lock(SB.storage.UpdateMonitor)
					{
						string path = null;
						long offset = 0;
						// When getSharedFile finds the blob inside a shared file, it returns that
						// file's path and base offset; otherwise the blob is opened as a storage
						// entry and decoded in managed code.
						if(SB.getSharedFile(SB, def.storage.blob_index, (int)def.storage.lenght, out path, out offset))
						{
							var load_lod_args = new LoadLodArgs
							{
								buf = SB.sharedLoadBuf,
								vertices = vertices,
								colors = colors,
								uvs1 = uvs1,
								uvs2 = uvs2,
								normals = normals,
								tangents = tangents,
								lights = lights,
								surfaces = surfaces
							};
							// Pinning stops the GC from moving the argument object while native
							// code holds its address; the handle is freed right after the call
							// returns.
							var pinned = System.Runtime.InteropServices.GCHandle.Alloc(load_lod_args, System.Runtime.InteropServices.GCHandleType.Pinned);
							bool ok = SceneBuilder_LoadLod(
								SB.sharedFileStream.Handle,
								offset + def.storage.offset,
								(int)def.storage.lenght,
								pinned.AddrOfPinnedObject(),
								(int)def.format);
							pinned.Free();
							if(!ok)
								throw new Exception(string.Format("Error reading lod from file {0}", path));
						}
						else
						{
							using(var blob_stream = SB.storage.OpenEntry(SB.getBlobPath(def.storage.blob_index)))
							{
								BinaryReader r = new BinaryReader(blob_stream);
								// The read order must match the stream layout: vertices, optional
								// colors, uv1, uv2, normals and tangents, then all surface
								// indices, then optional lights.
								blob_stream.Position = def.storage.offset;
								int count = def.verticesCount;
								if(def.format == global::vim.LodDef.Format.F32)
								{
									for(int i = 0; i < count; i++)
										vertices[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
									if(def.exist_colors) for(int i = 0; i < count; i++)
										colors[i] = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), 255);
									if(def.exist_uv1) for(int i = 0; i < count; i++)
										uvs1[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
									if(def.exist_uv2) for(int i = 0; i < count; i++)
										uvs2[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
									if(def.exist_normals)
										for(int i = 0; i < count; ++i)
											normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
									if(def.exist_tangents)
										for(int i = 0; i < count; ++i)
											tangents[i] = new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
									for(int s = 0; s < surfaces.Length; ++s)
									{
										var surface = def.surfaces[s];
										int indicesCount = surface.indicesCount;
										var indices = surfaces[s];
										for(int j = 0; j < indicesCount; ++j)
											indices[j] = r.ReadUInt16();
										surfaces[s] = indices;
									}
									if(def.exist_lights) for(int i = 0; i < count; i++)
										lights[i] = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());
								}
								else if(def.format == global::vim.LodDef.Format.VX16)
								{
									// UV2 values are 16-bit integers scaled by this constant, so a
									// stored 4095 becomes 1.0 and 2048 becomes about 0.5.
									const float UVC = 1.0f / 4095;
									// VX16 data starts with a per-LOD scale and offset, and each
									// vertex component is offset plus scale times a 16-bit value.
									// Example: scale.x 0.01 and offset.x -5 turn a stored 700 into
									// 2.0.
									var vscale = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
									var voffset = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
									for(int i = 0; i < count; i++)
										vertices[i] = new Vector3(
											voffset.x + vscale.x * r.ReadUInt16(),
											voffset.y + vscale.y * r.ReadUInt16(),
											voffset.z + vscale.z * r.ReadUInt16());
									if(def.exist_colors) for(int i = 0; i < count; i++)
										colors[i] = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), 255);
									// Unlike uv2, uv1 stays as full 32-bit floats in this format.
									if(def.exist_uv1) for(int i = 0; i < count; i++)
										uvs1[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
									if(def.exist_uv2) for(int i = 0; i < count; i++)
										uvs2[i] = new Vector2(
											UVC * r.ReadUInt16(), UVC * r.ReadUInt16());
									// normals
									if(def.exist_normals)
									{
										// The lookup tables are prepared before use. The low byte
										// of each value indexes the first angle and the high byte
										// the second, giving (sin a cos b, sin a sin b, cos a).
										initSinCos256();
										for(int i = 0; i < count; ++i)
										{
											var xy = r.ReadUInt16();
											var x = (xy >> 0) & 0xff;
											var y = (xy >> 8) & 0xff;
											normals[i] = new Vector3(
												sin256[x] * cos256[y],
												sin256[x] * sin256[y],
												cos256[x]);
										}
									}
									// tangents
									if(def.exist_tangents)
									{
										initSinCos256();
										for(int i = 0; i < count; ++i)
										{
											// Tangents pack the first index in the low byte, a
											// 7-bit second index that is doubled before lookup,
											// and a sign in the top bit that becomes w. Example:
											// 0x8102 gives x 2, y 1 (looked up as 2) and w -1.
											var xys = r.ReadUInt16();
											var x = (xys >> 0) & 255;
											var y = (xys >> 8) & 127;
											var s = (xys & 0x8000) != 0 ? -1.0f : 1.0f;
											tangents[i] = new Vector4(
												sin256[x] * cos256[y * 2],
												sin256[x] * sin256[y * 2],
												cos256[x],
												s);
										}
									}
									for(int s = 0; s < surfaces.Length; ++s)
									{
										var surface = def.surfaces[s];
										int indicesCount = surface.indicesCount;
										var indices = surfaces[s];
										for(int j = 0; j < indicesCount; ++j)
											indices[j] = r.ReadUInt16();
										surfaces[s] = indices;
									}
									if(def.exist_lights) for(int i = 0; i < count; i++)
										lights[i] = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());
								}
								else
									throw new Exception(string.Format("Unknown lod format {0}", def.format));
							}
						}
					}
				}
				catch(Exception e)
				{
					// BeginInvoke moves the console call onto Unity's main thread. Execution then
					// falls through, so the buffer is still flagged loaded.
					UnityDispatcher.BeginInvoke(() => DebugConsole.LogError("SceneBuilder thread: {0}", e.ToString()));
				}
				finally
				{
				}
				loaded = true;
				return true;
			}
			/// <summary>
			/// Copies the loaded arrays into the given or a new Mesh, with one submesh per surface;
			/// the lights array, not colors, fills colors32. When sysMem is zero, the data is
			/// uploaded and the CPU copy released, so script can no longer read or modify the mesh.
			/// </summary>
			public Mesh Update(
				Mesh mesh,
				int sysMem)
			{
				if(mesh == null) mesh = new Mesh();
				mesh.vertices = vertices;
				if(normals != null)
					mesh.normals = normals;
				if(tangents != null)
					mesh.tangents = tangents;
				if(uvs1 != null)
					mesh.uv = uvs1;
				if(uvs2 != null)
					mesh.uv2 = uvs2;
				if(lights != null)
					mesh.colors32 = lights;
				// subMeshCount must be set before SetTriangles can address submesh indices.
				mesh.subMeshCount = surfaces.Length;
				for(int i = 0; i < surfaces.Length; ++i)
				{
					int[] surface = surfaces[i];
					mesh.SetTriangles(surface, i);
				}
				if(sysMem == 0)
					mesh.UploadMeshData(
						true /*Mesh writable is no longer required,
						save memory by making Mesh not readable*/);
				return mesh;
			}
		}
		/// <summary>
		/// Wraps one LOD definition with its load buffer, current Mesh, materials and a use
		/// counter; the counter is guarded by locking the Lod itself.
		/// </summary>
		public class Lod
		{
			public vim.LodDef def;
			public MemUsage memUsage;
			public LodBuf lodBuf;
			public bool meshCreated;
			private Mesh _mesh;
			public MaterialMem[] materialsMem;
			/// <summary>
			/// Number of current users; RemoveUnUsed drops the mesh only when this is zero.
			/// </summary>
			public int useCounter;
			/// <summary>
			/// Strategy tick in which MemCheck last counted this LOD's memory.
			/// </summary>
			public int strategy_tick;
			public Lod(vim.LodDef def) { this.def = def; memUsage = new MemUsage(def); lodBuf = new LodBuf(); }
			public Mesh mesh
			{
				get { return _mesh; }
				// Replacing the mesh fires mesh_destroyed for the old one and destroys it
				// (immediately in the editor), then fires mesh_created for a non-null new one.
				// Assigning the same mesh does nothing.
				set
				{
					if(_mesh == value) return;
					if(_mesh != null)
					{
						if(mesh_destroyed != null)
							mesh_destroyed.Invoke(_mesh);
						if(Application.isEditor)
							UnityEngine.Object.DestroyImmediate(_mesh, true);
						else
							UnityEngine.Object.Destroy(_mesh);
					}
					_mesh = value;
					meshCreated = _mesh != null;
					if(meshCreated && mesh_created != null)
						mesh_created.Invoke(_mesh);
				}
			}
			/// <summary>
			/// Counts this LOD at most once per strategy tick. It returns true when the LOD has not
			/// yet been recorded this tick, and with bInc set it also records the tick and adds
			/// sysAndDriver to strategy_cur_check_mem. A later call in the same tick then returns
			/// false.
			/// </summary>
			public bool MemCheck(SceneBuilder2 SB, bool bInc)
			{
				if(strategy_tick != SB.strategy_cur_tick)
				{
					if(bInc)
					{
						strategy_tick = SB.strategy_cur_tick;
						SB.strategy_cur_check_mem += memUsage.sysAndDriver;
					}
					return true;
				}
				return false;
			}
			/// <summary>
			/// Adds sysAndDriver to both the meshes total and the overall total, or subtracts it
			/// when bInc is false, under strategy_lock_mem.
			/// </summary>
			private void MemInc(SceneBuilder2 SB, bool bInc)
			{
				lock(SB.strategy_lock_mem)
				{
					var mem = memUsage.sysAndDriver;
					if(!bInc)
						mem = -mem;
					SB.strategy_cur_mem_meshes += mem;
					SB.strategy_cur_mem += mem;
				}
			}
			/// <summary>
			/// Under the streaming strategies the mesh is released as soon as the counter reaches
			/// zero; otherwise it stays until RemoveUnUsed is called.
			/// </summary>
			public void UnUse(SceneBuilder2 SB)
			{
				lock(this)
				{
					--useCounter;
					if((SB.strategy & (Strategy.StreamFrustum | Strategy.StreamArea)) != 0)
						RemoveUnUsed();
				}
			}
			public void RemoveUnUsed()
			{
				lock(this)
				{
					if(useCounter == 0 && meshCreated)
					{
						// The property setter destroys the Unity mesh before its memory is taken
						// off the totals.
						mesh = null;
						MemInc(SceneBuilder2.THIS, false);
					}
				}
			}
			/// <summary>
			/// Resolves each surface's material index against the builder's materials and
			/// pre-creates each one. Returns false at the first out-of-range index, leaving the
			/// later entries null.
			/// </summary>
			public bool PreCreate()
			{
				materialsMem = new MaterialMem[def.surfaces.Count];
				for(int i = 0; i < materialsMem.Length; ++i)
				{
					int material_index = def.surfaces[i].material_index;
					if(material_index >= 0 && material_index <= SceneBuilder2.THIS.materials.Count - 1)
					{
						var material = SceneBuilder2.THIS.materials[material_index];
						materialsMem[i] = material;
						material.PreCreate();
					}
					else
						return false;
				}
				return true;
			}
			public bool Used()
			{
				return useCounter > 0;
			}
			public void Use()
			{
				lock(this)
				{
					++useCounter;
				}
			}
			/// <summary>
			/// Loads the buffer only when there is neither a mesh nor loaded data, and counts the
			/// LOD's memory after each successful buffer load. Returns false only when the buffer
			/// load fails.
			/// </summary>
			public bool Load(SceneBuilder2 SB)
			{
				if(!meshCreated)
				{
					if(!lodBuf.loaded)
					{
						if(!lodBuf.Load(SB, def))
							return false;
						MemInc(SB, true);
					}
				}
				return true;
			}
			/// <summary>
			/// Builds the mesh from loaded data, then clears the buffer and returns its bytes to
			/// the accounting. Returns false when a mesh already exists or no data is loaded, so
			/// Load must succeed first.
			/// </summary>
			public bool Update()
			{
				if(meshCreated)
					return false;
				if(!lodBuf.loaded)
					return false;
				mesh = lodBuf.Update(mesh, memUsage.sys);
				lodBuf.Clear();
				lodBuf.MemBufInc(SceneBuilder2.THIS, false);
				return true;
			}
		}
	}
	/// <summary>
	/// Renderable scene object that ties one ObjectDef to a shared MeshMem, per-LOD material arrays
	/// (which may be object-specific copies) and an optional water GameObject.
	/// </summary>
	private class ObjectMem : ObjectBaseMem
	{
		public vim.ObjectDef def;
		public GameObject instance;
		public MaterialMem[][] materialsMem;
		public Material[][] materials;
		public MeshMem meshMem;
		public bool bWater = false;
		public bool IsTransparent = false;
		public bool requestCompleteLoaded = true;
		/// <summary>
		/// LOD wanted next, or -1 for none; Use, Load and Update act on it, and Update makes it
		/// currentLod.
		/// </summary>
		public int requestLod = -1;
		/// <summary>
		/// MemCheck reads this value rather than requestLod.
		/// </summary>
		public int _requestLod = -1;
		public override void InitUseCounter()
		{
			if(meshMem == null)
				return;
			meshMem.InitUseCounter();
			for(int i = 0; i < materialsMem.Length; ++i)
				for(int j = 0; j < materialsMem[i].Length; ++j)
					materialsMem[i][j].InitUseCounter();
		}
		/// <summary>
		/// Returns true if the mesh LOD or any of its materials was not yet counted this tick.
		/// Every material is still checked so each can record its own tick.
		/// </summary>
		public bool MemCheck(SceneBuilder2 SB, bool bInc)
		{
			var lod = _requestLod;
			if(lod >= 0)
			{
				bool result = meshMem.instance[lod].MemCheck(SB, bInc);
				foreach(var m in materialsMem[lod])
					if(m.MemCheck(SB, bInc))
						result = true;
				return result;
			}
			return false;
		}
		/// <summary>
		/// Validates scale and mesh index, resolves the shared mesh and builds per-LOD material
		/// arrays before any loading. Objects with lightmaps or a six-entry ambient cube get
		/// private material copies with the lightmap in texture slot 2. Other objects share
		/// materials per object type, with a variant created and cached on the shared material when
		/// the type differs.
		/// </summary>
		public override bool PreCreate()
		{
			if(isCreated) return true;
			float scale = Mathf.Abs(def.scale.x);
			if(scale < Mathf.Abs(def.scale.y))
				scale = Mathf.Abs(def.scale.y);
			if(scale < Mathf.Abs(def.scale.z))
				scale = Mathf.Abs(def.scale.z);
			// A largest absolute axis scale of 0.00001 or less marks the object as an error, for
			// example scale (0, 0.000005, 0).
			if(scale <= 0.00001f)
			{
				error = true;
				return false;
			}
			int mesh_index = def.mesh_index;
			if(mesh_index < 0 || mesh_index > SceneBuilder2.THIS.meshes.Count - 1)
			{
				error = true;
				return false;
			}
			meshMem = SceneBuilder2.THIS.meshes[mesh_index];
			if(!meshMem.PreCreate())
			{
				meshMem = null;
				error = true;
				return false;
			}
			materialsMem = new MaterialMem[meshMem.instance.Length][];
			TextureMem[] lightMapsMem = null;
			// Lightmap entries whose texture index is out of range stay null.
			if(def.lightMaps != null && def.lightMaps.Count > 0)
			{
				lightMapsMem = new TextureMem[def.lightMaps.Count];
				for(int i = 0; i < def.lightMaps.Count; ++i)
				{
					int texture_index = def.lightMaps[i].texture_index;
					if(texture_index >= 0 && texture_index <= SceneBuilder2.THIS.lightMaps.Count - 1)
						lightMapsMem[i] = SceneBuilder2.THIS.lightMaps[texture_index];
				}
			}
			// Because && binds tighter than ||, this means: lightmaps present, or an ambient cube
			// with exactly six entries.
			if(lightMapsMem != null || def.ambientCube != null && def.ambientCube.Count == 6)
			{
				for(int i = 0; i < meshMem.instance.Length; ++i)
				{
					var materialsMem = new MaterialMem[meshMem.instance[i].materialsMem.Length];
					this.materialsMem[i] = materialsMem;
					for(int j = 0; j < materialsMem.Length; ++j)
					{
						var _mat = meshMem.instance[i].materialsMem[j];
						var mat = new MaterialMem
						{
							def = _mat.def,
							texturesMem = _mat.texturesMem
						};
						// The copy gets its own three-slot array, so placing the lightmap in slot
						// 2 leaves the shared material's textures untouched.
						mat.texturesMem = new TextureMem[3];
						mat.texturesMem[0] = _mat.texturesMem[0];
						mat.texturesMem[1] = _mat.texturesMem[1];
						if(lightMapsMem != null)
						{
							int lightmap_index = meshMem.def.lods[i].surfaces[j].lightmap_index;
							if(lightmap_index >= 0 && lightmap_index <= lightMapsMem.Length - 1)
								mat.texturesMem[2] = lightMapsMem[lightmap_index];
						}
						materialsMem[j] = mat;
					}
				}
			}
			else
			{
				// When semantic types exist, the object's semanticType selects the material
				// variant; otherwise its objectType does.
				bool isSemantic = SceneBuilder2.THIS.ExistSemanticTypes();
				int objectType = isSemantic ? def.semanticType : (int)def.objectType;
				for(int i = 0; i < meshMem.instance.Length; ++i)
				{
					var materialsMem = new MaterialMem[meshMem.instance[i].materialsMem.Length];
					this.materialsMem[i] = materialsMem;
					for(int j = 0; j < materialsMem.Length; ++j)
					{
						var _mat = meshMem.instance[i].materialsMem[j];
						// An unclaimed shared material takes the first object type that reaches
						// it, and later objects of other types get variants.
						if(_mat.objectType == -1)
							_mat.objectType = objectType;
						if(_mat.objectType == objectType)
							materialsMem[j] = _mat;
						else
						{
							MaterialMem mat = null;
							if(_mat.otherObjectTypes != null)
							{
								for(int k = 0; k < _mat.otherObjectTypes.Count; ++k)
									if(_mat.otherObjectTypes[k].objectType == objectType)
									{
										mat = _mat.otherObjectTypes[k];
										break;
									}
							}
							else
								_mat.otherObjectTypes = new List<MaterialMem>();
							// Variants are cached on the shared material so objects of the same
							// type reuse one copy; ClearPreCreateTmpData drops that cache.
							if(mat == null)
							{
								mat = new MaterialMem
								{
									def = _mat.def,
									texturesMem = _mat.texturesMem
								};
								mat.texturesMem = new TextureMem[3];
								mat.texturesMem[0] = _mat.texturesMem[0];
								mat.texturesMem[1] = _mat.texturesMem[1];
								mat.objectType = objectType;
								_mat.otherObjectTypes.Add(mat);
							}
							materialsMem[j] = mat;
						}
					}
				}
			}
			materials = new Material[meshMem.instance.Length][];
			bool water = false;
			// Only LOD 0 materials decide whether the object is water.
			foreach(var mat in materialsMem[0])
				if(mat.def.materialType == vim.MaterialDef.MaterialType.WATER)
				{
					water = true;
					bWater = true;
					break;
				}
			if(water)
			{
				var comps = new Type[]
				{
					typeof(MeshFilter),
					typeof(MeshRenderer),
					typeof(WaterTile)
				};
				// Example name: mesh index 42 gives water_00042.
				var go = new GameObject(string.Format("water_{0:00000}", mesh_index), comps);
				go.transform.parent = Scene.vimRoot.transform;
				go.transform.position = def.position.toUnity2();
				go.transform.rotation = def.rotation.toUnity2();
				go.transform.localScale = new Vector3(def.scale.x, def.scale.y, def.scale.z);
				go.layer = LayerMask.NameToLayer("Water");
				var obj = go.GetComponent<WaterTile>();
				obj.reflection = SceneBuilder2.THIS.getWaterReflection();
				obj.waterBase = SceneBuilder2.THIS.getWaterBase();
				obj.cam = SceneBuilder2.THIS.getMainCamera();
				instance = go;
			}
			instanceMatrix = Extension.toUnity2(def.rotation, def.position, def.scale);
			isCreated = true;
			// The collider variant also uses the largest absolute axis scale.
			layerMask = 1 << vim.ObjectDef.type2ObjectLayer(def.objectType);
			return true;
		}
		/// <summary>
		/// Drops the per-type variant lists cached on shared materials during PreCreate; objects
		/// already holding variants keep their references.
		/// </summary>
		public void ClearPreCreateTmpData()
		{
			// free memory
			if(meshMem != null)
				for(int i = 0; i < meshMem.def.lods.Count; ++i)
				{
					for(int j = 0; j < materialsMem[i].Length; ++j)
					{
						meshMem.instance[i].materialsMem[j].otherObjectTypes = null;
					}
				}
		}
		/// <summary>
		/// True only when the mesh LOD and every material of that LOD report being used.
		/// </summary>
		public bool Used(int lod)
		{
			if(!meshMem.Used(lod))
				return false;
			foreach(var material in materialsMem[lod])
				if(!material.Used())
					return false;
			return true;
		}
		public void Use()
		{
			if(requestLod >= 0)
			{
				meshMem.Use(requestLod);
				foreach(var material in materialsMem[requestLod])
					material.Use();
			}
		}
		/// <summary>
		/// Returns false at the first mesh or material that fails to load and leaves
		/// requestCompleteLoaded unchanged, so Update keeps only refreshing textures.
		/// </summary>
		public bool Load(SceneBuilder2 SB)
		{
			if(requestLod >= 0)
			{
				if(!meshMem.Load(SB, requestLod))
					return false;
				foreach(var material in materialsMem[requestLod])
					if(!material.Load(SB))
						return false;
				requestCompleteLoaded = true;
			}
			return true;
		}
		/// <summary>
		/// Switches the object from currentLod to requestLod. It builds the mesh, raises
		/// mesh_loaded for objects without their own GameObject, updates materials, then releases
		/// the previous LOD's mesh and non-water materials. While requestCompleteLoaded is false it
		/// only refreshes textures and returns early, leaving currentLod unchanged so the switch is
		/// retried.
		/// </summary>
		public void Update(SceneBuilder2 SB)
		{
			if(currentLod == requestLod)
				return;
			if(requestLod >= 0)
			{
				var done = meshMem.Update(requestLod);
				// mesh_loaded is raised only when meshMem.Update returns true for this call.
				if(done && instance == null && mesh_loaded != null)
				{
					// invoke mesh_loaded_access when mesh and materials fully loaded
					var _mesh = meshMem.instance[requestLod];
					var matsCount = _mesh.materialsMem.Length;
					var matsDef = new vim.MaterialDef[matsCount];
					var matsTDef = new vim.TextureDef[matsCount];
					for(int i = 0; i < matsCount; ++i)
					{
						var matMem = _mesh.materialsMem[i];
						matsDef[i] = matMem.def;
						// Only texture slot 0 is reported, and a missing texture gives null.
						matsTDef[i] = matMem.texturesMem[0] == null ? null : matMem.texturesMem[0].def;
					}
					mesh_loaded.Invoke(def, _mesh.mesh, matsDef, matsTDef);
				}
				var materialsMem = this.materialsMem[requestLod];
				if(!requestCompleteLoaded)
				{
					for(int i = 0; i < materialsMem.Length; ++i)
						materialsMem[i].UpdateTextures();
					return;
				}
				else
				{
					for(int i = 0; i < materialsMem.Length; ++i)
					{
						vim.LightMapDef lmd = null;
						if(this.def.lightMaps != null)
						{
							int lightmap_index = meshMem.instance[requestLod].def.surfaces[i].lightmap_index;
							if(lightmap_index >= 0 && lightmap_index <= this.def.lightMaps.Count - 1)
								lmd = this.def.lightMaps[lightmap_index];
						}
						materialsMem[i].Update(lmd, this.def.ambientCube, meshMem.instance[requestLod].def);
					}
					// Each LOD's Material array is built once and then reused. Vertex-lighting
					// keywords are enabled only for LODs with light data when the environment
					// lighting type is not NONE.
					if(materials[requestLod] == null)
					{
						materials[requestLod] = new Material[materialsMem.Length];
						for(int i = 0; i < materialsMem.Length; ++i)
						{
							materials[requestLod][i] = materialsMem[i].instance;
							if(meshMem.instance[requestLod].def.exist_lights
								&& SB.sceneDef.environment.type != vim.EnvironmentDef.LightingType.NONE
								)
								if(SB.sceneDef.environment.type == vim.EnvironmentDef.LightingType.LIGHT_MAP)
									materials[requestLod][i].EnableKeyword("VERTEX_COLOR_LIGHTING_LIGHTMAP");
								else
									materials[requestLod][i].EnableKeyword("VERTEX_COLOR_LIGHTING_AMBIENTMAP");
						}
					}
					if(instance != null)
					{
						instance.GetComponent<MeshFilter>().sharedMesh = meshMem.instance[requestLod].mesh;
						instance.GetComponent<Renderer>().sharedMaterials = materials[requestLod];
					}
				}
			}
			if(currentLod >= 0)
			{
				// The shared mesh is cleared only when no LOD is requested; otherwise the new mesh
				// was already assigned above.
				if(instance != null && requestLod == -1)
					instance.GetComponent<MeshFilter>().sharedMesh = null;
				meshMem.UnUse(SB, currentLod);
				var materialsMem = this.materialsMem[currentLod];
				for(int i = 0; i < materialsMem.Length; ++i)
					if(materialsMem[i].def.materialType != vim.MaterialDef.MaterialType.WATER)
						materialsMem[i].UnUse();
			}
			currentLod = requestLod;
		}
		/// <summary>
		/// Synchronous path that requests LOD 0 and marks it used. requestCompleteLoaded is cleared
		/// first and Load sets it again on success, so Update runs only after a full load.
		/// </summary>
		public override void LoadAndCreate()
		{
			if(isCreated) return;
			if(!PreCreate()) return;
			requestLod = 0;
			requestCompleteLoaded = false;
			Use();
			if(Load(SceneBuilder2.THIS))
				Update(SceneBuilder2.THIS);
		}
	}
	/// <summary>
	/// Collision-side object that binds an ObjectColliderDef to a shared ColliderMem, keeps its
	/// world matrix and inverse, and serves property lookups and highlight requests.
	/// </summary>
	public class ObjectColliderMem : ObjectBaseMem, Obj
	{
		public vim.ObjectColliderDef def;
		public UnityEngine.Matrix4x4 instanceInverseMatrix;
		public ColliderMem colliderMem;
		public float invScale;
		public bool transparency;
		public vim.ObjectColliderDef GetColliderDef() { return def; }
		public override void InitUseCounter()
		{
			if(colliderMem == null)
				return;
			colliderMem.InitUseCounter();
		}
		public void MemCheck(SceneBuilder2 SB)
		{
			colliderMem.MemCheck(SB);
		}
		public override bool PreCreate()
		{
			if(isCreated) return true;
			float scale = Mathf.Abs(def.scale.x);
			if(scale < Mathf.Abs(def.scale.y))
				scale = Mathf.Abs(def.scale.y);
			if(scale < Mathf.Abs(def.scale.z))
				scale = Mathf.Abs(def.scale.z);
			if(scale <= 0.00001f)
			{
				error = true;
				return false;
			}
			int collider_index = def.collider_index;
			if(collider_index < 0 || collider_index > SceneBuilder2.THIS.colliders.Count - 1)
			{
				error = true;
				return false;
			}
			colliderMem = SceneBuilder2.THIS.colliders[collider_index];
			if(!colliderMem.PreCreate())
			{
				colliderMem = null;
				error = true;
				return false;
			}
			instanceMatrix = Extension.toUnity2(def.rotation, def.position, def.scale);
			instanceInverseMatrix = instanceMatrix.inverse;
			isCreated = true;
			// invScale is built from the largest absolute axis, which PreCreate has already checked
			// is above 0.00001.
			invScale = 1.0f / scale;
			layerMask = 1 << vim.ObjectDef.type2ObjectLayer(def.objectType);
			return true;
		}
		/// <summary>
		/// While fileMap_isUsed is set, the collider counts as loaded without asking colliderMem.
		/// </summary>
		public bool Loaded(SceneBuilder2 SB)
		{
			if(SB.fileMap_isUsed)
				return true;
			return colliderMem.Loaded();
		}
		public void Load(SceneBuilder2 SB)
		{
			// Marks the collider used before loading; currentLod 0 records that its only level is
			// active.
			colliderMem.Use();
			colliderMem.Load(SB);
			currentLod = 0;
		}
		public override void LoadAndCreate()
		{
			if(isCreated) return;
			if(!PreCreate()) return;
			Load(SceneBuilder2.THIS);
		}
		public bool GetProperty(
			string key,
			out string value)
		{
			value = null;
			// The lookup runs only if at least one descriptor or group index is non-negative.
			// Exceptions from the property store are logged and give false with value null.
			if(def.descriptor_index >= 0 || def.parent_group_index64 >= 0 || def.obj_descriptor_index64 >= 0)
			{
				if(SceneBuilder2.THIS.sceneProps == null)
					return false;
				try
				{
					return SceneBuilder2.THIS.sceneProps.GetProperty(def, key, out value);
				}
				catch(Exception e) { DebugConsole.Log(e.ToString()); }
			}
			return false;
		}
		public bool GetProperty(
			string key,
			string groupkey,
			out string value)
		{
			value = null;
			if(def.descriptor_index >= 0 || def.parent_group_index64 >= 0 || def.obj_descriptor_index64 >= 0)
			{
				if(SceneBuilder2.THIS.sceneProps == null)
					return false;
				try
				{
					return SceneBuilder2.THIS.sceneProps.GetProperty(def, key, groupkey, out value);
				}
				catch(Exception e) { DebugConsole.Log(e.ToString()); }
			}
			return false;
		}
		/// <summary>
		/// Returns null when there are no descriptors, no property store, or the lookup throws.
		/// </summary>
		public IList<vim.EntryStringString> LoadProperties()
		{
			if(def.descriptor_index >= 0 || def.parent_group_index64 >= 0 || def.obj_descriptor_index64 >= 0)
			{
				if(SceneBuilder2.THIS.sceneProps == null)
					return null;
				try
				{
					var data = new vim.ObjectDescripData();
					SceneBuilder2.THIS.sceneProps.GetProperties(
						def, data, true);
					return data.descriptions;
				}
				catch(Exception e) { DebugConsole.Log(e.ToString()); }
			}
			return null;
		}
		/// <summary>
		/// With state true and a mesh available, it replaces any pending request with an active
		/// highlight entry; without a mesh it queues the color as a request, keeping an existing
		/// one. With state false it clears the request and destroys the highlight mesh.
		/// </summary>
		public void BackLightWithColor(bool state, UnityEngine.Color color, bool clash, bool opaque)
		{
			if(state)
			{
				var mesh = colliderMem.CreateMesh();
				if(mesh != null)
				{
					if(SceneBuilder2.THIS.backlightObjectsRequest.ContainsKey(this))
						SceneBuilder2.THIS.backlightObjectsRequest.Remove(this);

					var backlightData = new BacklightObjectWrapper();
					backlightData.backlightMesh = mesh;

					ralveto.ShaderType shaderType;
					if(clash)
					{
						if(opaque)
						{
							shaderType = ralveto.ShaderType.ClashOpaque;
						}
						else
						{
							shaderType = ralveto.ShaderType.ClashTransparent;
						}
					}
					else
					{
						shaderType = ralveto.ShaderType.Backlighter;
					}
					// Highlight materials are built once per shader type and shared, so setting
					// color below changes it for every object using that shader type.
					if(!SceneBuilder2.THIS.highLightingMaterials.ContainsKey(shaderType))
					{
						SceneBuilder2.THIS.highLightingMaterials[shaderType] = ralveto.MaterialBuilder.Instance.Build(shaderType);
					}
					backlightData.backlightMaterial = SceneBuilder2.THIS.highLightingMaterials[shaderType];
					backlightData.backlightMaterial.color = color;
					backlightData.backlightObject = this;
					SceneBuilder2.THIS.backlightObjects[this] = backlightData;
				}
				else
				{
					if(!SceneBuilder2.THIS.backlightObjectsRequest.ContainsKey(this))
					{
						SceneBuilder2.THIS.backlightObjectsRequest[this] = new ObjectHighlighter.HighlightColor(color, clash, opaque);
					}
				}
			}
			else
			{
				if(SceneBuilder2.THIS.backlightObjectsRequest.ContainsKey(this))
					SceneBuilder2.THIS.backlightObjectsRequest.Remove(this);
				if(SceneBuilder2.THIS.backlightObjects.Count > 0)
				{
					// Returning here skips renderDisableScreenshotRequest.
					if(!SceneBuilder2.THIS.backlightObjects.ContainsKey(this))
						return;
					var data = SceneBuilder2.THIS.backlightObjects[this];
					if(data != null)
					{
						SceneBuilder2.THIS.backlightObjects.Remove(this);
						UnityEngine.Object.Destroy(data.backlightMesh);
					}
				}
			}
			SceneBuilder2.THIS.renderDisableScreenshotRequest();
		}
		public float getRadius()
		{
			return radius;
		}
	}
}

/*
 * Tracks how many users share each scene material and mesh, and builds the Unity objects they
 * need. MaterialMem counts its uses, forwards Use, UnUse, Load and Update to up to three
 * TextureMem slots, and turns a MaterialDef into a Unity Material with a chosen shader and its
 * parameters. MeshMem does the same for each level of detail through Lod objects, and MemUsage
 * estimates their buffer sizes. PreCreate must run before Use, Load or Update, because those calls
 * index the texturesMem or instance arrays that PreCreate fills, and LoadAndCreate runs the chain
 * in that order. HashMapExt is a chained hash table whose entries are also linked newest-first
 * between a head and a tail sentinel, and removed entries are kept on a free list for reuse.
 * Segment3 stores a line segment both as its two end points and as a center, a unit direction and
 * a half-length.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using vim;
using ralveto;

using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Vector4 = UnityEngine.Vector4;

public sealed partial class SceneBuilder2
{
    /// <summary>
    /// Shared record for one scene material, which several objects can use at once. It is
    /// reference-counted through useCounter, and each call is passed on to the textures it binds.
    /// </summary>
    private class MaterialMem
    {
        public MaterialDef def;
        public int objectType = -1; // общий тип материала, пример: water, terrain 

        public List<MaterialMem> otherObjectTypes; // если этот материал соответствует нескольким типам объектов, то эти объекты доступны через это свойство

        /// <summary>
        /// -1 means the counter has not been initialised yet. InitUseCounter moves it to 0 exactly
        /// once, so later calls do not bump popularity again.
        /// </summary>
        public int useCounter = -1;
        /// <summary>
        /// Set to true at the end of Update. UnUse sets it back to false once it has detached the
        /// textures, which makes the next Update take the rebind branch instead of building a new
        /// material.
        /// </summary>
        public bool instanceCreated;

        private Material _instance;
        public Material instance
        {
            get { return _instance; }
            set
            {
                // Setting a new material calls unityMaterialDestroyed for the old one and unityMaterialCreated for the new one, when
                // those callbacks are set.
                if (_instance == value) return;
                // The destroyed callback fires while _instance still holds the old material, so
                // handlers get a live object before the field moves on.
                if (_instance != null && SceneBuilder2.unityMaterialDestroyed != null)
                {
                    SceneBuilder2.unityMaterialDestroyed(_instance);
                }
                _instance = value;     
                if(_instance != null && SceneBuilder2.unityMaterialCreated != null)
                {
                    SceneBuilder2.unityMaterialCreated(_instance);
                }
            }
        }

        /// <summary>
        /// Slot 0 is bound as mainTexture, slot 1 as _BumpMap and slot 2 as _LightMap. The array is
        /// null until PreCreate, which fills only slots 0 and 1.
        /// </summary>
        public TextureMem[] texturesMem;
        
        public int popularity; // счетчик используемоти этого материала
        /// <summary>
        /// The strategy tick at which MemCheck last stamped this material, compared against
        /// SB.strategy_cur_tick.
        /// </summary>
        public int strategy_tick;
        public int change_tick;
        /// <summary>
        /// Set by Update when the water shader is chosen. delete checks it and then leaves the
        /// material alive.
        /// </summary>
        private bool isWater;

        public MaterialMem() { }
        
        public void delete()
        {                
            // Water materials return here, so their instance is neither cleared nor destroyed.
            if (isWater == true) return;

            if(instance != null)
            {
                // Clearing the property first fires unityMaterialDestroyed while the material
                // still exists, and only then is it destroyed.
                Material inst = instance;
                instance = null;
                UnityEngine.Object.Destroy(inst);
            }
        }

        public void InitUseCounter()
        {
            // The guard makes this idempotent. A second call leaves both popularity and the
            // texture counters alone.
            if (useCounter == -1)
            {
                useCounter = 0;

                // materials popularity calc code >>>
                popularity++;
                // materials popularity calc code <<<

                // textures
                for (int i = 0; i < texturesMem.Length; i++)
                {
                    // Slots that PreCreate left null are skipped. texturesMem must already be
                    // allocated, or the loop throws.
                    if (texturesMem[i] != null)
                    {
                        texturesMem[i].InitUseCounter();
                    }
                }
            }
        }

        public bool MemCheck(SceneBuilder2 SB, bool bInc)
        {
            // Work is done at most once per strategy tick, and only when bInc stamps the tick.
            // With bInc false the tick is not stamped, so repeated calls in the same tick
            // re-evaluate the textures. A call in an already stamped tick returns false.
            if (strategy_tick != SB.strategy_cur_tick)
            {
                if (bInc == true) strategy_tick = SB.strategy_cur_tick;

                bool used = false;
                // textures
                for (int i = 0; i < texturesMem.Length; i++)
                {
                    // The loop does not stop at the first hit. Every texture gets its own MemCheck
                    // call, so each can stamp its own tick.
                    if (texturesMem[i] != null && texturesMem[i].MemCheck(SB, bInc) == true)
                    {
                        used = true;
                    }
                }

                return used;
            }

            return false;
        }

        public void UnUse()
        {
            lock (this)
            {
                // Only the call that brings the counter to zero detaches textures. For example,
                // two users followed by two UnUse calls detach on the second call.
                if ((--useCounter) == 0)
                {
                    Material mat = instance;

                    TextureMem tex = texturesMem[0];
                    // A slot is cleared only if its texture was actually created, which mirrors
                    // the conditions under which Update bound it.
                    if (tex != null && tex.instanceCreated == true)
                        mat.mainTexture = null;

                    tex = texturesMem[1];
                    if (tex != null && tex.instanceCreated == true)
                        mat.SetTexture("_BumpMap", null);

                    tex = texturesMem[2];
                    if (tex != null && tex.instanceCreated == true)
                        mat.SetTexture("_LightMap", null);

                    // With this flag false, the next Update rebinds textures onto the existing
                    // material instead of building a new one.
                    instanceCreated = false;
                };
            }

            // textures
            for (int i = 0; i < texturesMem.Length; i++)
            {
                // Texture counters are released on every call, outside the material lock, so each
                // TextureMem keeps its own count in step with Use.
                if (texturesMem[i] != null)
                {
                    texturesMem[i].UnUse();
                }
            }
        }

        public void PreCreate()
        {
            // A non-null array means PreCreate has already run, so repeat calls are no-ops.
            if (texturesMem != null)
            {
                return;
            }

            // textures
            texturesMem = new TextureMem[3]; // array size must equal texturesCount in MaterialBuilder class
            // Indices are checked against the scene's texture list. Example: with 10 textures,
            // index 10 fails the check and is rewritten to -1.
            if (def.diffuseMap_index >= 0 && def.diffuseMap_index <= SceneBuilder2.THIS.textures.Count - 1)
            {
                texturesMem[0] = SceneBuilder2.THIS.textures[def.diffuseMap_index];
            }
            else
            {
                // Writing -1 back into def also affects Update, where a normalMap_index below zero
                // selects plain Specular instead of BumpedSpecular.
                def.diffuseMap_index = -1;
            }
            if (def.normalMap_index >= 0 && def.normalMap_index <= SceneBuilder2.THIS.textures.Count - 1)
            {
                texturesMem[1] = SceneBuilder2.THIS.textures[def.normalMap_index];
            }
            else
            {
                def.normalMap_index = -1;
            }
        }

        public bool Used()
        {
            // A counter of exactly zero means unused. Otherwise the material counts as used only
            // while every non-null texture also reports Used.
            if ( useCounter == 0 )
            {
                return false;
            } 
            
            // textures
            for (int i = 0; i < texturesMem.Length; i++)
            {
                TextureMem texture = texturesMem[i];

                if (texture != null && texture.Used() == false)
                {
                    return false;
                }
            }

            return true;
        }

        public void Use()
        {
            lock (this)
            {
                // Only the counter is locked. Texture Use calls run after the lock is released.
                useCounter++;
            }

            for (int i = 0; i < texturesMem.Length; i++)
            {
                TextureMem texture = texturesMem[i];
                if (texture != null)
                {
                    texture.Use();
                }
            }
        }


        public bool Load(SceneBuilder2 SB)
        {
            for (int i = 0; i < texturesMem.Length; i++)
            {
                TextureMem texture = texturesMem[i];
                if (texture != null)
                {   
                    // Loading stops at the first texture that fails, so later slots are not
                    // attempted in that call.
                    if (texture.Load(SB) == false) return false;
                }
            }

            return true;
        }

        public void UpdateTextures()
        {
            for (int i = 0; i < texturesMem.Length; i++)
            {
                TextureMem texture = texturesMem[i];
                if (texture != null)
                {
                    texture.Update();
                }
            }
        }

        /// <summary>
        /// Builds the Unity material on the first call, and on later calls after UnUse rebinds
        /// textures onto the existing one. lightMapDef, ambientCube and lodDef may be null, and
        /// each null simply skips its branch.
        /// </summary>
        public void Update(LightMapDef lightMapDef, List<vim.Color> ambientCube, LodDef lodDef)
        {
            for (int i = 0; i < texturesMem.Length; i++)
            {
                TextureMem texture = texturesMem[i];
                if (texture != null)
                {
                    texture.Update();
                }
            }

            if (instance == null)
            {
                MaterialDef mat_def = def;

                /**** TEXTURES *****/
                // The scene schema marks blending in flags (MaterialFlags) and water as a material type.
                ShaderType shaderType =
                    (mat_def.flags & (int)MaterialDef.MaterialFlags.AlphaBlend) != 0 ? ShaderType.TransparecySpecular :
                    (mat_def.flags & (int)MaterialDef.MaterialFlags.AlphaTest) != 0 ? ShaderType.AlphaTest :
                    mat_def.materialType == MaterialDef.MaterialType.WATER ? ShaderType.Water :
                    mat_def.normalMap_index < 0 ? ShaderType.Specular :
                    ShaderType.BumpedSpecular;

                // Taken before the emission override below, so an alpha-tested emissive material
                // still gets its diffuse texture.
                bool emTestureSet = shaderType == ShaderType.AlphaTest;
                // Emission above 1 replaces any shader chosen above except water. Example:
                // AlphaTest flags with emission 2 give SelfIluminated, while emTestureSet stays
                // true.
                if (mat_def.emission > 1)
                {
                    shaderType = ShaderType.SelfIluminated;
                }

                Material myMaterial = MaterialBuilder.Instance.Build(shaderType);

                myMaterial.setMaterialType(mat_def.materialType);

                // The water shader receives none of the colour, texture or lighting setup. It is
                // only marked as water below.
                if (shaderType != ShaderType.Water)
                {
                    // Alpha is the inverse of transparency. For example, transparency 0.25 gives
                    // alpha 0.75.
                    myMaterial.color = new UnityEngine.Color(mat_def.diffuse.r, mat_def.diffuse.g, mat_def.diffuse.b, 1f - mat_def.transparency);
                    myMaterial.SetColor("_SpecColor", mat_def.specular.toUnity2());
                    myMaterial.SetFloat("_Shininess", 0.8f);
                    myMaterial.SetFloat("_Glossness", mat_def.glossness);
                    myMaterial.SetFloat("_Emission", mat_def.emission);
                    myMaterial.SetFloat("_Angle", mat_def.angle);
                    myMaterial.SetVector("_OffsetScale", new UnityEngine.Vector4(mat_def.offset.x, mat_def.offset.y, mat_def.scale.x, mat_def.scale.y));

                    // diffuse texture
                    TextureMem texture = texturesMem[0];
                    if (texture != null && texture.instanceCreated)
                    {
                        // The diffuse map is bound when emission is below 1. From 1 upward it is
                        // bound only for originally alpha-tested materials, so emission of exactly
                        // 1 keeps the base shader but gets no diffuse map unless alpha-tested.
                        if (mat_def.emission < 1)
                        {
                            myMaterial.mainTexture = texture.instance;
                        }
                        else if (emTestureSet == true)
                        {
                            myMaterial.mainTexture = texture.instance;
                        }
                    }

                    // normal map
                    if (shaderType == ShaderType.BumpedSpecular)
                    {
                        texture = texturesMem[1];
                        // A bump map needs tangent data in the level of detail. When lodDef is
                        // null or has no tangents, as in LoadAndCreate, the material falls back to
                        // Specular.
                        if (texture != null && lodDef != null && lodDef.exist_tangents)
                        {
                            if (texture.instanceCreated)
                            {
                                myMaterial.SetTexture("_BumpMap", texture.instance);
                            }
                            myMaterial.SetFloat("_BumpAmount", mat_def.bumpAmount);
                        }
                        else
                        {
                            // Change may return a different object, so the result is assigned
                            // back, and shaderType is updated so later checks see Specular.
                            myMaterial = MaterialBuilder.Instance.Change(myMaterial, ShaderType.Specular);
                            shaderType = ShaderType.Specular;
                        }
                    }

                    // alpha test value
                    if (shaderType == ShaderType.AlphaTest)
                    {
                        myMaterial.SetFloat("_Cutoff", mat_def.alphaTestValue);
                    }

                    texture = texturesMem[2];
                    // The light-map branch is taken when both the slot 2 texture and lightMapDef
                    // are non-null, or when lodDef has baked lights.
                    if (texture != null && lightMapDef != null || (lodDef != null && lodDef.exist_lights)) // светокарта
                    {
                        string shName = myMaterial.shader.name;

                        // Only these three base shaders have light-mapped variants. Any other
                        // shader is left as it is.
                        if (shName == "Daltalia/Bumped/Specular" || shName == "Daltalia/Specular" || shName == "Daltalia/Alphatest")
                        {
                            string ls = shName == "Daltalia/Specular" ? "Specular" : shName == "Daltalia/Alphatest" ? "Alphatest" : "Bumped/Specular";
                            // The variant name is built from the scene's lightingType plus
                            // "mapped/" and the base suffix.
                            string strshader = string.Format("Daltalia/{0}mapped/{1}", SceneBuilder2.THIS.lightingType, ls);

                            Shader sh = Shader.Find(strshader);

                            // If the variant is missing, the error is logged and the material
                            // keeps its base shader without a light map.
                            if (sh == null)
                            {
                                DebugConsole.LogError("SceneBuilder: Can't find shader {0} for material {1}", strshader, myMaterial.name);
                            }
                            else
                            {
                                myMaterial.shader = sh;

                                // Even with the mapped shader set, the light-map texture is bound
                                // only if it has already been created.
                                if (texture != null && lightMapDef != null && texture.instanceCreated)
                                {
                                    Texture2D tex = texture.instance;
                                    myMaterial.SetTexture("_LightMap", tex);
                                    myMaterial.SetTextureOffset("_LightMap", lightMapDef.offset.toUnity2());
                                    myMaterial.SetTextureScale("_LightMap", lightMapDef.scale.toUnity2());
                                    // Packs the texture size and its reciprocal. For example,
                                    // 512×256 gives (512, 256, 0.001953125, 0.00390625).
                                    Vector4 uv2_step = new Vector4(tex.width, tex.height, 1.0f / tex.width, 1.0f / tex.height);
                                    myMaterial.SetVector("_uv2Step", uv2_step);
                                }
                            }
                        }
                    }
                    else if (ambientCube != null && ambientCube.Count == 6) // затухающий свет
                    {
                        // Ambient-cube lighting is used only when the light-map branch was not
                        // taken and exactly six colours are given. Alpha-tested shaders are not
                        // remapped here.
                        string shName = myMaterial.shader.name;

                        if (shName == "Daltalia/Bumped/Specular" || shName == "Daltalia/Specular")
                        {
                            // The lit variant path is lightingType followed by "ed/" and the base
                            // suffix.
                            string ln = string.Format("Daltalia/{0}ed/", SceneBuilder2.THIS.lightingType);

                            myMaterial.shader = shName == "Daltalia/Specular" ? Shader.Find(ln + "Specular") :
                                                                    Shader.Find(ln + "Bumped/Specular");

                            // The cube colours are read in a fixed order: left, right, top,
                            // bottom, front, back.
                            myMaterial.SetColor("_AmbientLeft", ambientCube[0].toUnity2());
                            myMaterial.SetColor("_AmbientRight", ambientCube[1].toUnity2());
                            myMaterial.SetColor("_AmbientTop", ambientCube[2].toUnity2());
                            myMaterial.SetColor("_AmbientBottom", ambientCube[3].toUnity2());
                            myMaterial.SetColor("_AmbientFront", ambientCube[4].toUnity2());
                            myMaterial.SetColor("_AmbientBack", ambientCube[5].toUnity2());
                        }
                    }
                }
                else // water
                {
                    // Marking the material as water makes delete keep it.
                    isWater = true;
                }

                /**** TEXTURES ********/
                instance = myMaterial;
            }
            else
            {
                // Existing material after UnUse. Only texture bindings are restored, and the
                // shader and colours from the first build stay.
                if (instanceCreated == false)
                {
                    Material myMaterial = instance;
                    TextureMem texture = texturesMem[0];

                    if (texture != null && texture.instanceCreated)
                    {
                        myMaterial.mainTexture = texture.instance;
                    }

                    texture = texturesMem[1];
                    if (texture != null && texture.instanceCreated)
                    {
                        myMaterial.SetTexture("_BumpMap", texture.instance);
                    }

                    texture = texturesMem[2];
                    // The light map is rebound only when lightMapDef is supplied on this call.
                    if (texture != null && texture.instanceCreated && lightMapDef != null)
                    {
                        Texture2D tex = texture.instance;
                        myMaterial.SetTexture("_LightMap", tex);
                        myMaterial.SetTextureOffset("_LightMap", lightMapDef.offset.toUnity2());
                        myMaterial.SetTextureScale("_LightMap", lightMapDef.scale.toUnity2());
                        Vector4 uv2_step = new Vector4(tex.width, tex.height, 1.0f / tex.width, 1.0f / tex.height);
                        myMaterial.SetVector("_uv2Step", uv2_step);
                    }
                }
            }

            // Set in both branches, so UnUse knows there are bindings to detach.
            instanceCreated = true;
        }

        /// <summary>
        /// Runs the full chain with no light map, no ambient cube and no level-of-detail data. The
        /// Load result is ignored, and Update binds only textures whose instances exist.
        /// </summary>
        public void LoadAndCreate()
        {
            PreCreate();
            Use();
            Load(SceneBuilder2.THIS);
            Update(null, null, null);
        }
    }

    private partial class MeshMem
    {
        /// <summary>
        /// Byte estimates for one level of detail. sys counts only the streams the level of detail
        /// has, while driver counts every stream.
        /// </summary>
        public struct MemUsage
        {
            public int sys;
            public int driver;
            public int sysAndDriver;

            /// <summary>
            /// Worked example with 100 vertices, no optional streams and one surface of 300
            /// indices: sys = 1200 + 600 = 1800, driver = 6000 + 600 + 4096 = 10696, and
            /// sysAndDriver = 12496.
            /// </summary>
            public MemUsage(LodDef lod)
            {
                driver = 0; sys = 0;
                int n = lod.verticesCount;

                // vertices
                sys += n * 3 * 4;
                // Four-byte floats: 3 per position, 3 per normal, 4 per tangent and 2 per UV set.
                // Colours and lights take 4 bytes per vertex.
                driver += n * 3 * 4;

                // normals            
                if (lod.exist_normals) sys += n * 3 * 4;
                driver += n * 3 * 4;

                // tangents          
                if (lod.exist_tangents) sys += n * 4 * 4;
                driver += n * 4 * 4;

                // uv1
                if (lod.exist_uv1) sys += n * 2 * 4;
                driver += n * 2 * 4;

                // uv2
                if (lod.exist_uv2) sys += n * 2 * 4;
                driver += n * 2 * 4;

                // colors
                if (lod.exist_colors) sys += n * 4;
                driver += n * 4;

                // lights
                if (lod.exist_lights) sys += n * 4;

                // surfaces
                for (int j = 0; j < lod.surfaces.Count; j++)
                {
                    sys += lod.surfaces[j].indicesCount * 2;
                    driver += lod.surfaces[j].indicesCount * 2;
                }

                // A fixed allowance of 4096 bytes is added to each estimate on the driver side.
                driver += 4096;

                sysAndDriver = sys + driver;
            }
        }

        public partial class LodBuf
        {
            /// <summary>
            /// Per-vertex streams for one level of detail, with one index array per surface in
            /// surfaces.
            /// </summary>
            public Vector3[] vertices;
            public Color32[] colors;
            public Vector2[] uvs1;
            public Vector2[] uvs2;
            public Vector3[] normals;
            public Vector4[] tangents;
            public Color32[] lights;
            public int[][] surfaces;
            /// <summary>
            /// Byte size that MemBufInc adds to or removes from the scene's running total.
            /// </summary>
            public int memBuf;
            public bool loaded;

            /// <summary>
            /// Static, so one pair of tables is shared by all buffers and built lazily on first
            /// use.
            /// </summary>
            static private float[] sin256, cos256;
            private void initSinCos256()
            {
                if (sin256 != null) return;

                sin256 = new float[256];
                cos256 = new float[256];
                for (int i = 0; i < 256; i++)
                {
                    // Step i is i/256 of a full turn. For example, i = 64 gives π/2, so sin256[64]
                    // is 1 and cos256[64] is about 0.
                    double a = i * 2 * System.Math.PI / 256;
                    sin256[i] = (float)System.Math.Sin(a);
                    cos256[i] = (float)System.Math.Cos(a);
                }
            }
            public LodBuf() { }

            /// <summary>
            /// Marks the buffer as not loaded before handing it to CycleBuf.FreeLodBuf.
            /// </summary>
            public void Clear()
            {
                loaded = false;
                CycleBuf.FreeLodBuf(this);
            }

            /// <summary>
            /// Allocation is delegated to CycleBuf.AllocLodBuf, and its result is returned.
            /// </summary>
            public bool Create(LodDef def)
            {
                return CycleBuf.AllocLodBuf(this, def);
            }

            /// <summary>
            /// Adjusts SB.strategy_cur_mem_buf by memBuf under SB.strategy_lock_mem. Calls with
            /// true and with false must be paired for the total to return to its previous value.
            /// </summary>
            public void MemBufInc(SceneBuilder2 SB, bool bInc)
            {
                lock (SB.strategy_lock_mem)
                {
                    SB.strategy_cur_mem_buf += bInc ? memBuf : -memBuf;
                }
            }
        }

        public MeshDef def;
        /// <summary>
        /// One Lod per entry in def.lods, index 0 being the nearest. It stays null until PreCreate
        /// succeeds.
        /// </summary>
        public Lod[] instance;

        public int popularity;  // счетчик используемоти данного меша
        /// <summary>
        /// One counter for the whole mesh, shared by all levels of detail, while Use and UnUse are
        /// also passed to the specific Lod.
        /// </summary>
        public int useCounter = -1;

        public MeshMem(MeshDef def)
        {
            this.def = def;
        }

        public void InitUseCounter()
        {
            if (useCounter == -1)
            {
                useCounter = 0;

                // meshes popularity calc code >>>
                popularity++;
                // meshes popularity calc code <<<
            }
        }

        /// <summary>
        /// The mesh counter is locked, but the Lod's own UnUse runs after the lock is released.
        /// </summary>
        public void UnUse(SceneBuilder2 SB, int lod)
        {
            lock (this)
            {
                useCounter--;
            }

            instance[lod].UnUse(SB);
        }

        public bool PreCreate()
        {
            // Returns true at once when the levels of detail already exist.
            if (instance != null) return true;
            
            // Meshes whose level 0 has more than 65000 vertices are rejected, and instance stays
            // null.
            if (def.lods[0].verticesCount > 65000)
            {
                Debug.LogWarning("Big mesh object found, vertices: " + def.lods[0].verticesCount);
                return false;
            }

            instance = new Lod[def.lods.Count];

            for (int i = 0; i < instance.Length; i++)
            {
                instance[i] = new Lod(def.lods[i]);
                // All or nothing: if any level of detail fails, every created Lod is dropped and
                // instance returns to null.
                if (instance[i].PreCreate() == false)
                {
                    instance = null;
                    return false;
                }
            }

            // square eveal-ке 0.25 для нулевого уровня
            float v = 0.25f;
            // Each level gets a quarter of the previous square. Levels 0, 1 and 2 get 0.0625,
            // 0.015625 and 0.00390625, written into the shared def.
            for (int i = 0; i < instance.Length; i++)
            {
                def.lods[i].square = v * v;
                v *= 0.5f;
            }

            return true;
        }

        public bool Used(int lod)
        {
            // A zero mesh counter means unused regardless of the level of detail. Otherwise that
            // Lod decides.
            if (useCounter == 0)
            {
                return false;
            }

            return instance[lod].Used();
        }


        public void Use(int lod)
        {
            lock (this)
            {
                useCounter++;
            }

            instance[lod].Use();
        }


        public bool Load(SceneBuilder2 SB, int lod)
        {
            return instance[lod].Load(SB);
        }

        public bool Update(int lod)
        {
            return instance[lod].Update();
        }

        /// <summary>
        /// Nothing happens if the levels of detail exist already or PreCreate rejects the mesh.
        /// </summary>
        public void LoadAndCreate()
        {
            if (instance != null) return;

            if (PreCreate() == false) return;

            // Walks from the highest index down to 0. Each level is marked as used, and Update
            // runs only if its Load succeeded.
            for (int l = instance.Length - 1; l >= 0; l--) // начинать с дальнего лода
            {
                Use(l);
                if (Load(SceneBuilder2.THIS, l) == true)
                {
                    Update(l);
                }
            }
        }
    }

    // custom hash map to avoid method call for entry lookup
    // use internal entry's hash as list anchor
    internal partial class HashMapExt : ICloneable
    {
        /// <summary>
        /// A key/value pair that the map returns from its iteration and lookup methods.
        /// </summary>
        public interface IEntry
        {
            object getKey();
            object getValue();
            object setValue(object value);

            bool Equals(object o);
            int GetHashCode();
        }

        /// <summary>
        /// Node that sits in two structures: the bucket chain through next, and the map-wide
        /// ordered list through lPrev and lNext.
        /// </summary>
        private class Entry : IEntry, ICloneable
        {
            /// <summary>
            /// Cached key hash, which is 0 for a null key. Lookups compare it before calling
            /// Equals.
            /// </summary>
            public int hash;
            public object key;
            public object value;
            public Entry next;

            public Entry lNext;
            public Entry lPrev;

            public Entry(int hash, object key, object value, Entry next)
            {
                this.hash = hash;
                this.key = key;
                this.value = value;
                this.next = next;
            }

            /// <summary>
            /// Copies the whole bucket chain recursively through next. lPrev and lNext are left
            /// unset for the caller to link.
            /// </summary>
            public object Clone()
            {
                return new Entry(hash, key, value, next != null ? (Entry)next.Clone() : null);
            }

            // Map.Entry Ops 

            public virtual object getKey()
            {
                return key;
            }

            public virtual object getValue()
            {
                return value;
            }

            public virtual object setValue(object value)
            {
                object oldValue = this.value;
                this.value = value;
                return oldValue;
            }

            /// <summary>
            /// Two entries are equal when both the key and the value match, with null matching only
            /// null.
            /// </summary>
            public override bool Equals(object o)
            {
                if (!(o is IEntry))
                    return false;
                IEntry e = (IEntry)o;

                return (key != null ? key.Equals(e.getKey()) : e.getKey() == null) &&
                   (value != null ? value.Equals(e.getValue()) : e.getValue() == null);
            }

            /// <summary>
            /// Combines the cached key hash with the value hash, or 0 when the value is null.
            /// </summary>
            public override int GetHashCode()
            {
                return hash ^ (value != null ? value.GetHashCode() : 0);
            }

            public override string ToString()
            {
                return key.ToString() + "=" + value.ToString();
            }
        }

        /// <summary>
        /// A negative capacity or a load factor of zero or less throws, and capacity 0 is raised to
        /// 1.
        /// </summary>
        public HashMapExt(int initialCapacity, float loadFactor)
        {
            if (initialCapacity < 0)
                throw new System.ArgumentException("Illegal Initial Capacity: " + initialCapacity);
            if (loadFactor <= 0)
                throw new System.ArgumentException("Illegal Load factor: " + loadFactor);
            if (initialCapacity == 0)
                initialCapacity = 1;
            _loadFactor = loadFactor;

            table = new Entry[initialCapacity];
            // Growth limit for the entry count. For example, capacity 101 at 0.75 gives 75.
            threshold = (int)(initialCapacity * loadFactor);

            // The head and tail sentinels never hold data. Real entries always lie between them,
            // which saves null checks when linking.
            head = allocEntry(_entryHash++, null, null, null);
            tail = allocEntry(0, null, null, null);
            head.lNext = tail;
            tail.lPrev = head;
        }

        public HashMapExt(int initialCapacity) : this(initialCapacity, 0.75f)
        {
        }

        public HashMapExt() : this(101, 0.75f)
        {
        }

        /// <summary>
        /// Sized at twice the source count, with a minimum of 11. For example, 3 source entries
        /// give capacity 11 and 20 give 40.
        /// </summary>
        public HashMapExt(System.Collections.IDictionary t)
            : this(System.Math.Max(2 * t.Count, 11), 0.75f)
        {
            putAll(t);
        }

        public int size()
        {
            return count;
        }

        public bool isEmpty()
        {
            return count == 0;
        }

        /// <summary>
        /// Based on the head sentinel rather than the contents, so two maps with equal entries can
        /// hash differently.
        /// </summary>
        public override int GetHashCode()
        {
            return head.GetHashCode();
        }

        /// <summary>
        /// Reference equality only. Contents are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            return this == obj;
        }

        /// <summary>
        /// Walks the map from the newest entry to the oldest. Pass null to start, and a null return
        /// marks the end.
        /// </summary>
        public IEntry nextEntry(IEntry entry)
        {
            if (count == 0)
            {
                return null;
            }

            Entry e = (Entry)entry;
            if (e == null)
            {
                // Starting a walk records modCount. Any later step throws if put, remove, clear or
                // rehash changed the map in between.
                nextEntryLock = modCount;
                e = head.lNext;
            }
            else
            {
                if (modCount != nextEntryLock) throw new System.Exception();
                e = e.lNext;
            }

            return e != tail ? e : null;
        }

        // instead of nextEntry() if check is not needed
        public IEntry nextEntryNoCheck(IEntry entry)
        {
            if (count == 0)
            {
                return null;
            }

            Entry e = (Entry)entry;
            if (e == null)
            {
                e = head.lNext;
            }
            else
            {
                e = e.lNext;
            }

            return e != tail ? e : null;
        }

        // return last (by putIndex) entry or null if map is empty
        public IEntry getOldEntry()
        {
            if (count == 0)
            {
                return null;
            }

            // New entries go in right after head, so the entry before tail is the oldest one still
            // present. Updating a value through put does not move it.
            return tail.lPrev;
        }

        public IEntry getEntry(object key)
        {                
            if (key != null)
            {
                Entry[] tab = table;
                int hash = key.GetHashCode();
                // Masking clears the sign bit so a negative hash still gives an index between 0
                // and the table length minus one.
                int index = (hash & 0x7FFFFFFF) % tab.Length;
                for (Entry e = tab[index]; e != null; e = e.next)
                {
                    if ((e.hash == hash) && key.Equals(e.key))
                    {
                        return e;
                    }
                }
            }
            else
            {
                // A null key has no hash to bucket by, so the ordered list is scanned linearly.
                for (Entry e = head.lNext; e != tail; e = e.lNext)
                {
                    if (e.key == null)
                    {
                        return e;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Always a linear scan over every entry, since values are not indexed.
        /// </summary>
        public bool containsValue(object value)
        {
            Entry e = head.lNext;
            if (value == null)
            {
                for (; e != tail; e = e.lNext)
                    if (e.value == null)
                        return true;
            }
            else
            {
                for (; e != tail; e = e.lNext)
                    if (value.Equals(e.value))
                        return true;
            }
            return false;
        }

        /// <summary>
        /// Same lookup as get, returning presence instead of the value. A key stored with a null
        /// value still counts as present.
        /// </summary>
        public bool containsKey(object key)
        {
            if (key != null)
            {
                Entry[] tab = table;
                int hash = key.GetHashCode();
                int index = (hash & 0x7FFFFFFF) % tab.Length;
                for (Entry e = tab[index]; e != null; e = e.next)
                {
                    if ((e.hash == hash) && key.Equals(e.key))
                        return true;
                }
            }
            else
            {
                for (Entry e = head.lNext; e != tail; e = e.lNext)
                    if (e.key == null)
                        return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null both for a missing key and for a key stored with a null value. containsKey
        /// tells the two apart.
        /// </summary>
        public object get(object key)
        {
            if (key != null)
            {
                Entry[] tab = table;
                int hash = key.GetHashCode();
                int index = (hash & 0x7FFFFFFF) % tab.Length;
                for (Entry e = tab[index]; e != null; e = e.next)
                {
                    if ((e.hash == hash) && key.Equals(e.key))
                    {
                        return e.value;
                    }
                }
            }
            else
            {
                for (Entry e = head.lNext; e != tail; e = e.lNext)
                {
                    if (e.key == null)
                    {
                        return e.value;
                    }
                }
            }

            return null;
        }

        // Rehashes the contents of this map into a new table
        // with a larger capacity. This method is called automatically when the
        // number of keys in this map exceeds its capacity and load factor.
        private void rehash()
        {
            // The table grows to twice the old size plus one. For example, 101 becomes 203 with a
            // threshold of (int)(203 × 0.75) = 152.
            int oldCapacity = table.Length;

            int newCapacity = oldCapacity * 2 + 1;
            Entry[] newTable = new Entry[newCapacity];

            modCount++;
            threshold = (int)(newCapacity * _loadFactor);
            table = newTable;

            // Entries are re-bucketed by walking the ordered list, which keeps the insertion order
            // and needs no scan of the old table.
            for (Entry e = head.lNext; e != tail; e = e.lNext)
            {
                int index = (e.hash & 0x7FFFFFFF) % newCapacity;
                e.next = newTable[index];
                newTable[index] = e;
            }
        }

        /// <summary>
        /// Returns the previous value when the key exists. For a new key it returns null and adds
        /// the entry at the front of the order.
        /// </summary>
        public object put(object key, object value)
        {
            Entry[] tab = table;
            // A null key keeps hash 0 and index 0, so it always lands in bucket 0, which is where
            // remove looks for it.
            int hash = 0, index = 0;
            if (key != null)
            {
                hash = key.GetHashCode();
                index = (hash & 0x7FFFFFFF) % tab.Length;
                for (Entry e = tab[index]; e != null; e = e.next)
                {
                    if ((e.hash == hash) && key.Equals(e.key))
                    {
                        object oldValue = e.value;
                        e.value = value;
                        return oldValue;
                    }
                }
            }
            else
            {
                for (Entry e = head.lNext; e != tail; e = e.lNext)
                {
                    if (e.key == null)
                    {
                        object oldValue = e.value;
                        e.value = value;
                        return oldValue;
                    }
                }
            }

            modCount++;
            // The check runs before the insert. With capacity 101 the 76th new key, arriving at
            // count 75, grows the table first.
            if (count >= threshold)
            {
                rehash();

                // The bucket index is recomputed because the table length changed.
                tab = table;
                index = (hash & 0x7FFFFFFF) % tab.Length;
            }

            // create new entry
            Entry nEntry = allocEntry(hash, key, value, tab[index]);

            // add once to list
            nEntry.lPrev = head;
            // Links the new entry between head and the previous newest entry, so nextEntry returns
            // it first.
            nEntry.lNext = head.lNext;
            nEntry.lNext.lPrev = nEntry;
            head.lNext = nEntry;

            // The entry also becomes the new front of its bucket chain, since allocEntry set its
            // next to the old front.
            tab[index] = nEntry;
            count++;
            return null;
        }

        /// <summary>
        /// Unlinks the entry from its bucket chain here. freeEntry then unlinks it from the ordered
        /// list and recycles it.
        /// </summary>
        public object remove(object key)
        {
            Entry[] tab = table;
            if (key != null)
            {
                int hash = key.GetHashCode();
                int index = (hash & 0x7FFFFFFF) % tab.Length;
                Entry e = tab[index];
                Entry prev = null;
                while (e != null)
                {
                    if ((e.hash == hash) && key.Equals(e.key))
                    {
                        modCount++;
                        if (prev != null)
                        {
                            prev.next = e.next;
                        }
                        else
                        {
                            tab[index] = e.next;
                        }

                        count--;
                        object oldValue = e.value;                            
                        // The value is read before freeEntry clears the entry's fields.
                        freeEntry(e);
                        return oldValue;
                    }
                    prev = e;
                    e = e.next;
                }
            }
            else
            {
                // Null keys are stored in bucket 0 by put, so only that chain is searched.
                Entry e = tab[0];
                Entry prev = null;
                while (e != null)
                {
                    if (e.key == null)
                    {
                        modCount++;
                        if (prev != null)
                        {
                            prev.next = e.next;
                        }
                        else
                        {
                            tab[0] = e.next;
                        }

                        count--;
                        object oldValue = e.value;                            
                        freeEntry(e);
                        return oldValue;
                    }
                    prev = e;
                    e = e.next;
                }
            }
            return null;
        }

        public void putAll(System.Collections.IDictionary t)
        {
            System.Collections.IEnumerator e = t.GetEnumerator();

            while (e.MoveNext())
            {
                // Assumes the enumerator yields DictionaryEntry items, as a non-generic
                // IDictionary enumerator does.
                System.Collections.DictionaryEntry _de = (System.Collections.DictionaryEntry)e.Current;
                put(_de.Key, _de.Value);
            }
        }

        public void putAll(HashMapExt t)
        {
            // Uses the checked walk, so changing t while copying from it throws.
            for (IEntry e = t.nextEntry(null); e != null; e = t.nextEntry(e))
            {
                put(e.getKey(), e.getValue());
            }
        }

        public void clear()
        {
            if (count == 0)
            {
                return;
            }

            // adjust modCount
            modCount++;

            // Every entry goes onto the free list, so refilling the map reuses these nodes instead
            // of allocating new ones.
            Entry e = head.lNext;
            while (e != tail)
            {
                Entry cur = e;
                e = cur.lNext;
                freeEntry(cur);
            }

            Entry[] tab = table;
            // Counts down from the last bucket to 0, nulling every slot. Capacity is kept.
            for (int index = tab.Length; ;)
            {
                if (--index < 0)
                    break;
                tab[index] = null;
            }
            count = 0;
        }

        /// <summary>
        /// Creates a shallow copy of this HashMapExt. The keys and values themselves are not cloned.
        /// This is a relatively expensive operation.
        /// </summary>
        /// <returns>A shallow copy of this map.</returns>
        public object Clone()
        {
            // Any failure during copying surfaces as ApplicationException.
            try
            {
                // The clone gets its own head, tail and empty free list, so its nodes are spliced
                // into a sentinel pair separate from the source's.
                HashMapExt t = (HashMapExt)base.MemberwiseClone();
                t.freeEntryList = null;
                t.head = new Entry(_entryHash++, null, null, null);
                t.tail = new Entry(0, null, null, null);
                t.head.lNext = t.tail;
                t.tail.lPrev = t.head;
                // The clone gets a table of the same size with deep-copied chains, while keys and
                // values are shared with the source.
                t.table = new Entry[table.Length];
                int i = table.Length;
                while (i-- > 0)
                {
                    Entry n = t.table[i] = (table[i] != null) ? (Entry)table[i].Clone() : null;
                    while (n != null)
                    {                            
                        // Each cloned node is put at the front of the clone's list while buckets
                        // are walked from last to first, so the clone's order follows bucket
                        // layout rather than the source's insertion order.
                        n.lPrev = t.head;
                        n.lNext = t.head.lNext;
                        n.lNext.lPrev = n;
                        t.head.lNext = n;                            

                        n = n.next;
                    }
                }
                // The clone starts with its own modification count, so walks on it are independent
                // of the source.
                t.modCount = 0;
                return t;
            }
            catch (Exception)
            {
                throw (new System.ApplicationException());
            }
        }

        /// <summary>
        /// Takes a node from the free list when one is there, and overwrites all four fields so
        /// nothing from its previous use remains.
        /// </summary>
        private Entry allocEntry(int hash, object key, object value, Entry next)
        {
            if (freeEntryList == null)
            {                
                return new Entry(hash, key, value, next);
            }

            Entry e = freeEntryList;
            freeEntryList = freeEntryList.next;
            e.hash = hash;
            e.key = key;
            e.value = value;
            e.next = next;

            return e;
        }

        /// <summary>
        /// Clears key and value so the map no longer references them, then pushes the node onto the
        /// free list through next and unlinks it from the ordered list.
        /// </summary>
        private void freeEntry(Entry entry)
        {
            entry.key = null;
            entry.value = null;
            entry.next = freeEntryList;
            freeEntryList = entry;

            // remove from list
            entry.lPrev.lNext = entry.lNext;
            entry.lNext.lPrev = entry.lPrev;
            entry.lPrev = null;
            entry.lNext = null;                
        }

        /// <summary>
        /// Empties the free list and clears each node's links so the nodes can be garbage
        /// collected. Later inserts allocate new nodes again.
        /// </summary>
        public virtual void freeCachedMem()
        {
            while (freeEntryList != null)
            {
                Entry entry = freeEntryList;
                freeEntryList = entry.next;

                entry.key = null;
                entry.value = null;
                entry.next = null;
                entry.lPrev = null;
                entry.lNext = null;
            }
        }

        public virtual int capacity()
        {
            return table.Length;
        }

        public virtual float loadFactor()
        {
            return _loadFactor;
        }
    }

    /// <summary>
    /// A segment stored in center, unit direction and half-length form. P0 and P1 must be kept
    /// consistent by the caller after changes.
    /// </summary>
    public struct Segment3
    {
        public Vector3 P0;
        public Vector3 P1;
        public Vector3 Center;
        public Vector3 Direction;
        public float Extent;

        /// <summary>
        /// Example: p0 = (0,0,0) and p1 = (4,0,0) give Center (2,0,0), Extent 2 and Direction
        /// (1,0,0).
        /// </summary>
        public Segment3(Vector3 p0, Vector3 p1)
        {
            P0 = p0;
            P1 = p1;
            Center = 0.5f * (P0 + P1);
            Direction = P1 - P0;
            // Extent is taken from the length before normalising, and Normalize then makes
            // Direction unit length. For equal end points Extent is 0.
            Extent = 0.5f * Direction.magnitude;
            Direction.Normalize();
        }

        /// <summary>
        /// Rebuilds P0 and P1 from Center, Extent and Direction after any of those three has been
        /// changed directly.
        /// </summary>
        public void ComputeEndPoints()
        {
            P0 = Center - Extent * Direction;
            P1 = Center + Extent * Direction;
        }

        /// <summary>
        /// Exposes the segment as an infinite line through its center along its unit direction.
        /// </summary>
        public Vector3 Line_Origin
        {
            get { return Center; }
        }

        public Vector3 Line_Direction
        {
            get { return Direction; }
        }
    }
}

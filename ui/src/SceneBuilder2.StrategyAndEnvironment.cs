/*
 * Casts rays against the scene's collider BVH, and optionally Unity physics, while honoring
 * section, box and map clipping. It also chooses and adjusts a memory streaming strategy, and
 * applies environment settings: skybox, fog, sun light, camera start pose and the sketch edge
 * effect. Every raycast reuses the shared rayCast object: ReSet clears it, the BVH traversal or
 * Intersect fills in the nearest triangle, and the caller copies that into a RaycastHitObj. Memory
 * handling starts in srategyInit, which takes budgets from initStrategyMem and picks starting
 * flags. Each strategyUpdate call then compares strategy_cur_mem with red and green thresholds
 * from strategyComputeRedGreenMem and moves the flags one step at a time; low-memory warnings
 * lower the maximum and recompute those thresholds.
 */
using System;
using System.Collections.Generic;

using System.Xml.Serialization;

using UnityEngine;

using iGUI;



using ICSharpCode.SharpZipLib.Zip;

using Object = UnityEngine.Object;
using JsonFx.Json;
using Amazon;
using Amazon.Runtime;
using Amazon.Util;
using UnityEngine.UI;
using aux;
using vim;
using Vector3 = UnityEngine.Vector3;
using Color = UnityEngine.Color;




public sealed partial class SceneBuilder2
{


    /// <summary>
    /// Same as the clipping-aware Raycast without physics, but also returns the three vertices of
    /// the nearest triangle. The vertices are read from the shared rayCast state after the cast,
    /// not from the hit.
    /// </summary>
    public bool Raycast(Ray ray, out RaycastHitObj hit, 
        float distance, int layerMask,
        out Vector3 vert0, out Vector3 vert1, out Vector3 vert2)

    {
	    bool retVal = this.Raycast(ray, out hit, distance, layerMask, false);
        vert0 = rayCast.nearest_vert0;
        vert1 = rayCast.nearest_vert1;
        vert2 = rayCast.nearest_vert2;
        return retVal;
    }

    /// <summary>
    /// Clips the segment from ray.origin to ray.GetPoint(distance) against every active clip plane
    /// before casting. An empty segment ends the cast with a default hit, an unchanged segment
    /// casts the original ray, and a shortened segment is cast on its own.
    /// </summary>
    public bool Raycast(Ray ray, out RaycastHitObj hit, float distance, int layerMask, bool usePhysics)
    {
        if (this.Clipping)
        {
            // Section clipping adds either all box planes or the single clipping plane. Map
            // clipping adds a horizontal plane built from MapClippingLevel.
            List<Plane> clip_planes = new List<Plane>();
            if (this.IsSectionClipping)
            { 
                if (this.IsClippingCube)
                {
                    clip_planes.AddRange(this.clippingBoxPlanes);
                }
                else
                {
                    clip_planes.Add(this.ClippingPlane);
                }
            }
            if (this.IsMapClipping)
            {
                clip_planes.Add(new Plane(
                    Vector3.up, this.MapClippingLevel));
            }
            Vector3 start = ray.origin;
            Vector3 end = ray.GetPoint(distance);
            Vector3 tmp0,tmp1;
            bool hit_seg=false;
            // Each plane narrows the current start/end pair in turn, so the segment that remains
            // lies on the kept side of every plane. One EMPTY result is enough to return a miss.
            for (int i=0,ii=clip_planes.Count;i<ii;i++)
            {
                switch(this.clippingSegmentPlane(
                    start,end,clip_planes[i],out tmp0,out tmp1))
                {
                    case ClippingSegmentPlaneType.NO_CLIP: 
                        break;
                    case ClippingSegmentPlaneType.EMPTY:
                    {    
                        hit = new RaycastHitObj();
                        return false;
                    }
                    case ClippingSegmentPlaneType.SEGMENT:
                    {
                        hit_seg = true;
                        start = tmp0;
                        end = tmp1;
                        break;
                    }

                }
            }
            // No plane cut the segment, so the full ray and distance are used unchanged.
            if (!hit_seg)
            {
                return this.raycast(ray, out hit, 
                    distance, layerMask, usePhysics);
            }
                
            // A ray is rebuilt from the clipped start in the same direction, with the clipped
            // length as its maximum distance.
            Vector3 dir=end-start;
            float dist=dir.magnitude;
            dir.Normalize();
            Ray clippedRay = new Ray(start,dir);
            if (this.raycast(clippedRay, out hit, dist,layerMask, usePhysics))
            {
                // The distance is measured again from the original origin so callers see it on the
                // original ray. For example, a clipped start 5 units along the ray plus a hit 2
                // units into the clipped ray gives 7.
                hit.distance = (hit.point - ray.origin).magnitude;
                return true;
            }
            return false;
        }
        else
        {
            return this.raycast(ray,out hit,distance,layerMask,usePhysics);
        }
    }
    /// <summary>
    /// Tests the ray against one object's collider through rayCast.Intersect rather than walking
    /// the BVH, though it still needs bvhColliders to be loaded. The layer mask passed to ReSet is
    /// -1, meaning all layers.
    /// </summary>
    public bool RaycastClash(Ray ray, ObjectColliderMem obj, out RaycastHitObj hit, float distance)
    {
        if (this.bvhColliders == null)
        {
            hit = new RaycastHitObj();
            return false;
        }
        this.rayCast.ReSet(ray, distance, -1);
        // The intersection runs while holding unloadCollidersMonitor, so it is serialized with any
        // other code that locks the same monitor.
        lock(this.unloadCollidersMonitor)
        {
            if (fileMap_isUsed) this.rayCast.Intersect(obj);
            else this.rayCast.Intersect(obj);
        }
        hit = new RaycastHitObj();
        hit.obj = null;
        // A true result only means rayCast recorded a nearest triangle. hit.obj, point and normal
        // are filled only when that triangle is nearer than distance, so true can come with
        // hit.obj still null.
        if (this.rayCast.nearest != null) 
        {

            // rayCast keeps the squared distance, so the square root is taken once here.
            hit.distance = Mathf.Sqrt(this.rayCast.nearestDistance2);
            if (hit.distance < distance)
            {
                hit.obj = this.rayCast.nearest;
                hit.point = ray.GetPoint(hit.distance);
                hit.normal = Vector3.Normalize(this.rayCast.nearestNormal);
                hit.backface = this.rayCast.nearestBackface;
            }
            return true;
        }
        else
        {
            return false;
        }

    }

    /// <summary>
    /// Gets the nearest BVH hit first and then, when usePhysics is set, may let a Unity physics hit
    /// replace it. The result is true only when either source produced an object.
    /// </summary>
    bool raycast(Ray ray, out RaycastHitObj hit, float distance, int layerMask, bool usePhysics)
    {
        if (this.bvhColliders == null)
        {
            hit = new RaycastHitObj();
            return false;
        }
        // ReSet must come before the traversal: it clears the nearest-hit fields and sets ray_end,
        // which bounds the box that the BVH query reports nodes for.
        this.rayCast.ReSet(ray, distance, layerMask);
        lock(this.unloadCollidersMonitor)
        {
            // The BVH callback sees each node whose box overlaps the segment from the origin to
            // ray_end and keeps the nearest triangle in rayCast.
            if (fileMap_isUsed) this.bvhColliders.reportBoxCastOverlappingNodex(this.rayCast.bvhCallback, ray.origin, this.rayCast.ray_end);
            else this.bvhColliders.reportBoxCastOverlappingNodex(this.rayCast.bvhCallback, ray.origin, this.rayCast.ray_end);
        }
        
        hit = new RaycastHitObj();
        hit.obj = null;
        if (this.rayCast.nearest != null) 
        {
            // hit.distance is written even when it lies beyond the limit. In that case hit.obj
            // stays null, and the physics comparison below treats the BVH result as empty.
            hit.distance = Mathf.Sqrt(this.rayCast.nearestDistance2);
            if (hit.distance < distance)
            {
                hit.obj = this.rayCast.nearest;
                hit.point = ray.GetPoint(hit.distance);
                hit.normal = Vector3.Normalize(this.rayCast.nearestNormal);
                hit.backface = this.rayCast.nearestBackface;
            }
        }
        RaycastHit ph_hit;
        // When usePhysics is set, the physics cast runs; it replaces the BVH result when it is
        // nearer or equal, or when the BVH found nothing.
        if (usePhysics && Physics.Raycast(ray, out ph_hit, distance, layerMask))
        {
            if ((hit.obj == null) || (hit.distance >= ph_hit.distance))
            {
                // A physics hit on the object named InteractiveCamera is skipped. A second cast
                // starts just past it, at its hit distance plus updateObjectsTime, and uses the
                // remaining length.
                if ("InteractiveCamera".Equals(ph_hit.transform.gameObject.name))
                {
                    float fix_dist=ph_hit.distance+updateObjectsTime;
                    Ray postCamRay=ray;
                    postCamRay.origin=ray.GetPoint(fix_dist);
                    if (Physics.Raycast(postCamRay, out ph_hit, distance-fix_dist, layerMask))
                    {
                        if ((hit.obj == null) || (hit.distance >= ph_hit.distance))
                        {
                            // When the second cast also lands on InteractiveCamera, the BVH result
                            // is kept.
                            if (!"InteractiveCamera".Equals(ph_hit.transform.gameObject.name))
                            {
                                hit.obj = ph_hit.transform.gameObject;
                                // The second cast measured from the shifted origin, so fix_dist is
                                // added back to express the distance from the original origin.
                                hit.distance = ph_hit.distance+fix_dist;
                                hit.point = ph_hit.point;
                                hit.normal = ph_hit.normal;
                                hit.backface = false; // Trust Unity
                            }
                        }
                    }
                }
                else
                {
                    hit.obj = ph_hit.transform.gameObject;
                    hit.distance = ph_hit.distance;
                    hit.point = ph_hit.point;
                    hit.normal = ph_hit.normal;
                    hit.backface = false; // Trust Unity

                }

            }
        }
        return (hit.obj!=null);
    }
    /// <summary>
    /// Setting the same storage again does nothing. A new non-null storage gets
    /// iOSUpdateEventHandler registered on it once per assignment.
    /// </summary>
    vim.Storage storage
    {
        get { return _storage;}
        set
        {
            if (_storage==value) return;

            _storage=value;
            if (_storage!=null)
            {
                _storage.AddUpdateEventHandler(iOSUpdateEventHandler);
            }
        }
    }

    void iOSUpdateEventHandler(bool begin) {}
#region ---------------- Managing memory (by strategy) ----------------        

    #region --- Init memory ---
    /// <summary>
    /// Runs once per process, guarded by strategy_inited, and sets the static budget limits. On
    /// 64-bit, the maximum is twice the graphics memory, capped at system memory and clamped to
    /// 2000..10000 units of MB. For example, 4096 graphics and 16384 system gives 8192*MB.
    /// </summary>
    static void initStrategyMem()
    {
        if (strategy_inited) return;   
        strategy_inited = true;
        // Compute stategy
        int cpuMem = UnityEngine.SystemInfo.graphicsMemorySize*2;
        if (cpuMem > UnityEngine.SystemInfo.systemMemorySize) cpuMem = UnityEngine.SystemInfo.systemMemorySize;
        if (cpuMem < 2000) cpuMem=2000;
        if (cpuMem > 10000) cpuMem = 10000;
        // A pointer size of 8 bytes is how a 64-bit process is detected.
        bool do_x64_alloc = SceneBuilder_PtrSize() == 8;
        if (do_x64_alloc)
        {
            _strategy_max_mem = cpuMem*MB;
            _strategy_min_mem = 600*MB;  // just in case 
        }
        else
        {
            _strategy_max_mem = 1887436800L; // 1800MB
            _strategy_min_mem = 629145600L;  // 600MB
        }

    }

    /// <summary>
    /// On the first call it sizes the cycle buffer: 100 MB on 64-bit and 50 MB otherwise, plus one
    /// eighth. For example, 100 MB gives an initial size of 112.5 MB. Once initStrategyMem has set
    /// strategy_inited, later calls only Reset the buffer, so the order of the two init calls
    /// decides which path runs.
    /// </summary>
    static void initCycleBufMem()
    {
        if (strategy_inited)
        {
            CycleBuf.Reset();
            return;
        }
        // Compute stategy
        bool do_x64_alloc = SceneBuilder_PtrSize()==8;
        if (do_x64_alloc)
        {
            strategy_max_mem_buf = 100*(int)MB;
        }
        else
        {
            strategy_max_mem_buf = 50*(int)MB;
        }
        CycleBuf.Init(strategy_max_mem_buf + strategy_max_mem_buf/8);

    }
    /// <summary>
    /// A combination of Strategy flags. LoadAll is the starting value, and the flags below are
    /// tested with HasFlag.
    /// </summary>
    SceneBuilder2.Strategy strategy { get; set; }

    bool strategyIsNoTextures { get { return this.strategy.HasFlag(Strategy.NoTextures); } }
    bool strategyIsNoLightMaps { get { return this.strategy.HasFlag(Strategy.NoLightMaps); } }
    bool strategyIsStreamTextures { get { return this.strategy.HasFlag(Strategy.StreamTextures); } }
    bool strategyIsStreamLightMaps { get { return this.strategy.HasFlag(Strategy.StreamLightMaps); } }
    bool strategyIsStreamFrustum { get { return this.strategy.HasFlag(Strategy.StreamFrustum); } }
    bool strategyIsStreamArea { get { return this.strategy.HasFlag(Strategy.StreamArea); } }
    public SceneBuilder2.Strategy StartegyCurrent { get { return this.strategy; } }
    public long Strategy_max_mem { get { return this.strategy_max_mem; } }
    public long Strategy_cur_mem { get { return this.strategy_cur_mem; } }
    public long Strategy_cur_mem_textures { get { return this.strategy_cur_mem_textures; } }
    public long Strategy_cur_mem_lightmaps { get { return this.strategy_cur_mem_lightmaps; } }
    public long Strategy_cur_mem_meshes { get { return this.strategy_cur_mem_meshes; } }
    public long Strategy_cur_mem_colliders { get { return this.strategy_cur_mem_colliders; } }
    public int Strategy_cur_mem_buf { get { return strategy_cur_mem_buf; } }
    public long Strategy_cur_mem_texture_cache { get { return this.strategy_cur_mem_texture_cache; } }
    public long Strategy_cur_mem_tiles_cache { get { return this.strategy_cur_mem_tiles_cache; } }
    #endregion

    #region --- Memory runtime (app-memory) ---

    /// <summary>
    /// The setter is private, so this value is only written inside this class.
    /// </summary>
    public bool SceneStreamingInProgress { get; private set; }

    /// <summary>
    /// Returns zero. Callers treat zero as having no app-memory reading and take their fallback
    /// paths.
    /// </summary>
    long stategyGetMemApp()
    {
        return 0;
    }
    /// <summary>
    /// Lowers the memory ceiling to what is in use: the larger of the running average and the
    /// current total. Thresholds are then recomputed under strategy_lock_mem.
    /// </summary>
    public void strategyOnLowMemoryWarning()
    {
        strategy_LowMemoryWarning_counter++;
        long mem_app = stategyGetMemApp();
        // With an app-memory reading, only a warning at a new app-memory high lowers the ceiling.
        // A reading below the configured minimum is also ignored while no maximum has been
        // recorded.
        if (mem_app != 0)
        {
            // Strategies
            if ((startegy_min_app_mem > 0) && (startegy_max_app_mem == 0) && (mem_app < startegy_min_app_mem)) return;
            if (startegy_max_app_mem > mem_app)  return;
            startegy_max_app_mem = mem_app;

            lock(strategy_lock_mem)
            {
                long cur_mem;
                // Compute max_mem
                cur_mem = strategy_avegare_mem;
                if (cur_mem < strategy_cur_mem) cur_mem = strategy_cur_mem;
                strategy_max_mem = cur_mem;
                // Keeps the minimum at least 10 MB below the new maximum so the red and green
                // zones stay ordered.
                if (strategy_min_mem > strategy_max_mem) strategy_min_mem = strategy_max_mem - 10*MB;
                strategyComputeRedGreenMem();
            }
        }
        else
        {
            // Without an app-memory reading, only the first warning lowers the ceiling. Later
            // warnings just reset strategy_changes_tick below.
            if (strategy_LowMemoryWarning_counter != 1) return;
            lock(strategy_lock_mem)
            {
                long cur_mem;
                // Compute max_mem
                cur_mem = strategy_avegare_mem;
                if (cur_mem < strategy_cur_mem) cur_mem = strategy_cur_mem;
                strategy_max_mem = cur_mem;
                if (strategy_min_mem > strategy_max_mem) strategy_min_mem = strategy_max_mem - 10*MB;
                strategyComputeRedGreenMem();
            }
        }
        // A zero change tick lets the next strategyUpdate that sees memory above red switch
        // strategy immediately, without waiting out the 100-tick limit.
        this.strategy_changes_tick = 0;
    }

    /// <summary>
    /// Keeps an exponential moving average of strategy_cur_mem with weight 1/10. For example, an
    /// average of 1000 and a current value of 2000 give 1100.
    /// </summary>
    void strategyCheckAppMem()
    {
        if (strategy_avegare_mem == 0)  strategy_avegare_mem = strategy_cur_mem;
        else strategy_avegare_mem = (strategy_avegare_mem * (10 - 1)+strategy_cur_mem)/10;
        // The app-memory check runs only after a maximum has been recorded, and at most once per 3
        // strategy ticks and 3 environment updates.
        if (startegy_max_app_mem == 0) return;
        if (strategy_cur_tick - strategy_check_app_mem_tick < 3) return;
        if (envUpdateCounter - strategy_check_app_update_counter < 3) return;
        strategy_check_app_mem_tick = strategy_cur_tick;
        strategy_check_app_update_counter = envUpdateCounter;
        long mem_app = stategyGetMemApp();
        if (mem_app == 0) return;
        // Growth of app memory beyond the recorded maximum is charged to both the minimum and the
        // current total. It is capped so the minimum stays 10 MB under the maximum, which in turn
        // pushes the thresholds.
        if (mem_app > startegy_max_app_mem)
        {
            // Strategies
            long diff = mem_app - startegy_max_app_mem;
            lock(strategy_lock_mem)
            {
                if (strategy_min_mem + diff > strategy_max_mem - 10*MB) diff = strategy_max_mem - 10*MB - strategy_min_mem;
                strategy_min_mem += diff;
                strategy_cur_mem += diff;
                strategyComputeRedGreenMem();
            }
        }
    }

    /// <summary>
    /// Red sits one red zone below the maximum, and green one yellow zone below red. Each falls
    /// back to a midpoint when it would drop to the minimum. For example, with max 1000, min 600
    /// and a red zone of 500, red becomes 800; a yellow zone of 300 would give 500, so green
    /// becomes 700.
    /// </summary>
    void strategyComputeRedGreenMem()
    {
        strategy_red_mem = this.strategy_max_mem - strategy_red_zone_mem;
        if (this.strategy_red_mem <= this.strategy_min_mem) strategy_red_mem = (strategy_max_mem + strategy_min_mem)/2;
        this.strategy_green_mem = strategy_red_mem - strategy_yellow_zone_mem;
        if (this.strategy_green_mem < this.strategy_min_mem) strategy_green_mem = (strategy_red_mem + strategy_min_mem)/2;    
    }
    /// <summary>
    /// Measures the resources currently in use, meaning those with useCounter &gt;= 0, then chooses
    /// the starting flags so the estimated total fits between strategy_min_mem and
    /// strategy_max_mem.
    /// </summary>
    void srategyInit()
    {
        initStrategyMem();
        this.strategy_max_mem = _strategy_max_mem;
        this.strategy_min_mem = _strategy_min_mem;
        long textures_size=0;
        long light_maps_size=0;
        long meshes_size=0;
        long meshes_driver_size=0;
        long materials_size=0;
        long reflected_light_probes=0;

        foreach(TextureMem tex in this.textures)
        {
            if (tex.useCounter>=0) textures_size+= tex.memSize;
        }
        foreach(TextureMem lightMap in this.lightMaps)
        {
            if (lightMap.useCounter >= 0) light_maps_size+= lightMap.memSize;
        }
        // Materials and per-material light-probe data are counted at a flat 512 each and added to
        // the fixed minimum rather than to the streamable sizes.
        foreach(MaterialMem mat in this.materials)
        {
            if (mat.useCounter >= 0)
			materials_size += 512;
        }
        foreach(MeshMem mesh in this.meshes)
        {
            if (mesh.useCounter < 0) continue;
            for (int i=0;i<mesh.instance.Length;i++)
            {
                meshes_size += mesh.instance[i].memUsage.sysAndDriver;
                meshes_driver_size += mesh.instance[i].memUsage.sys;
            }
        }
        foreach(ObjectMem obj in objectsList)
        {
            if (obj == null) continue;
            if (obj.meshMem == null) continue; // Skip encapsulator
            // Only objects with a six-face ambient cube or at least one lightmap contribute probe
            // data, counted per material of each mesh instance.
            if (   (obj.def.ambientCube!=null && obj.def.ambientCube.Count==6)
                || (obj.def.lightMaps!=null && obj.def.lightMaps.Count>0) )
            {
                for (int i=0;i<obj.meshMem.instance.Length;i++)
                {
                    reflected_light_probes+=obj.meshMem.instance[i].materialsMem.Length*512;
                }
            }
        }
        
        long colliders_size=0;
		// Collider storage length is counted with the meshes, so it is covered by the mesh share
		// of the budget.
		foreach(ColliderMem col in this.colliders)
		{
			colliders_size += col.def.storage.lenght;
		}
        meshes_size += colliders_size;

        strategy_min_mem += materials_size + reflected_light_probes;
        if (strategy_min_mem > strategy_max_mem) strategy_min_mem = strategy_max_mem-10*MB;
        strategy = Strategy.LoadAll;
        // When everything fits, LoadAll is kept. Otherwise, a minimum that already fills the
        // maximum turns off textures and lightmaps and streams by frustum.
        if (strategy_min_mem + textures_size + light_maps_size + meshes_size > strategy_max_mem)
        {
            if (strategy_min_mem >= strategy_max_mem)
            {
                strategy |= Strategy.NoTextures | Strategy.NoLightMaps | Strategy.StreamFrustum;
            }
            else
            {
                // The free budget is split in half, and any half not needed by textures or meshes
                // goes to the other. For example, max 2000, min 600, textures 300 and meshes 5000
                // leave 1100 for meshes. Since 1100 is less than 5000/4, StreamFrustum is chosen,
                // and textures are not streamed.
                long mem_for_meshes = (strategy_max_mem-strategy_min_mem)/2;
                long mem_for_textures = (strategy_max_mem-strategy_min_mem)/2;

                if (mem_for_textures > textures_size+light_maps_size ) 
                {
                    mem_for_textures = textures_size+light_maps_size;
                    mem_for_meshes = strategy_max_mem-strategy_min_mem - mem_for_textures;
                }

                if (mem_for_meshes < meshes_size)
                {
                    // A mesh share under a quarter of the mesh size picks frustum streaming;
                    // anything larger picks area streaming.
                    if (mem_for_meshes < meshes_size/4) strategy |= Strategy.StreamFrustum;
                    else strategy |= Strategy.StreamArea;
                }
                else
                {
                    mem_for_meshes = meshes_size;
                    mem_for_textures = strategy_max_mem-strategy_min_mem - mem_for_meshes;
                }

                if (mem_for_textures < (textures_size+light_maps_size ) )
                {
                    strategy |= Strategy.StreamTextures | Strategy.StreamLightMaps;
                }
                
            }
        }
        // The fixed minimum is added to the running total, which the update loop compares against
        // the thresholds.
        strategy_cur_mem += strategy_min_mem;
        strategyComputeRedGreenMem();
    }

    #endregion

    #region --- Memory runtime (stategy-memory) ---
    /// <summary>
    /// Called repeatedly, it refreshes the memory total and then moves the strategy at most one
    /// step. Above red, streaming is added in the order area, frustum, lightmaps, textures; below
    /// green, the same steps are undone in reverse. Between the two thresholds nothing changes.
    /// </summary>
    void strategyUpdate()
    {
        this.strategy_cur_tick++;
        // Update curMem
        long mem = aux.TextureCache.MemoryUsage();
        long dif = mem - strategy_cur_mem_texture_cache;
        strategy_cur_mem_texture_cache = mem;
        strategy_cur_mem += dif;
        
        long tilesMem = TilesTextureCache.MemUsed;
        long tilesDif = tilesMem - strategy_cur_mem_tiles_cache;
        strategy_cur_mem_tiles_cache = tilesMem;
        strategy_cur_mem += tilesDif;

        strategyCheckAppMem();
        // Memory sorting is needed only while some form of mesh streaming is active and the total
        // is above red.
        this.strategyIsSortMemory = 
            ((this.strategy.HasFlag(Strategy.StreamFrustum) 
            || this.strategy.HasFlag(Strategy.StreamArea)) 
            && this.strategy_cur_mem > this.strategy_red_mem);

        bool recomputeAllMem=false;
        Strategy strategyThreadChange = Strategy.LoadAll;

        if (this.strategy_cur_mem > this.strategy_red_mem)
        {
            // strategy_changes_tick == 0 : always change strategies on stat strategy (strategy_cur_mem > strategy_red_mem) but only once
            if (strategy_cur_tick - strategy_changes_tick < 100 && strategy_changes_tick != 0) return;
            // Going from no streaming to area streaming, or from area to frustum, comes before any
            // texture or lightmap streaming.
            if ((this.strategy & (Strategy.StreamFrustum | Strategy.StreamArea)) == 0)
            {
                this.strategy |= SceneBuilder2.Strategy.StreamArea;
                strategyThreadChange |= SceneBuilder2.Strategy.StreamArea;
                recomputeAllMem=true; 
            }
            else if ((this.strategy & (Strategy.StreamFrustum | Strategy.StreamArea)) == Strategy.StreamArea)
            {
                this.strategy |= SceneBuilder2.Strategy.StreamFrustum;
                this.strategy &= ~SceneBuilder2.Strategy.StreamArea;
                // On a swap between area and frustum, both flags go into the change set because
                // both changed.
                strategyThreadChange |= SceneBuilder2.Strategy.StreamFrustum | Strategy.StreamArea;
                recomputeAllMem=true; 
            }
            else if ((this.strategy & (Strategy.NoLightMaps|SceneBuilder2.Strategy.StreamLightMaps)) == 0)
            {
                this.strategy |= SceneBuilder2.Strategy.StreamLightMaps;
                strategyThreadChange |= SceneBuilder2.Strategy.StreamLightMaps;
                recomputeAllMem=true; 
            }
            else if ((this.strategy & (Strategy.NoTextures|SceneBuilder2.Strategy.StreamTextures)) == 0)
            {
                this.strategy |= SceneBuilder2.Strategy.StreamTextures;
                strategyThreadChange |= SceneBuilder2.Strategy.StreamTextures;
                recomputeAllMem=true; 
            }
        }
        else if (this.strategy_cur_mem < this.strategy_green_mem)
        {
            // Limit changing speed
            if (this.strategy_cur_tick - this.strategy_changes_tick < 100) return;
            if ((this.strategy & (Strategy.NoTextures|Strategy.StreamTextures)) == Strategy.StreamTextures)
            {
                this.strategy &= ~SceneBuilder2.Strategy.StreamTextures;
                strategyThreadChange |= SceneBuilder2.Strategy.StreamTextures;
                recomputeAllMem=true; 
            }
            else if ((this.strategy & (Strategy.NoLightMaps|SceneBuilder2.Strategy.StreamLightMaps)) == Strategy.StreamLightMaps)
            {
                this.strategy &= ~SceneBuilder2.Strategy.StreamLightMaps;
                strategyThreadChange |= SceneBuilder2.Strategy.StreamLightMaps;
                recomputeAllMem=true; 
            }
            else if ((this.strategy & (Strategy.StreamFrustum | Strategy.StreamArea)) == Strategy.StreamFrustum)
            {
                this.strategy |= SceneBuilder2.Strategy.StreamArea;
                this.strategy &= ~SceneBuilder2.Strategy.StreamFrustum;
                strategyThreadChange |= SceneBuilder2.Strategy.StreamFrustum | Strategy.StreamArea;
                recomputeAllMem=true; 
            }
            else if ((this.strategy & (Strategy.StreamFrustum | Strategy.StreamArea)) == Strategy.StreamArea)
            {
                this.strategy &= ~SceneBuilder2.Strategy.StreamArea;
                strategyThreadChange |= SceneBuilder2.Strategy.StreamArea;
                recomputeAllMem=true; 
            }
        }
        // The changed flags are published through strategy_thread_changes, and the change tick
        // starts a new 100-tick window.
        if (recomputeAllMem)
        {
            strategy_changes_tick = strategy_cur_tick;
            strategy_thread_changes = strategyThreadChange;
            
            // Unused collider data is dropped only when the mesh streaming mode changed and
            // streaming is still on, and only when fileMap_isUsed is false.
            if ((strategyThreadChange & (SceneBuilder2.Strategy.StreamFrustum | SceneBuilder2.Strategy.StreamArea)) != 0
                && (this.strategy & (SceneBuilder2.Strategy.StreamFrustum | SceneBuilder2.Strategy.StreamArea)) != 0
                )
            {
                if (!fileMap_isUsed) foreach (ColliderMem col in this.colliders)
                {
                    col.RemoveUnUsed(this);
                }
            }
            this.strategyIsSortMemory = 
                ((this.strategy.HasFlag(SceneBuilder2.Strategy.StreamFrustum) 
                || this.strategy.HasFlag(SceneBuilder2.Strategy.StreamArea)) 
                && this.strategy_cur_mem > this.strategy_red_mem);
        }
    }
    #endregion
#endregion
    /// <summary>
    /// Maps the detected texture support to a native format. PVRTC maps to PVRTC_ETC1, DXT to DXT,
    /// and anything else, including UNKNOWN, to ETC1_PNG.
    /// </summary>
    public static Amazon.Util.NativeTextureFormat GetNativeTextureFormat()
    {
        switch (supportedTextureFormat)
        {
            case SupportedTextureFormat.PVRTC:
                return NativeTextureFormat.PVRTC_ETC1;
            case SupportedTextureFormat.DXT:
                return NativeTextureFormat.DXT;
            default:
                // UNKNOWN
                return NativeTextureFormat.ETC1_PNG;
        }
    }

    #region Texture system detection utility methods
    /// <summary>
    /// Detection happens lazily, with UNKNOWN as the "not yet detected" value. If the native call
    /// itself returns UNKNOWN, detection runs again on the next access.
    /// </summary>
    private static SupportedTextureFormat supportedTextureFormat
    {
        get
        {
            if (_supportedTextureFormat == SupportedTextureFormat.UNKNOWN)
            {
                _supportedTextureFormat = SceneBuilder_GetSupportedTextureFormat();
                Debug.LogFormat("SupportedTextureFormat: {0}", _supportedTextureFormat.ToString());
            }
            return _supportedTextureFormat;
        }
    }
    #endregion


    #region Apply environment
    Camera getMainCamera()
    {
        return aux.UnityHelpers.Camera3d;
    }
    /// <summary>
    /// The first camera transform found is cached. Because Unity's null check also treats destroyed
    /// objects as null, a destroyed camera causes a fresh lookup.
    /// </summary>
    Transform cameraTransform
    {
        get
        {
            if (this._cameraTransform != null) return this._cameraTransform;
            this._cameraTransform = aux.UnityHelpers.Camera3d == null? null: aux.UnityHelpers.Camera3d.transform;
            return this._cameraTransform;
        }
    }
    PlanarReflection getWaterReflection()
    {
        Type type = typeof(PlanarReflection);
        return UnityEngine.Object.FindObjectOfType(type)  as PlanarReflection;
    }
    WaterBase getWaterBase()
    {
        Type type = typeof(WaterBase);
        return UnityEngine.Object.FindObjectOfType(type) as WaterBase;
    }
    /// <summary>
    /// Looks up the sun by name on every access. If none exists, it creates a GameObject with a
    /// Light component and parents it under Scene.vimRoot.
    /// </summary>
    Light Sun
    {
        get
        {
            GameObject sunGO = GameObject.Find(sunName);
            if (sunGO == null)
            {
                sunGO = new GameObject(sunName, typeof(Light));
                sunGO.transform.parent = Scene.vimRoot.transform;
            }
            return sunGO.GetComponent<UnityEngine.Light>();
        }
    }

    [Obsolete]
    private void applyEnvironment(ralveto.Project project)
    {
        vim.EnvironmentDef environment = this.sceneDef.environment;
        #region re-Apply skybox

        // Each side variable is loaded from the opposite SkyBoxSides slot: front from Backside,
        // left from Right, up from Down, and so on. The array order must match the order
        // applySkyBox reads.
        if (isValidSkyBox(environment.skyBoxTextures_index))
        {
            var front = this.textures[environment.skyBoxTextures_index[(int)SkyBoxSides.Backside]].instance;
            var back = this.textures[environment.skyBoxTextures_index[(int)SkyBoxSides.Front]].instance;
            var left = this.textures[environment.skyBoxTextures_index[(int)SkyBoxSides.Right]].instance;
            var right = this.textures[environment.skyBoxTextures_index[(int)SkyBoxSides.Left]].instance;
            var up = this.textures[environment.skyBoxTextures_index[(int)SkyBoxSides.Down]].instance;
            var down = this.textures[environment.skyBoxTextures_index[(int)SkyBoxSides.Up]].instance;

            applySkyBox(new Texture2D[] { front, back, up, down, left, right});
        }
        else
        {
            DebugConsole.LogError("SceneBuilder: Invalid textures for skybox");
        }
        #endregion

        #region Review Watermark

        // An index outside the texture list removes any watermark currently placed.
        if (environment.watermarkTexture_index >= 0 && environment.watermarkTexture_index < this.textures.Count)
        {
            var watermarkTexture = this.textures[environment.watermarkTexture_index];
            
            watermarkTexture.isLightMap = true;
            if (watermarkTexture.LoadAndCreate())
            {
                UnityHelpers.PlaceWatermark(watermarkTexture.instance);
            }
        }
        else
        {
            UnityHelpers.RemoveWatermark();
        }
        #endregion

        // Defaults are the origin, forward along +X and up along +Y. If reading the home viewpoint
        // throws partway through, the values already converted are kept.
        Vector3 initialPosition = new Vector3(0, 0, 0);
        Vector3 initialForward = new Vector3(1, 0, 0);
        Vector3 initialUp = new Vector3(0, 1, 0);
        var vp = project.Prj4_HomeViewPoint;
        if (vp != null)
        {
            try 
            {
                var cameraTransform = vp.sViewPoint.camera;
                initialPosition = Extension.toUnity2(cameraTransform.position);
                initialForward = Extension.toUnity2(cameraTransform.forward);
                initialUp = Extension.toUnity2(cameraTransform.up);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        aux.UnityHelpers.SetCameraTransformation(initialPosition, initialForward, initialUp, false);
        
        aux.UnityHelpers.FierOnCameraWasInitialized(initialPosition, initialForward, initialUp);

        Light sun = Sun;
        if (sun == null)
        {
            DebugConsole.LogWarning("SceneBuilder: Can't find/create sun light!");
            return;
        }

        bool realtimeShadows = project.Prj4_EditorSceneSettings_RealtimeShadows();

        Scene.vimRoot.LightingType = environment.type;
        Scene.vimRoot.PreferDisabledRealtimeShadows = !realtimeShadows;

        // Hard shadows are used only when realtime shadows are enabled and the lighting type is
        // not AMBIENT_MAP.
        sun.shadows = ((realtimeShadows && environment.type != vim.EnvironmentDef.LightingType.AMBIENT_MAP) ? LightShadows.Hard : LightShadows.None);

        lightingType = environment.type != vim.EnvironmentDef.LightingType.AMBIENT_MAP ? "Ambient" : "FullLight";

        sun.type = LightType.Directional;
        // Colour, brightness, direction and ambient level for the sun are computed from latitude,
        // date, time and rotation.
        weather.Sun weatherSun = new weather.Sun(
            environment.latitude,
            environment.month,
            environment.day,
            environment.hour,
            environment.minutes,
            environment.rotation);
        sun.color = weatherSun.Color;
        sun.intensity = weatherSun.Bright * 0.5f; //multiple to 0.5 becouse we exceed directional light brightness
        sun.transform.rotation = Quaternion.LookRotation(weatherSun.FromSun);

        // The normalized direction from the sun is kept in envFromSun for use outside this method.
        envFromSun = weatherSun.FromSun;
        envFromSun.Normalize();
        
        RenderSettings.ambientLight = Color.white * weatherSun.Ambient;
        
        tryStartSketch(project);
    }

    /// <summary>
    /// Needs exactly six indices, each inside the texture list and each loading successfully.
    /// Textures before a failing entry stay loaded.
    /// </summary>
    bool isValidSkyBox(List<int> sky_textures_index)
    {
        if (sky_textures_index.Count != 6) return false;
        for (int i = 0; i < 6; i++)
        {
            int tex_index = sky_textures_index[i];
            if (tex_index < 0 || tex_index >= this.textures.Count) return false;
            var tex = this.textures[tex_index];
            if (!tex.LoadAndCreate()) return false;
            // Clamp wrapping stops edge texels from blending with the opposite edge, which would
            // show seams where faces meet.
            tex.instance.wrapMode = TextureWrapMode.Clamp;
        }
        return true;
    }

    /// <summary>
    /// The incoming array order is front, back, up, down, then the two side textures. The material
    /// is set as the global skybox, and fog colour is then derived from the same textures.
    /// </summary>
    void applySkyBox(Texture2D[] textures)
    {
        skyBoxMaterial = ralveto.MaterialBuilder.Instance.Build(ralveto.ShaderType.Skybox);
        skyBoxMaterial.SetTexture("_FrontTex", textures[0]);
        skyBoxMaterial.SetTexture("_BackTex", textures[1]);
        skyBoxMaterial.SetTexture("_UpTex", textures[2]);
        skyBoxMaterial.SetTexture("_DownTex", textures[3]);
        skyBoxMaterial.SetTexture("_RightTex", textures[4]);
        skyBoxMaterial.SetTexture("_LeftTex", textures[5]);
        RenderSettings.skybox = skyBoxMaterial;

        applyFog(textures);
    }

    /// <summary>
    /// For four side slots, it averages the middle pixel row of each present texture. The four
    /// averages are then summed and divided by sideIndexes.Length to give the fog colour.
    /// </summary>
    void applyFog(Texture2D[] textures)
    {
        int[] sideIndexes = new int[]{ (int)SkyBoxSides.Right, (int)SkyBoxSides.Left, (int)SkyBoxSides.Up, (int)SkyBoxSides.Down};
        Color fogColor = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        for (int n = 0; n < sideIndexes.Length; n++)
        {
            if (textures[sideIndexes[n]] == null) continue;
            Color[] pix = textures[sideIndexes[n]].GetPixels();
            Color curColor= new Color(0.0f, 0.0f, 0.0f, 0.0f);
            // Integer division picks the first pixel of the middle row. For example, a 512x512
            // texture starts at index 256*512 = 131072.
            int px = (textures[sideIndexes[n]].height / 2 * textures[sideIndexes[n]].width);
            for (int x=0; x < textures[sideIndexes[n]].width; x++)
            {
                curColor += pix[px + x];
            }
            curColor /= textures[sideIndexes[n]].width;
            fogColor += curColor;
        }
        fogColor /= sideIndexes.Length;
        RenderSettings.fogColor = fogColor;
    }

    /// <summary>
    /// Unbinds the skybox only if it is the material built here, clears its texture slots and
    /// destroys it. It then reads six indices and fully releases each valid texture by calling
    /// UnUse until Used is false.
    /// </summary>
    void deleteSkyBox(List<int> sky_textures_index)
    {
        if (skyBoxMaterial == null) return;
        if (RenderSettings.skybox == skyBoxMaterial) RenderSettings.skybox = null;
        skyBoxMaterial.SetTexture("_FrontTex", null);
        skyBoxMaterial.SetTexture("_BackTex", null);
        skyBoxMaterial.SetTexture("_UpTex", null);
        skyBoxMaterial.SetTexture("_DownTex", null);
        skyBoxMaterial.SetTexture("_RightTex", null);
        skyBoxMaterial.SetTexture("_LeftTex", null);
        UnityEngine.Object.Destroy(skyBoxMaterial);
        skyBoxMaterial = null;
        // Textures
        for (int i = 0; i < 6; i++)
        {
            int tex_index = sky_textures_index[i];
            if (tex_index < 0 || tex_index >= this.textures.Count) continue;
            var tex = this.textures[tex_index];
            while (tex.Used()) tex.UnUse();
        }
    }
    /// <summary>
    /// Turns the camera's normals edge-detect effect on or off to match sketchMode. Thick lines
    /// select RobertsCrossDepthNormals, otherwise TriangleDepthNormals.
    /// </summary>
    void tryStartSketch(ralveto.Project project)
    {
        vim.EnvironmentDef environment = this.sceneDef.environment;
        Camera cur_cam = this.getMainCamera();

        EffectsService edgeDetect = cur_cam.GetComponent<EffectsService>();
        if (edgeDetect.EdgeDetectEffectNormalsComponent != null)
        {
           edgeDetect.EdgeDetectEffectNormalsComponent.enabled = environment.sketchMode;
           if(environment.sketchMode)
           {
               edgeDetect.EdgeDetectEffectNormalsComponent.mode = environment.sketchThickLine ? EdgeDetectMode.RobertsCrossDepthNormals : EdgeDetectMode.TriangleDepthNormals;
           }
        }
    }

    /// <summary>
    /// Disables the edge-detect effect. Each step is null-checked, so it is harmless when there is
    /// no camera, service or component.
    /// </summary>
    void stopSketch()
    {
        Camera cur_cam = this.getMainCamera();
        if (cur_cam != null)
        {
            var service = cur_cam.GetComponent<EffectsService>();
            if (service != null && service.EdgeDetectEffectNormalsComponent != null)
            {
                service.EdgeDetectEffectNormalsComponent.enabled = false;
            }
        }
    }
    #endregion

	/// <summary>
	/// Returns the objects BVH, which is separate from bvhColliders, the one used by the raycasts
	/// above.
	/// </summary>
	public QuantizedBvh GetBvhObjects()
    {
        return this.bvhObjects;
    }

}

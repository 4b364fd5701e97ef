using System.IO;
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using vim;
using MaterialBuilder = ralveto.MaterialBuilder;
using Color = UnityEngine.Color;
using Vector3 = UnityEngine.Vector3;

// ReSharper disable InconsistentNaming

public sealed partial class SceneBuilder2
{
     private void threadAddForLoadNativeTexture(TextureMem textureMem)
     {
          GCHandle gch = GCHandle.Alloc(
               new CreateTextureArgs()
               {
                    buf = textureMem.buffer
               },
               GCHandleType.Pinned);
          SceneBuilder_RequestDXTTexture(textureMem.indx, gch.AddrOfPinnedObject());
          gch.Free();
     }
     private void threadWaitLoadingNativeTextures(SceneBuilder2 SB)
     {
          Int32 indx = 0;
          IntPtr nativePointer = IntPtr.Zero;
          Int32 errorCode = 0;
          while (true)
          {
               if (!threadRun) return;
               AnsferNativeTexture res = SceneBuilder_GetAnsferDXTTexture(ref indx, ref nativePointer, ref errorCode);
               switch (res)
               {
                    case AnsferNativeTexture.EMPTY:
                    {
                         return;
                    }
                    case AnsferNativeTexture.WAIT:
                    {
                         Thread.Sleep(5);
                         continue;
                    }
                    case AnsferNativeTexture.OK:
                    {
                         TextureMem textureMem = textures[indx];
                         if (errorCode != 0)
                         {
                              textureMem.error = true;
                              int _errorCode = errorCode; // proc at CallbackUpdate
                              UnityDispatcher.BeginInvoke(()=>
                              {
                                   DebugConsole.LogError("Can't create DXTtexture, blob: {0}, err:{1}",
                                        SB.getBlobPath(textureMem.def.storage.blob_index), _errorCode);
                              });
                         }
                         else
                         {
                              textureMem.native = nativePointer;
                         }
                         continue;
                    }
                    default:
                    {
                         UnityDispatcher.BeginInvoke(() =>
                         {
                              DebugConsole.Log("SceneBuilder thread -> SceneBuilder_GetAnsferDXTTexture return unsupported code: {0}",
                                   (int)res);
                         });
                         return;
                    }
               }
          }
     }
     private QuantizedBvh threadLoadTree(TreeDef def)
     {
          if( def == null || def.format != TreeDef.Format.QUANTIZED_BVH )
               return null;
          try
          {
               lock (storage.UpdateMonitor)
               {
                    string entryFileName;
                    long   entryFileOffset;
                    if (SceneBuilder_PtrSize() == 4 && getSharedFile(this, def.storage.blob_index, -1, out entryFileName, out entryFileOffset))
                    {
                         QuantizedBvh bvh = new QuantizedBvh();
                         // prepare QuantizedBvh
                         Int64 offset = entryFileOffset + def.storage.offset; // def.storage.offset = header len
                         sharedFileStream.Position = offset;
                         using (BinaryReaderNoClose rdr = new BinaryReaderNoClose(sharedFileStream))
                         {
                              bvh.m_bvhAabbMin        = new Vector3(rdr.ReadSingle(), rdr.ReadSingle(), rdr.ReadSingle());
                              bvh.m_bvhAabbMax        = new Vector3(rdr.ReadSingle(), rdr.ReadSingle(), rdr.ReadSingle());
                              bvh.m_bvhQuantization   = new Vector3(rdr.ReadSingle(), rdr.ReadSingle(), rdr.ReadSingle());
                              bvh.m_curNodeIndex      =             rdr.ReadInt32();

                              // test valid of nodes data (40 bytes header, 16 bytes per node)
                              int nodesDataLen = (int)def.storage.lenght - 40;
                              if (bvh.m_curNodeIndex < 0 || ((bvh.m_curNodeIndex + 1) * 16) > nodesDataLen)
                                   throw new Exception("Error data of QuantizedBvh");
                              bvh.m_quantizedContiguousNodes = new QuantizedBvh.Node[bvh.m_curNodeIndex + 1];
                         }
                         // load nodes
                         GCHandle gch = GCHandle.Alloc(
                              new LoadBvhNodesArgs()
                              {
                                   nodes = bvh.m_quantizedContiguousNodes
                              },
                              GCHandleType.Pinned);                         
                         bool nodesLoadResult = SceneBuilder_LoadBvhNodes(sharedFileStream.Handle, sharedFileStream.Position, (int)(def.storage.lenght - (sharedFileStream.Position - offset)), gch.AddrOfPinnedObject());
                         gch.Free();
                         // end
                         if (!nodesLoadResult)
                              throw new Exception(string.Format("Error reading QuantizedBvh from file {0}", entryFileName));

                         return bvh;
                    }
                    else
                    {
                         using (Stream stream = storage.OpenEntry(getBlobPath(def.storage.blob_index)))
                         {
                              stream.Position = def.storage.offset;
                              BinaryReader rdr = new BinaryReader(stream);
                              QuantizedBvh bvh = new QuantizedBvh();
                              bvh.DeSerialize(rdr, (int)def.storage.lenght);
                              return bvh;
                         }
                    }
               }
          }
          catch (Exception e)
          {
               DebugConsole.LogError("SceneBuilder thread load tree error: {0}", e);
               return null;
          }
     }
     private void threadScanObjects()
     {
          if( bvhObjects == null )
               return;
          bvhObjects.reportNodex((ref QuantizedBvh.Node n, int part, int tri) => threadBvhCallbackFrustum(part, tri));
     }
     private void threadScanObjectsCollider()
     {
          if( bvhColliders == null )
               return;
          bvhColliders.reportNodex((ref QuantizedBvh.Node n, int part, int tri) => threadBvhCallbackColliderFrustum(part, tri));
     }
     private void threadStep0()
     {
          int priorityListCapacity = objectsList.Count;
          if (!fileMap_isUsed)
               priorityListCapacity += objectsColliderList.Count;

          if (priorityListCapacity > 100000)
          {
               priorityListCapacity = priorityListCapacity / 4;
               if (priorityListCapacity > 100000)
                    priorityListCapacity = 100000;
          }

          priorityList = new FixedSet<ObjectBaseMem>(objectBaseMemComparer, priorityListCapacity, -1);
          visibleMap   = new HashMapExt();
          try
          {
               if (bvhObjects == null)
                    bvhObjects = threadLoadTree(storage.sceneDef.tree_objects);
               if (bvhColliders == null)
                    bvhColliders = threadLoadTree(storage.sceneDef.tree_colliders);

               threadScanObjects();
               threadScanObjectsCollider();
          }
          catch (Exception e)
          {
               DebugConsole.Log("SceneBuilder thread step0: {0}", e);
          }
     }
     private void threadBvhCallbackColliderFrustum(int subPart, int triangleIndex)
     {
          int objIndex = (subPart << 16) | triangleIndex;
          if( objIndex < 0 || objIndex >= objectsColliderList.Count )
               return;
          ObjectColliderMem objectMem = objectsColliderList[objIndex];
          if (objectMem.error == true)
               return;
          threadProcColliderItem(objectMem);
     }
     private void threadProcColliderItem(ObjectColliderMem obj)
     {
          if (obj.strategy_tick == strategy_cur_tick) // optimization in case of multiple triangles belong this object
               return;
          obj.strategy_tick = strategy_cur_tick;

          int lastTick = obj.lastTick;

          if (thread_minTick <= lastTick && lastTick <= thread_tick)
          {
               if (strategyIsSortMemory && obj.currentLod >= 0)
                    priorityList.Add(obj);
               return;
          }
          int requestLod = -1;
          float distToSquare = (thread_camPos - obj.pos).sqrMagnitude;
          if( (distToSquare - obj.radius2) < thread_maxDistance2 ) // lod range
          {
               requestLod = 0;
          }

          if (thread_cameraOrtho)
               obj.distanceToCamera = 1f / obj.radius2;
          else
               obj.distanceToCamera = distToSquare / obj.radius2;

          if (strategyIsSortMemory)
          {
               if (requestLod >= 0)
                    priorityList.Add(obj);
               else
               if (obj.currentLod >= 0)
                    threadRemove(obj);
          }
          else
          {
               if (requestLod != obj.currentLod)
               {
                    if (requestLod >= 0)
                         priorityList.Add(obj);
                    else
                         threadRemove(obj);
               }
               else
               {
                    obj.lastTick = thread_tick;
                    // nothing
               }
          }
     }
     private void threadRemove(ObjectColliderMem obj)
     {
          if (obj.currentLod >= 0)
          {
               obj.currentLod = -1;
               obj.colliderMem.UnUse(this);
               visibleMap.remove(obj);
          }
     }
     private void threadBvhCallbackFrustum(int subPart, int triangleIndex)
     {
          int objIndex = (subPart << 16) | triangleIndex;
          if( objIndex < 0 || objIndex >= objectsList.Count )
               return;
          ObjectMem objectMem = objectsList[objIndex];
          if (objectMem.error == true)
               return;
          threadProcItem(objectMem);
     }

     private void threadProcItem(ObjectMem obj)
     {
          if (obj.strategy_tick == strategy_cur_tick) // optimization in case of multiple triangles belong this object
               return;
          obj.strategy_tick = strategy_cur_tick;

          int lastTick = obj.lastTick;

          if (thread_minTick <= lastTick && lastTick <= thread_tick)
          {
               if( obj.requestLod >= 0 || obj.currentLod >= 0 )
               {
                    if (strategyIsSortMemory || !obj.requestCompleteLoaded)
                         priorityList.Add(obj);
                    if(renderListThreadUpdating && obj.currentLod >= 0)
                         renderListThread.Add(obj);
               }
               return;
          }
          if (obj.currentLod != obj.requestLod)
          {
               if (obj.requestLod >= 0 || obj.currentLod >= 0)
               {
                    if (strategyIsSortMemory || !obj.requestCompleteLoaded)
                         priorityList.Add(obj);
                    if (renderListThreadUpdating && obj.currentLod >= 0)
                         renderListThread.Add(obj);
               }
               return;
          }

          int requestLod = -1;
          if( obj.enabled || !strategyIsSortMemory )  // memory strategy checks hidden objects only by tick
          {
               float distToSquare = (thread_camPos - obj.pos).sqrMagnitude;
               if( (distToSquare - obj.radius2) < thread_maxDistance2 ) // lod range
               {
                    if (distToSquare > 0 && obj.meshMem.def.lods.Count > 1 )
                    {
                         float curSqre = obj.radius2 * thread_lodBias2/ distToSquare / 0.58f;
                         if( curSqre > 2.4414062e-06f )
                         {
                              List<LodDef> lodList = obj.meshMem.def.lods;
                              int lodListCont = lodList.Count;

                              for (requestLod = 0; requestLod < lodListCont; requestLod++)
                                   if (curSqre > lodList[requestLod].square)
                                        break;
                              if (requestLod == lodListCont)
                                   requestLod--;
                         }
                    }
                    else
                         requestLod = 0;
               }

               if( thread_cameraOrtho ) //
                    obj.distanceToCamera = 1f / obj.radius2;
               else 
                    obj.distanceToCamera = distToSquare / obj.radius2;
          }

          if (strategyIsSortMemory)
          {
               if (requestLod >= 0)
               {
                    obj._requestLod = requestLod;
                    priorityList.Add(obj);
               }
               else
               if (obj.currentLod >= 0)
                    threadAddWorkRemove(obj);
          }
          else
          {
               if (requestLod != obj.currentLod)
               {
                    if (requestLod >= 0)
                    {
                         obj._requestLod = requestLod;
                         priorityList.Add(obj);
                    }
                    else
                         threadAddWorkRemove(obj);
               }
               else
               {
                    obj.lastTick = thread_tick;
                    // nothing
               }
          }
          if (renderListThreadUpdating && requestLod >= 0 && obj.currentLod >= 0)
               renderListThread.Add(obj);
     }
     private void threadProcItemCheckRemove(object item)
     {
          if (item == null)
               return;
          ObjectBaseMem objMem = (ObjectBaseMem)item;
          if (objMem.strategy_tick == strategy_cur_tick)
               return;
          objMem.strategy_tick = strategy_cur_tick;

          int lastTick = objMem.lastTick;
          if( thread_minTick <= lastTick && lastTick <= thread_tick )
               return;
          if (objMem is ObjectMem)
          {
               ObjectMem obj = (ObjectMem)objMem;
               if (obj.currentLod != obj.requestLod)
               {
                    return;
               }
               if (obj.currentLod != -1)
               {
                    if( obj.requestCompleteLoaded )
                        threadAddWorkRemove(obj);
               }
          }
          else
          {
               ObjectColliderMem obj = (ObjectColliderMem)objMem;
               if (obj.currentLod != -1)
                    threadRemove(obj);
          }
     }
     private void threadVisibleMapProcess()
     {
          HashMapExt.IEntry entry = visibleMap.nextEntryNoCheck(null);
          while (entry != null)
          {
               object obj = entry.getKey();
               entry = visibleMap.nextEntryNoCheck(entry);
               if (obj is ObjectMem)
                    threadProcItem((ObjectMem)obj);
               else
                    threadProcColliderItem(((ObjectColliderMem)obj));
          }
     }
     private void threadVisibleMapRemoveProcess()
     {
          HashMapExt.IEntry entry = visibleMap.nextEntryNoCheck(null);
          while (entry != null)
          {
               object obj = entry.getKey();
               entry = visibleMap.nextEntryNoCheck(entry);
               threadProcItemCheckRemove(obj);
          }
     }
     private void threadAddWorkRemove(ObjectMem objectMem)
     {
          if( objectMem.requestLod >= 0 )
          {
               objectMem.requestLod = objectMem._requestLod = -1; objectMem.lastTick = thread_tick;
               lock (worksList)
               {
                    worksList.AddFirst(objectMem);
               }
               visibleMap.remove(objectMem);
          }
     }
     private void threadStepN()
     {
          try
          {
               strategyUpdate();

               if (ScreenShotExist && strategy_cur_mem < strategy_max_mem)
               {
                    Thread.Sleep(30);
                    return;
               }
               float lodBias, nearClipPlane, farClipPlane, shadowClipPlane;
               bool collisionsDetector;
               Plane[] planes, planes2 = null, planes3 = null;
               bool iglooActive;

               lock (envLock)
               {
                    _renderListCameraPosition = envCameraLastPosition;
                    _renderListCameraRotation = envCameraLastRotation;

                    thread_cameraOrtho  = envCameraOrtho;
                    thread_camPos       = envCameraPos;
                    planes              = envFrustumPlanes;
                    lodBias             = envLodBias;
                    nearClipPlane       = envNearClipPlane;
                    farClipPlane        = envFarClipPlane;
                    shadowClipPlane     = envShadowClipPlane;
                    collisionsDetector  = envCollisionsDetector;
                    planes3             = envBoxPlanes;
                    if (envFrustumPlanesClip != null)
                    {
                         if (envFrustumPlanesClip.Length == 6)
                         {
                              threadFrustumPlanesClip = threadFrustumPlanesClip6;
                              for (int i = 0; i < 6; i++)
                                   threadFrustumPlanesClip6[6 + i] = envFrustumPlanesClip[i];
                         }
                         else
                         {
                              threadFrustumPlanesClip = threadFrustumPlanesClip1;
                              threadFrustumPlanesClip1[6] = envFrustumPlanesClip[0];
                         }
                    }
                    else
                         threadFrustumPlanesClip = null;

                    strategy_changes |= strategy_thread_changes;
                    strategy_thread_changes = Strategy.LoadAll;
                    iglooActive = iglooIsActive;
               }

               if (planes == null)
               {
                    Thread.Sleep(30);
                    return;
               }
               for (int i = 0; i < planes.Length; i++)
               {
                    Vector3 normal = planes[i].normal;
                    normal.Normalize();
               }
               if (shadowClipPlane > nearClipPlane)
                    planes2 = makePlanesForShadows(planes, nearClipPlane, shadowClipPlane, thread_camPos, envFromSun);

               if (threadFrustumPlanesClip != null)
               {
                    for (int i = 0; i < 6; i++)
                         threadFrustumPlanesClip[i] = planes[i];
                    planes = threadFrustumPlanesClip;
               }

	          if (lodBias < 0.01)
                    lodBias = 1f;

               thread_lodBias2 = lodBias * lodBias;
               thread_maxDistance2 = farClipPlane * farClipPlane;
               thread_tick = Environment.TickCount & int.MaxValue;

               int delta_thread_tick = thread_last_delta_tick;
               if (delta_thread_tick < 500) delta_thread_tick = 500;
               if (delta_thread_tick > 5000) delta_thread_tick = 5000;
               thread_minTick = thread_tick - delta_thread_tick * 2;

               renderListThread.Clear();
               renderListThreadUpdating = true;
               priorityList.Clear();
               if ( bvhObjects != null )
               {
                    if (iglooActive)
                    {
                         if( planes3 != null )
                              bvhObjects.reportPlanesOverlappingNodex(threadBvhProcessFrustum, planes3);
                    }
                    else
                    {
                         bvhObjects.reportPlanesOverlappingNodex(threadBvhProcessFrustum, planes);
                         if( planes2 != null )
                              bvhObjects.reportPlanesOverlappingNodex(threadBvhProcessFrustum, planes2);
                    }

               }
               if (bvhColliders != null && !fileMap_isUsed)
               {
                    bvhColliders.reportPlanesOverlappingNodex(threadBvhProcessColliderFrustum, planes);
                    if (collisionsDetector)
                    {
                         Vector3 corner = new Vector3(10, 10, 10);
                         Vector3 v0 = thread_camPos - corner;
                         Vector3 v1 = thread_camPos + corner;
                         bvhColliders.reportAabbOverlappingNodex(threadBvhProcessColliderFrustum, v0, v1);
                    }
               }
               renderListThreadUpdating = false;
               if (!threadRun) return;
               if (strategyIsStreamArea)
                    threadVisibleMapProcess(); // big visible objects loaded first
               if (strategyIsStreamFrustum)
                    threadVisibleMapRemoveProcess();
               if (!threadRun) return;

               if (priorityList.Count == 0)
               {
                    Thread.Sleep(30); // wait for priorityList.Add from MainThread
                    if (!threadRun) return;
               }

               int tickRef = Environment.TickCount & int.MaxValue;

               if (strategyIsSortMemory)
               {
                    Action<ObjectBaseMem> memCheckMapProc = delegate(ObjectBaseMem objectBaseMem)
                    {
                         if (objectBaseMem is ObjectMem)
                         {
                              ObjectMem obj = objectBaseMem as ObjectMem;
                              if (obj._requestLod >= 0)
                                   obj.MemCheck(this, true);
                         }
                         else
                         {
                              ObjectColliderMem obj = objectBaseMem as ObjectColliderMem;
                              obj.MemCheck(this);
                         }
                    };
                    Action<ObjectBaseMem> memCheckRemoveMapProc = delegate (ObjectBaseMem objectBaseMem)
                    {
                         if (objectBaseMem is ObjectMem)
                         {
                              ObjectMem obj = objectBaseMem as ObjectMem;
                              if (obj.MemCheck(this, false))
                              {
                                   if (obj.currentLod != obj.requestLod)
                                        return;
                                   if (obj.currentLod >= 0 && obj._requestLod >= 0 && obj.requestCompleteLoaded)
                                        threadAddWorkRemove(obj);
                              }
                         }
                         else
                         {
                              ObjectColliderMem obj = objectBaseMem as ObjectColliderMem;
                              threadRemove(obj);
                         }
                    };
                    strategy_cur_check_mem = strategy_min_mem;
                    FixedSet<ObjectBaseMem>.Enumerator priorityListE = priorityList.GetEnumerator();
                    while (priorityListE.MoveNext())
                    {
                         ObjectBaseMem objectBaseMem = priorityListE.Current;
                         memCheckMapProc(objectBaseMem);
                         if (strategy_cur_check_mem > strategy_red_mem)
                              break;
                    }
                    if (strategy_cur_check_mem > strategy_red_mem)
                    {
                         while (priorityListE.MoveNext())
                         {
                              ObjectBaseMem objectBaseMem = priorityListE.Current;
                              if (objectBaseMem is ObjectColliderMem)
                                   memCheckRemoveMapProc(objectBaseMem);
                         }
                    }
                    bool memStreamStop = false;
                    priorityListE.Reset();
                    while (priorityListE.MoveNext())
                    {
                         if( !memStreamStop )
                              memStreamStop = (strategy_cur_mem > strategy_red_mem || strategy_cur_mem_buf > strategy_max_mem_buf);
                         ObjectBaseMem objectBaseMem = priorityListE.Current;
                         if (objectBaseMem is ObjectMem)
                         {
                              ObjectMem obj = (ObjectMem)objectBaseMem;
                              if (obj.currentLod != obj.requestLod && obj.requestCompleteLoaded)
                              {
                                   // lod switch still in progress
                              }
                              else
                              if (obj._requestLod >= 0)
                              {
                                   if (obj.requestLod != obj._requestLod || !obj.requestCompleteLoaded)
                                   {
                                        if (memStreamStop)
                                        {
                                             if (!obj.Used(obj._requestLod))
                                                  continue;
                                        }

                                        if (obj.requestLod != obj._requestLod)
                                        {
                                             obj.requestCompleteLoaded = false;
                                             obj.requestLod = obj._requestLod;
                                             obj.Use(); // need immediately affect for obj.Used() method
                                        }
                                        if( !obj.Load(this) )
                                             memStreamStop = true;
                                        obj.lastTick = thread_tick;
                                        lock (worksList)
                                        {
                                             preWorksList.AddLast(obj);
                                             if (obj.currentLod < 0)
                                                  visibleMap.put(obj, null);
                                        }
                                   }
                              }
                         }
                         else
                         {
                              if (memStreamStop)
                                   continue;
                              ObjectColliderMem obj = objectBaseMem as ObjectColliderMem;
                              if (obj.currentLod < 0)
                              {
                                   obj.Load(this);
                                   visibleMap.put(obj, null);
                                   obj.lastTick = thread_tick;
                              }
                         }
                         if (!threadRun) return;
                         if (DeltaTicks(Environment.TickCount, tickRef) > 1000)
                              break;
                    }
               }
               else
               {
                    bool memStreamStop = false;
                    FixedSet<ObjectBaseMem>.Enumerator priorityListE = priorityList.GetEnumerator();
                    while (priorityListE.MoveNext())
                    {
                         if( !memStreamStop )
                              memStreamStop = (strategy_cur_mem > strategy_red_mem || strategy_cur_mem_buf > strategy_max_mem_buf);
                         ObjectBaseMem objectBaseMem = priorityListE.Current;
                         if (objectBaseMem is ObjectMem)
                         {
                              ObjectMem obj = (ObjectMem)objectBaseMem;
                              if (memStreamStop)
                              {
                                   if( !obj.Used(obj._requestLod) )
                                        continue;
                              }
                              if (obj.requestLod != obj._requestLod)
                              {
                                   obj.requestCompleteLoaded = false;
                                   obj.requestLod = obj._requestLod;
                                   obj.Use();// need immediately affect for obj.Used() method
                              }
                              if( !obj.Load(this) )
                                   memStreamStop = true;
                              obj.lastTick = thread_tick;
                              lock (worksList)
                              {
                                   preWorksList.AddLast(obj);
                                   if (obj.currentLod < 0)
                                        visibleMap.put(obj, null);
                              }
                         }
                         else
                         {
                              if (memStreamStop)
                                   continue;
                              ObjectColliderMem obj = objectBaseMem as ObjectColliderMem;
                              if (obj.currentLod < 0)
                              {
                                   obj.Load(this);
                                   visibleMap.put(obj, null);
                                   obj.lastTick = thread_tick;
                              }
                         }
                         if (!threadRun) return;
                         if (DeltaTicks(Environment.TickCount, tickRef) > 1000)
                              break;
                    }
               }
               threadWaitLoadingNativeTextures(this);
               lock (worksList)
               {
                    while (preWorksList.Count > 0)
                    {
                         LinkedListNode<ObjectMem> o = preWorksList.First;
                         preWorksList.RemoveFirst();
                         worksList.AddLast(o);
                    }
               }
               renderListThread.Sort(objectMemComparer);
               toRenderListBuf();
               thread_last_delta_tick = DeltaTicks(Environment.TickCount, thread_tick);
          }
          catch (Exception e)
          {
               Console.WriteLine("SceneBuilder thread: {0}", e);
               UnityDispatcher.BeginInvoke(() =>
               {
                    DebugConsole.Log("SceneBuilder thread: {0}", e);
               });
          }
     }


     private void threadLoop()
     {
#if UNITY_ANDROID
          FixDetachThreadAndroidPlayer431();
#endif

          while (threadRun)
          {
               bool ready = false;
               lock (thread_guard_lock)
               {
                    ready = thread_guard > 1;
               }
               if (ready)
                    Thread.Sleep(30);
               else
                    break;
          }
          while (threadRun) threadStepN();
          // release
          try
          {
               SceneBuilder_CancelDXTTextures();
               foreach (TextureMem textureMem in textures)
               {
                    if (textureMem.native != IntPtr.Zero)
                    {
                         SceneBuilder_DeleteTexture(textureMem.native);
                         textureMem.native = IntPtr.Zero;
                    }
               }

               if( !ReferenceEquals(sharedFileStream, null) )
               {
                    try
                    {
                         sharedFileName = null;
                         sharedFileStream.Close();
                         sharedFileStream = null;
                    }
                    catch { }
               }
               if( !ReferenceEquals(storage, null) )
               { 
                    storage.Close();
                    storage = null;
               }
          }catch { }
          // end release
          lock (thread_guard_lock)
          {
               thread_guard--;
          }
          thread = null;
     }

     private void threadStart()
     {
          thread = new Thread(threadLoop);
          lock (thread_guard_lock)
          {
               thread_guard++;
          }
          threadRun = true;
          thread.IsBackground = true;
          thread.Start();
     }

     private void threadStop()
     {
          if (threadRun)
          {
               threadRun = false;
               while (thread != null)
                    Thread.Sleep(10);
          }

          strategy = Strategy.StreamTextures | Strategy.StreamLightMaps | Strategy.StreamFrustum;

          if (visibleMap != null)
          {
               HashMapExt.IEntry entry = visibleMap.nextEntryNoCheck(null);
               while (entry != null)
               {
                    object obj = entry.getKey();
                    entry = visibleMap.nextEntryNoCheck(entry);
                    if (obj is ObjectMem)
                    {
                         ObjectMem obj1 = (ObjectMem)obj;
                         obj1.requestLod = -1;
                         obj1.Update(this);
                    }
               }
          }
          if ( sceneDef != null)
          {
               deleteSkyBox(sceneDef.environment.skyBoxTextures_index); // причина утечки памяти потоков у SceneLoader'а
          }
          stopSketch();

          if (materials != null)
              foreach (MaterialMem material in materials)
                   material.delete();
          if (colliders != null)
              foreach (ColliderMem collider in colliders)
                   collider.delete();

          sceneDef = null;

          if (visibleMap != null)
          {
               visibleMap.clear();
               visibleMap.freeCachedMem();
          }
          if (priorityList != null)
          {
               priorityList.Clear();
               priorityList.FreePool();
          }
     }

     private bool getSharedFile(SceneBuilder2 SB, int blob_index, int bufSize, out string entryFileName, out long entryFileOffset)
     {
          if (SB.storage.GetEntryFileInfo(SB.getBlobPath(blob_index), out entryFileName, out entryFileOffset))
          {
               if (!String.Equals(entryFileName, SB.sharedFileName, StringComparison.InvariantCultureIgnoreCase))
               {
                    if( !ReferenceEquals(SB.sharedFileStream, null) )
                    {
                         SB.sharedFileStream.Close();
                         SB.sharedFileStream = null;
                    }
                    SB.sharedFileStream = File.Open(entryFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    SB.sharedFileName = entryFileName;
               }
               if (bufSize > 0)
               {
                    if (SB.sharedLoadBuf == null || SB.sharedLoadBuf.Length < bufSize)
                         SB.sharedLoadBuf = new Byte[bufSize];
               }
               return true;
          }
          return false;
     }

#if UNITY_ANDROID
     /*
      * https://issuetracker.unity3d.com/issues/android-application-dot-detachcurrentthread-is-used-instead-of-unity-dot-detachcurrentthread-when-player-exists-abnormally
      */
     [DllImport("SceneBuilderNative")]
     private static extern void SceneBuilder_FixDetachThreadAndroidPlayer431();
     public static void FixDetachThreadAndroidPlayer431()
     {
          SceneBuilder_FixDetachThreadAndroidPlayer431();
     }
#else
     public static void FixDetachThreadAndroidPlayer431() { }
#endif
     public static SceneBuilder2 Instance
     {
          get { return THIS; }
     }
     public bool IsOpened
     {
          get { return !ReferenceEquals(storage, null); }
     }

     public bool IsSceneLoaded { get; private set; }

     public SceneDef GetSceneDef()
     {
          return sceneDef;
     }

	private Material CreateHighlightMaterialForColor(Color color)
	{
			 
		Material tmp = MaterialBuilder.Instance.Build(ralveto.ShaderType.Backlighter);
		tmp.color =  color;
		return tmp;
	}
	
	public int GetLayersObjectCount()
	{
		return objectsColliderList.Count;
	}
	
	public List<ObjectColliderMem> GetAllObjects()
	{
		return objectsColliderList;
	}
	
	public List<ObjectColliderMem> GetLayersObjectList(int type)
	{
          var list = new List<ObjectColliderMem>();
		bool existSemanticTypes = ExistSemanticTypes();
		if (objectsColliderList == null)
			return list;
		if (getLayerTypeOrSemantic == null)
			getLayerTypeOrSemantic = (obj, getTypeAsSemantic) => getTypeAsSemantic ? obj.def.semanticType : (int)obj.def.objectType;

		foreach (ObjectColliderMem obj in objectsColliderList)
		{
			if (obj == null)
				continue;

			if (type == -1 || type == getLayerTypeOrSemantic(obj, existSemanticTypes))
				list.Add(obj);
		}

          return list;
	}
     public int GetObjectIndex(ObjectColliderMem obj)
     {
          if (ReferenceEquals(obj, null) || ReferenceEquals(objectsColliderList, null))
               return -1;
          return objectsColliderList.IndexOf(obj);
     }
     public ObjectColliderMem GetObjectColliderMemByIndex(int indx)
     {
          if (!ReferenceEquals(objectsColliderList, null))
          {
               if (0 <= indx && indx < objectsColliderList.Count)
               {
                    return objectsColliderList[indx];
               }
               return null;
          }
          return null;
     }
     public string GetObjectColliderAuthoringToolId(ObjectColliderMem obj)
     {
          if (ReferenceEquals(sceneProps, null)) return null;
          return sceneProps.GetAuthoringToolId(obj.def);
     }
}

/* Stand-in for the native library StreamVIM (the viewer's mesh, texture, collider and BVH loader, ui/src SceneBuilder2*.cs).
   Plain stand-in: no renderer or native loader here. Every load reports failure or nothing, which SceneBuilder2 handles
   (it falls back to its managed readers or marks the item as an error); the scene itself is still built. */
#include <stdint.h>
#include <stddef.h>

void *SceneBuilder_Collider_New(int verticesCount, void *args, int format) { return NULL; }
void SceneBuilder_Collider_Delete(void *obj) { }
void SceneBuilder_Collider_SetData(void *obj, void *data, uint32_t offset, int lenght) { }
int SceneBuilder_Collider_LoadData(void *obj, intptr_t file, int64_t offset, int lenght) { return 0; }
void SceneBuilder_Collider_UnLoadData(void *obj) { }

float SceneBuilder_Collider_Intersect(void *obj, void *args) { return -1.0f; }
void SceneBuilder_Collider_GetIntersectTriangle(void *obj, void *args) { }
int SceneBuilder_Collider_Nearest(void *obj, void *args) { return 0; }
int SceneBuilder_Collider_GetMesh(void *obj, void *args) { return 0; }

int SceneBuilder_CycleBuf_AllocLodBuf(void *args, void *result) { return 0; }
void SceneBuilder_CycleBuf_FreeLodBuf(void *result) { }
int SceneBuilder_CycleBuf_AllocTextureBuf(int size, void *args) { return 0; }
void SceneBuilder_CycleBuf_FreeTextureBuf(void *args) { }
void SceneBuilder_CycleBuf_Reset(void) { }
void SceneBuilder_CycleBuf_Init(void *args) { }

void *SceneBuilder_FileMap_Map(int indx, intptr_t file, int64_t offset, int64_t lenght, uint32_t *baseOffset) { return NULL; }
void SceneBuilder_FileMap_UnMap(int indx) { }

int SceneBuilder_LoadLod(intptr_t file, int64_t offset, int lenght, void *args, int format) { return 0; }
int SceneBuilder_LoadTexture(intptr_t file, int64_t offset, int lenght, void *args) { return 0; }

/* textures: nothing is queued, so the answer is always EMPTY (0) */
void SceneBuilder_RequestDXTTexture(int indx, void *args) { }
int SceneBuilder_GetAnsferDXTTexture(int *indx, void **native, int *errorCode) { return 0; }
void SceneBuilder_CancelDXTTextures(void) { }
void SceneBuilder_DeleteTexture(void *native) { }
/* DEFAULT (0): no compressed texture format */
int SceneBuilder_GetSupportedTextureFormat(void) { return 0; }

int SceneBuilder_LoadBvhNodes(intptr_t file, int64_t offset, int lenght, void *args) { return 0; }
int SceneBuilder_PtrSize(void) { return (int)sizeof(void *); }
uint64_t SceneBuilder_GetTaskVM(void) { return 0; }

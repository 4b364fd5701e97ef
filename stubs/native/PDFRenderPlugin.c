/* Stand-in for the native library PDFRenderPlugin (the vector sheet renderer, ui/src VectorDocumentProcessor.cs).
   Plain stand-in: no renderer here. The library starts and stops, fonts load, and a document cannot be parsed
   (ErrorWhileProcessing), which VectorDocumentProcessor reports as a failed parse; calls that need a parsed document fail. */
#include <stdint.h>
#include <stddef.h>

enum { Success = 0, ErrorWhileProcessing = 4 };
enum { Failed = 1 };

typedef int (*GetClockTickFunc)(void);

void *GetRenderEventFunc(void) { return NULL; }
void Lib_DropResult(void) { }
int Lib_Init(int previewWidth, int previewHeight, GetClockTickFunc getclocktickfunc) { return Success; }
int Lib_Deinit(void) { return Success; }
int Lib_Render(void *handle, int x, int y, float zoom, int rotation, void *texptr, int width, int height, int flags, int *done) { *done = 1; return Failed; }
int Lib_GetPageExtents(void *handle, float *width, float *height) { return Failed; }
int Lib_OpenPage(void *handle, int pageNumber, void **pageHandle) { return Failed; }
int Lib_ClosePage(void *handle) { return Success; }
int Lib_CloseDocument(void *handle) { return Success; }
int Lib_ClearMarkup(void *handle) { return Success; }
int Lib_CreateMarkup(int markupType, void **handle) { return Failed; }
int Lib_ClearAllMarkups(void) { return Success; }
int Lib_ChangeMarkupOrder(void *handle, int pos) { return Success; }
int Lib_RenderMarkups(int left, int top, int w, int h, void *texptr, int texwidth, int texheight) { return Failed; }
int Lib_OpenMarkupPage(float ratio) { return Failed; }
int Lib_ContinueRender(int *done) { *done = 1; return Success; }
int Lib_Parse(void *pathStringPtr, int length, void **handle, int *pagesCount) { *handle = NULL; *pagesCount = 0; return ErrorWhileProcessing; }
int Lib_RenderPreviewAndOCR(void *handle, int rotation, void *thumbPathStringPtr, void *previewOCRpathStringPtr, void *sheetNameStringPtr) { return Failed; }
int Lib_RenderFullViewToImage(void *handle, int width, int height, int rotation, void *destinationPtr, int *length) { *length = 0; return Failed; }
int Lib_UpdateMarkup(void *handle, void *markupData) { return Failed; }
int Lib_GetTextExtents(void *markupData, float *width, float *height) { *width = 0; *height = 0; return ErrorWhileProcessing; }
int Lib_LoadFont(void *dataPtr) { return Success; }
int Lib_LoadFontFromFile(void *fileNameStrPtr) { return Success; }

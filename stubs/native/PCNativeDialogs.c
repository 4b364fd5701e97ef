/* Stand-in for the native library PCNativeDialogs (the system file, folder, save and colour dialogs, 004_ui/src NativeDialogs.cs).
   Plain stand-in: no windowing system here. Each dialog closes at once as cancelled: it calls its callback with state false. */
#include <stdint.h>
#include <stddef.h>

typedef uint16_t wchar16; /* CharSet.Unicode strings are UTF-16 */

typedef void (*LogCallback)(const wchar16 *message);
typedef void (*FolderSelected)(int state, const wchar16 *folderPath);
typedef void (*ItemSelected)(int fileCount, const wchar16 **filePaths, int state);
typedef void (*ItemSaveSelected)(int state, const wchar16 *path);
typedef void (*VideoSelected)(int state, const wchar16 *folderPath, const wchar16 *quality);
typedef void (*ColorSelected)(int approved, int color);

void SetLogCallback(LogCallback callback) { }

void _openSelectFolderDialog(FolderSelected callback, const wchar16 *parentWindowName, const wchar16 *defaultFolder)
{
	callback(0, NULL);
}

void _openSelectFileDialog(ItemSelected callback, const wchar16 **filterNames, const wchar16 **filterValues, int filterCount,
	int allowMultiSelect, const wchar16 *parentWindowName)
{
	callback(0, NULL, 0);
}

void _openSaveFileDialog(ItemSaveSelected callback, const wchar16 *tempName, const wchar16 *filter, const wchar16 *defaultExtension,
	const wchar16 *parentWindowName)
{
	callback(0, NULL);
}

void _openSaveVideoDialog(VideoSelected callback, const wchar16 *tempName, const wchar16 *filter, int selectedQualityID,
	const wchar16 *parentWindowName, const wchar16 *selectedExtension, const wchar16 **quality, int qualityCount)
{
	callback(0, NULL, NULL);
}

void _openSystemColorPicker(ColorSelected callback, const wchar16 *parentWindowName)
{
	callback(0, 0);
}

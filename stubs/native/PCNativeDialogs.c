/* Stand-in for the native library PCNativeDialogs (the system file, folder, save and colour dialogs, ui/src NativeDialogs.cs).
   Plain stand-in: no windowing system here. Each file, folder, save or video dialog closes at once with the path named by the
   environment variable EVVIREL_DIALOG_PATH (as if the user had picked it), or as cancelled (state false) when it is unset or
   empty. The colour picker always answers cancelled. */
#include <stdint.h>
#include <stddef.h>
#include <stdlib.h>

typedef uint16_t wchar16; /* CharSet.Unicode strings are UTF-16 */

typedef void (*LogCallback)(const wchar16 *message);
typedef void (*FolderSelected)(int state, const wchar16 *folderPath);
typedef void (*ItemSelected)(int fileCount, const wchar16 **filePaths, int state);
typedef void (*ItemSaveSelected)(int state, const wchar16 *path);
typedef void (*VideoSelected)(int state, const wchar16 *folderPath, const wchar16 *quality);
typedef void (*ColorSelected)(int approved, int color);

static wchar16 chosen[4096];

/* The chosen path as UTF-16 (decoded from the variable's UTF-8), or NULL when no path is set. */
static const wchar16 *ChosenPath(void)
{
	const unsigned char *s = (const unsigned char *)getenv("EVVIREL_DIALOG_PATH");
	size_t n = 0;
	if (s == NULL || *s == 0)
		return NULL;
	while (*s && n + 2 < sizeof chosen / sizeof chosen[0]) {
		uint32_t c = *s++;
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (more)
			c &= 0x3F >> more;
		for (; more > 0 && (*s & 0xC0) == 0x80; more--)
			c = (c << 6) | (*s++ & 0x3F);
		if (c >= 0x10000) {
			c -= 0x10000;
			chosen[n++] = (wchar16)(0xD800 | (c >> 10));
			c = 0xDC00 | (c & 0x3FF);
		}
		chosen[n++] = (wchar16)c;
	}
	chosen[n] = 0;
	return chosen;
}

void SetLogCallback(LogCallback callback) { }

void _openSelectFolderDialog(FolderSelected callback, const wchar16 *parentWindowName, const wchar16 *defaultFolder)
{
	const wchar16 *path = ChosenPath();
	callback(path != NULL, path);
}

void _openSelectFileDialog(ItemSelected callback, const wchar16 **filterNames, const wchar16 **filterValues, int filterCount,
	int allowMultiSelect, const wchar16 *parentWindowName)
{
	const wchar16 *path = ChosenPath();
	callback(path != NULL, path != NULL ? &path : NULL, path != NULL);
}

void _openSaveFileDialog(ItemSaveSelected callback, const wchar16 *tempName, const wchar16 *filter, const wchar16 *defaultExtension,
	const wchar16 *parentWindowName)
{
	const wchar16 *path = ChosenPath();
	callback(path != NULL, path);
}

void _openSaveVideoDialog(VideoSelected callback, const wchar16 *tempName, const wchar16 *filter, int selectedQualityID,
	const wchar16 *parentWindowName, const wchar16 *selectedExtension, const wchar16 **quality, int qualityCount)
{
	const wchar16 *path = ChosenPath();
	callback(path != NULL, path, path != NULL && selectedQualityID >= 0 && selectedQualityID < qualityCount ? quality[selectedQualityID] : NULL);
}

void _openSystemColorPicker(ColorSelected callback, const wchar16 *parentWindowName)
{
	callback(0, 0);
}

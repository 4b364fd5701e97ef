/*
 * Drives a native rendering plugin from one background worker thread and shares its results with
 * the main thread. Native calls go into a priority-ordered task list that the worker drains one at
 * a time, and each task's completion callback is posted to the main thread through
 * MainThreadActions. Parsed documents live in parsedDocs, are counted per requester, and have
 * their pages opened on demand. Render tasks draw into native texture pointers and then raise a
 * ready bit. The CheckRenderUpdate coroutine waits for that bit, fires the plugin's render event,
 * and releases finishedRenderEvent so the next render may start. Open must run before any task is
 * accepted, and Close discards pending work and stops the worker.
 */
using System;
using System.Runtime.InteropServices;
using amazon.lib;
using aux;
using ICSharpCode.SharpZipLib.Zip;
using UnityEngine;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;


using System.Collections;
using VDPResolution = ResolutionChange;
using Vector2 = UnityEngine.Vector2;
using DocPageCache = System.Collections.Generic.Dictionary<string, VectorDocumentData>;
using static ralveto.Project;
using vim;
using System.Linq;
using ralveto;
using ralveto.db;
using FileStream = System.IO.FileStream;


#pragma warning disable 0618

/// <summary>
/// Shared processor reached lazily through Instance. Every public Async* method only queues work,
/// so results arrive later through callbacks or enumerator progress values.
/// </summary>
public sealed class VectorDocumentProcessor
{
    /// <summary>
    /// Library name used by every DllImport below; the runtime maps it to the platform's native
    /// library file.
    /// </summary>
    const string PDFRenderPlugin = "PDFRenderPlugin";

    #region DllImport
    [DllImport(PDFRenderPlugin)]
	static extern IntPtr GetRenderEventFunc();

    /// <summary>
    /// Thumbnail size handed to Lib_Init as the preview width and height when the worker thread
    /// starts.
    /// </summary>
    static int SheetThumbWidth = 224;
    static int SheetThumbHeight = 175;

    [DllImport(PDFRenderPlugin)]
    static extern void Lib_DropResult();

    /// <summary>
    /// Signature of the clock callback given to Lib_Init. The delegate is kept in the static
    /// clockTickDelegate so it stays reachable while native code may call it.
    /// </summary>
    delegate int GetClockTickDelegate();

    [DllImport(PDFRenderPlugin)] 
	static extern int Lib_Init(int previewWidth, int previewHeight, GetClockTickDelegate getclocktickfunc);

	[DllImport(PDFRenderPlugin)] 
	static extern int Lib_Deinit();

	[DllImport(PDFRenderPlugin)] 
	static extern int Lib_Render(IntPtr handle, int x, int y, float zoom, int rotation, /*Texture2D.nativeTexturePtr*/ IntPtr texptr, int width, int height, int flags, [In, Out] ref bool done);

	[DllImport(PDFRenderPlugin)]
	static extern int Lib_GetPageExtents (IntPtr handle, [In, Out] ref float width, [In,Out] ref float height);

	[DllImport(PDFRenderPlugin)]
	static extern int Lib_OpenPage(IntPtr handle, int pageNumber, [In, Out] ref IntPtr pageHandle);
	
	[DllImport(PDFRenderPlugin)]
	static extern int Lib_ClosePage(IntPtr handle);

	[DllImport(PDFRenderPlugin)]
	static extern int Lib_CloseDocument(IntPtr handle);

	[DllImport(PDFRenderPlugin)]
	static extern int Lib_ClearMarkup(IntPtr handle);

	[DllImport(PDFRenderPlugin)]
	static extern int Lib_CreateMarkup(int markupType, [In, Out] ref IntPtr handle);

	[DllImport(PDFRenderPlugin)]
	static extern int Lib_ClearAllMarkups();

	[DllImport(PDFRenderPlugin)]
	static extern int Lib_ChangeMarkupOrder(IntPtr handle, int pos);

	[DllImport(PDFRenderPlugin)]
	static extern int Lib_RenderMarkups(int left, int top, int w, int h, /*Texture2D.nativeTexturePtr*/ IntPtr texptr, int texwidth, int texheight);

	[DllImport(PDFRenderPlugin)]
	static extern int Lib_OpenMarkupPage(float ratio);

    [DllImport(PDFRenderPlugin)]
    static extern int Lib_ContinueRender([In, Out] ref bool done);

    [DllImport(PDFRenderPlugin)]
    static extern int Lib_Parse(IntPtr pathStringPtr, int length, [In, Out] ref IntPtr handle, [In, Out] ref int pagesCount);

    /// <summary>
    /// Writes thumbnail and preview images to the given paths and fills a caller-supplied buffer
    /// with a zero-terminated sheet name.
    /// </summary>
    [DllImport(PDFRenderPlugin)]
    static extern int Lib_RenderPreviewAndOCR(IntPtr handle, int rotation, IntPtr thumbPathStringPtr, IntPtr previewOCRpathStringPtr, IntPtr sheetNameStringPtr);
    [DllImport(PDFRenderPlugin)]
    static extern int Lib_RenderFullViewToImage(IntPtr handle, int width, int height, int rotation, IntPtr destinationPtr, [In, Out] ref int length);

    [DllImport(PDFRenderPlugin)]
    static extern int Lib_UpdateMarkup(IntPtr handle, IntPtr markupData);


	[DllImport(PDFRenderPlugin)]
	static extern int Lib_GetTextExtents(IntPtr markupData, [In, Out] ref float width, [In, Out] ref float height);

	[DllImport(PDFRenderPlugin)]
	static extern int Lib_LoadFont(IntPtr dataPtr);

	[DllImport(PDFRenderPlugin)]
	static extern int Lib_LoadFontFromFile(IntPtr fileNameStrPtr);
	#endregion

	/// <summary>
	/// Backing field for Instance; CloseInstance and Close reset it to null, and threadAddTask
	/// rejects work while it is null.
	/// </summary>
	static VectorDocumentProcessor _instance = null;
	public static VectorDocumentProcessor Instance
	{
		get { return _instance ?? (_instance = new VectorDocumentProcessor()); }
	}

	/// <summary>
	/// Sizes both shared textures to the current screen. It then hooks resolution and UI DPI
	/// changes to CheckResized, which only starts a 0.2 s debounce; the textures are re-acquired on
	/// a later CheckResized call.
	/// </summary>
	public VectorDocumentProcessor()
	{
		GetRenderEventFunc();
		markupsFontsPath = Platform.StreamingAssetsPathStatic;
		AcquireTextures();

		// Resolution events only restart the debounce countdown in CheckResized, so a burst of
		// changes causes one texture re-acquire.
		Events.Subscribe<VDPResolution>((r) =>
		{
			CheckResized();
		});

		RetinaSupport.OnUiDPIScaleWasChanged += () => { CheckResized(); };
	}

	/// <summary>
	/// Keeps a set of markup managers keyed by Unity instance ID, ignoring duplicate enables.
	/// shouldRenderDocWithMarkup stays true while at least one manager is active.
	/// AsyncRenderDocument reads that flag to choose the combined document-plus-markup path.
	/// </summary>
	public void SetMarkupsActive(MonoBehaviour manager, bool enabled)
	{
		int id = manager.GetInstanceID();
		if (enabled)
		{
			if (!activeMarkupManagers.Contains(id))
			{
				activeMarkupManagers.Add(id);
			}
		}
		else
		{
			activeMarkupManagers.Remove(id);
		}

		// The flag is written under readyLock because AsyncRenderDocument reads it alongside the
		// ready bits.
		lock (readyLock)
		{
			if (activeMarkupManagers.Count > 0)
			{
				shouldRenderDocWithMarkup = true;
			}
			else
			{
				shouldRenderDocWithMarkup = false;
			}
		}
	}

	/// <summary>
	/// Close also clears _instance; the extra assignment here covers the path where the instance
	/// was created but Close reset nothing else.
	/// </summary>
	public static void CloseInstance()
	{
		if (_instance != null)
		{
            _instance.Close();
			_instance = null;
		}
	}

	// Texture Management
	public void RequestTexture(Action<Texture2D> callback)
	{
    }

	
	/// <summary>
	/// Creates a BGRA32 texture with no mipmaps and linear color. Apply(false, true) uploads it and
	/// drops the CPU-side copy, because the plugin writes to it only through its native pointer.
	/// </summary>
	public Texture2D AcquireNewTexture(int width, int height)
	{
		var ret = new Texture2D(width, height, TextureFormat.BGRA32, false, true);
		ret.Apply(false, true); // force immediate texture uploading
		return ret;
	}

	/// <summary>
	/// Full-viewport textures shared by all document and markup rendering; AcquireTexture replaces
	/// them whenever the viewport size changes.
	/// </summary>
	Texture2D textureDoc = null;
	Texture2D textureMarkup = null;

    public Texture2D AcquireDocumentTexture()
	{
		return AcquireTexture(ref textureDoc);
	}

	public Texture2D AcquireMarkupTexture()
	{
		return AcquireTexture(ref textureMarkup);
	}

    /// <summary>
    /// When the cached texture no longer matches the viewport, it goes to CancelRender instead of
    /// being destroyed at once. Queued tasks for it then skip drawing, and DestroyCanceledTextures
    /// frees it on the main thread. Example: viewport 1920x1080 and cached 1280x720, so the old one
    /// is canceled and a new 1920x1080 texture is returned.
    /// </summary>
    private Texture2D AcquireTexture(ref Texture2D texture)
	{
		int width = ViewportWidth;
		int height = ViewportHeight;

		if (texture != null && (texture.width != width || texture.height != height))
		{
			CancelRender(texture);
			texture = null;
		}

		if (texture == null)
			texture = AcquireNewTexture(width, height);

		return texture;
	}

    public void GetRenderAreaExtents(Texture texture, out int width, out int height)
	{
        GetRenderAreaExtents(texture.width, texture.height, out width, out height);
	}

	/// <summary>
	/// The render area is currently the whole texture, so the size passes through unchanged.
	/// </summary>
	public void GetRenderAreaExtents(int texWidth, int texHeight, out int width, out int height)
	{
		width = texWidth;
		height = texHeight;
	}

    /// <summary>
    /// The path bytes carry no terminator, so their length is passed explicitly; handle is zeroed
    /// before the call. Only OpenResultCode.Success counts as parsed. Callers check the page count
    /// themselves.
    /// </summary>
    internal bool DoParse(string path, ref IntPtr handle, ref int pagesCount)
    {
        var strData = new ByteArrayArg() { buf = Encoding.UTF8.GetBytes(path) };
        handle = IntPtr.Zero;
        OpenResultCode res;
        GCHandle iconBuf = GCHandle.Alloc(strData, GCHandleType.Pinned);
        res = (OpenResultCode)Lib_Parse(iconBuf.AddrOfPinnedObject(), strData.buf.Length, ref handle, ref pagesCount);
        iconBuf.Free();

        return res == OpenResultCode.Success;
    }

	/// <summary>
	/// A nonzero native code becomes an exception. On the worker this is caught by the task's own
	/// try block or by threadStep, and in the latter case the task's callback is skipped.
	/// </summary>
	internal void DoOpenPage(IntPtr handle, int pageIdx, ref IntPtr pageHandle)
	{
		var err = Lib_OpenPage(handle, pageIdx, ref pageHandle);
		if (err != 0)
			throw new Exception("Error occurred during open page");
	}

	internal void DoGetPageExtents(IntPtr handle, ref Vector2 extents)
	{
		float x = 0; float y = 0;
		var err = Lib_GetPageExtents(handle, ref x, ref y);
		if (err != 0)
			throw new Exception("Error occurred during get page extents");
		extents.x = x;
		extents.y = y;
	}

    /// <summary>
    /// Bit values combined in DoRender and passed to Lib_Render as a plain int.
    /// </summary>
    [Flags]
    enum RenderFlags
	{
        None = 0,
		Flip = 1,
		ForceRedraw = 2,
        Incremental = 4,
	}

    /// <summary>
    /// Offsets are truncated toward zero before the native call. Example: flip and incremental set
    /// give flags 1 | 4 = 5, and an offset of (10.9, -3.7) is sent as (10, -3).
    /// </summary>
    private void DoRender(IntPtr handle, Vector2 offset, float zoom, int rotation, IntPtr textureptr, int width, int height, bool flip, bool forceRedrawFullView, bool incremental, ref bool done)
	{
        var flags = RenderFlags.None;
		if (flip) flags |= RenderFlags.Flip;
		if (forceRedrawFullView) flags |= RenderFlags.ForceRedraw;
        if (incremental) flags |= RenderFlags.Incremental;

		var err = Lib_Render(handle, (int)offset.x, (int)offset.y, zoom, rotation, textureptr, width, height, (int)flags, ref done);
		if (err != 0)
			throw new Exception("Error occurred during render");
	}

    /// <summary>
    /// Runs on the worker inside RenderPreviewAndOCR. Error code 2 is reported as a PNG write
    /// failure and any other nonzero code as a general failure. The sheet name is read back from a
    /// fixed 256-byte buffer.
    /// </summary>
    private void DoRenderPreviewAndOCR(IntPtr handle, int rotation, string thumbPath, string ocrPreviewPath, out string sheetName)
    {
        ByteArrayArg dataThumbPath = new ByteArrayArg() { buf = Encoding.UTF8.GetBytes(thumbPath)},
            dataOcrPreviewpath = new ByteArrayArg() { buf = Encoding.UTF8.GetBytes(ocrPreviewPath) },
            dataSheetName = new ByteArrayArg() { buf = new byte[256] };
            

        GCHandle dataThumbPathHandle = GCHandle.Alloc(dataThumbPath, GCHandleType.Pinned);
        GCHandle dataOcrPreviewpathHandle = GCHandle.Alloc(dataOcrPreviewpath, GCHandleType.Pinned);
        GCHandle dataSheetNameHandle = GCHandle.Alloc(dataSheetName, GCHandleType.Pinned);

        IntPtr pathPtr = dataThumbPathHandle.AddrOfPinnedObject();
        IntPtr ocrPathPtr = dataOcrPreviewpathHandle.AddrOfPinnedObject();
        IntPtr outSheetNamePtr = dataSheetNameHandle.AddrOfPinnedObject();
        var err = Lib_RenderPreviewAndOCR(handle, rotation, pathPtr, ocrPathPtr, outSheetNamePtr);

        if (err != 0)
        {
            if (err == 2)
            {
                throw new Exception("Error occurred during render preview: can't write png");
            }
            else
            {
                throw new Exception("Error occurred during render preview");
            }
        }

        // The sheet name ends at the first zero byte, or covers all 256 bytes if there is none.
        // Example: bytes 'A','1',0,... give length 2 and the name "A1".
        int sheetNameLength = 0;
        for (int i=0, len = dataSheetName.buf.Length; i < len; i++)
        {
            if (dataSheetName.buf[i] == 0)
            {
                break;
            }

            sheetNameLength++;
        }

        sheetName = Encoding.UTF8.GetString(dataSheetName.buf, 0, sheetNameLength);

        dataThumbPathHandle.Free();
        dataOcrPreviewpathHandle.Free();
        dataSheetNameHandle.Free();
    }
    /// <summary>
    /// The caller sizes buffer at width*height*4 bytes (see SheetFullViewRenderer.Step), and length
    /// receives the byte count the native side reports. The wrapper's array reference is cleared
    /// before the pin is released.
    /// </summary>
    internal void DoRenderFullViewToImage(IntPtr handle, int width, int height, int rotation, byte[] buffer, ref int length)
    {
        var dataBuffer = new ByteArrayArg() { buf = buffer };
        GCHandle bufHandle = GCHandle.Alloc(dataBuffer, GCHandleType.Pinned);
        IntPtr ptr = bufHandle.AddrOfPinnedObject();
        
        var err = Lib_RenderFullViewToImage(handle, width, height, rotation, ptr, ref length);
        dataBuffer.buf = null;
        bufHandle.Free();

        if (err != 0)
        {
            if (err == 2)
            {
                throw new Exception("Error occurred during full view render: can't write png");
            }
            else
            {
                throw new Exception("Error occurred during full view render");
            }
        }
    }

    private string DoTrace(IntPtr handle, int page, Vector2 pos)
	{
        return null;
	}

	private void DoChangeSelection(IntPtr handle, List<KeyValuePair<string, bool>> selection)
	{
	}

	/// <summary>
	/// Callers close every page handle of a document before this call (see CloseDocument).
	/// </summary>
	internal void DoCloseDocument(IntPtr handle)
	{
		var err = Lib_CloseDocument(handle);
		if (err != 0)
			throw new Exception("VectorDocumentProcessor: Error occurred during close document");
	}

	private void DoClosePage(IntPtr handle)
	{
		var err = Lib_ClosePage(handle);
		if (err != 0)
			throw new Exception("Error occurred during close page");
	}

	internal void DoClearMarkup(IntPtr handle)
	{
		var err = Lib_ClearMarkup(handle);
		if (err != 0)
			throw new Exception("Error occurred during clear markup");
	}

	internal void DoClearAllMarkups()
	{
		var err = Lib_ClearAllMarkups();
		if (err != 0)
			throw new Exception("Error occurred during clear all markups");
	}

	/// <summary>
	/// The enum value is cast to int, so EMarkupType's numbering must match the plugin's markup
	/// type codes.
	/// </summary>
	internal void DoCreateMarkup(EMarkupType markupType, ref IntPtr handle)
	{
		var err = Lib_CreateMarkup((int)markupType, ref handle);
		if (err != 0)
			throw new Exception("Error occurred during create markup");
	}

	/// <summary>
	/// GCHandle.Alloc boxes a copy of the struct, so the native side reads a snapshot and nothing
	/// it writes flows back into data.
	/// </summary>
	internal void DoUpdateMarkup(IntPtr handle, ref MarkupData data)
	{
		GCHandle iconBuf = GCHandle.Alloc(data, GCHandleType.Pinned);

		var err = Lib_UpdateMarkup(handle, iconBuf.AddrOfPinnedObject());

		iconBuf.Free();

		if (err != 0)
			throw new Exception("Error occurred during update markup");
	}

	/// <summary>
	/// The native return code is ignored here, unlike the other wrappers.
	/// </summary>
	internal void DoChangeLayer(IntPtr handle, int pos)
	{
		Lib_ChangeMarkupOrder(handle, pos);
	}

	/// <summary>
	/// Rounds to the nearest integer, whereas DoRender truncates. Math.Round uses banker's
	/// rounding, so 2.5 becomes 2 and 3.5 becomes 4.
	/// </summary>
	internal void DoRenderMarkups(Vector2 offset, Vector2 size, IntPtr texptr, int texwidth, int texheight)
	{
		var err = Lib_RenderMarkups((int)Math.Round(offset.x), (int)Math.Round(offset.y), (int)Math.Round(size.x), (int)Math.Round(size.y), texptr, texwidth, texheight);
		if (err != 0)
			throw new Exception("Error occurred during render markups");
	}

	/// <summary>
	/// ratio is height over width of the markup area, computed in RenderMarkups.
	/// </summary>
	internal void DoOpenMarkupPage(float ratio)
	{
		var err = Lib_OpenMarkupPage(ratio);
		if (err != 0)
			throw new Exception("Error occurred during open markup page");
	}

	internal void DoLoadFontFromFile(string path)
    {
        var data = new ByteArrayArg() { buf = System.Text.Encoding.UTF8.GetBytes(path) };
        GCHandle iconBuf = GCHandle.Alloc(data, GCHandleType.Pinned);
        IntPtr ptr = iconBuf.AddrOfPinnedObject();
        int err = Lib_LoadFontFromFile(ptr);
        iconBuf.Free();

        if (err != 0)
            throw new Exception("Error occurred during load font from file");
    }

	/// <summary>
	/// On Android the font bytes are read through WWW and passed here, because the streaming-assets
	/// path cannot be handed to the plugin as a file.
	/// </summary>
	internal void DoLoadFont(byte[] data)
	{
        var buf = new ByteArrayArg() { buf = data };
        GCHandle iconBuf = GCHandle.Alloc(buf, GCHandleType.Pinned);
        IntPtr ptr = iconBuf.AddrOfPinnedObject();
        int err = Lib_LoadFont(ptr);
        iconBuf.Free();

        if (err != 0)
            throw new Exception("Error occurred during load font");
    }

	/// <summary>
	/// Codes 0 and 1 both count as success, and only codes above 1 throw. width and height are ref
	/// parameters, so the measured extents reach the caller directly, unlike data.
	/// </summary>
	internal void DoGetTextExtents(ref MarkupData data, ref float width, ref float height)
    {
        GCHandle iconBuf = GCHandle.Alloc(data, GCHandleType.Pinned);

        int err = Lib_GetTextExtents(iconBuf.AddrOfPinnedObject(), ref width, ref height);

        iconBuf.Free();

        if (err > 1)
            throw new Exception("Error occurred during DoGetTextHeight");
    }

	/// <summary>
	/// The native return code is ignored, and only done reports whether the incremental render has
	/// finished.
	/// </summary>
	internal void DoContinueRender(ref bool done)
	{
		Lib_ContinueRender(ref done);
	}

    /// <summary>
    /// Queues the two bundled fonts for loading on the worker. On Android it busy-waits on the
    /// calling thread until WWW has read each file. The tasks go straight into tasksList, because
    /// Open calls this before bLibInitialized is set and threadAddTask would drop them. No wake
    /// signal is sent, so they run when the worker next scans the list.
    /// </summary>
    void LoadDefaultFonts()
    {
        Action<string> LoadFontFile = (file_name) => {
            try { 
                byte[] data = null;
                if (Application.platform == RuntimePlatform.Android)
                {
                    using (var www = new WWW(file_name))
                    {
                        while (!www.isDone) ;
                        data = www.bytes;
                    }

                    lock (tasksList)
                    {
                        tasksList.AddLast(new Task(() => { DoLoadFont(data); }));
                    }
                }
                else
                {
                    lock (tasksList)
                    {
                        tasksList.AddLast(new Task(() => { DoLoadFontFromFile(file_name); }));
                    }
                }
            }
            catch (System.Exception e)
            {
                // Only failures while reading the file or queuing the task land here; native load
                // errors surface later on the worker.
                Log.Write(e.ToString());
            }
        };
        LoadFontFile(Path.Combine(markupsFontsPath, "NotoSansUI-Regular.ttf"));
        LoadFontFile(Path.Combine(markupsFontsPath, "NotoSansCJK-Regular.ttc"));
    }

	public void AsyncLoadFont(string fileName)
	{
		threadAddTask(() =>{ 
			DoLoadFontFromFile(fileName);
		});
	}

    /// <summary>
    /// Runs on the worker. It gets two temporary file paths from ZipConstants.GetTempFileName for
    /// the thumbnail and OCR preview. It then opens the page, records its extents and the DWF
    /// subtype flag, renders both images, and closes the page. Any native error throws before the
    /// page is closed.
    /// </summary>
    void RenderPreviewAndOCR(IntPtr handle, string path, int pageIdx, int rotation, VectorDocumentSheetPreviewDesc result)
    {
        string fileName = ZipConstants.GetTempFileName();
        result.thumbPath = Path.Combine(Path.GetTempPath(), fileName);

        fileName = ZipConstants.GetTempFileName();
        result.previewOCRpath = Path.Combine(Path.GetTempPath(), fileName);

        IntPtr pageHandle = IntPtr.Zero;
        DoOpenPage(handle, pageIdx, ref pageHandle);

        Vector2 extents = Vector2.zero;
        DoGetPageExtents(pageHandle, ref extents);
        result.extents = extents;

        result.isDWF = Sheet.SubType(path) == DocumentContentSubType.DWF;

        DoRenderPreviewAndOCR(pageHandle, rotation, result.thumbPath, result.previewOCRpath, out result.sheetNameOCR);
        DoClosePage(pageHandle);
    }
    

    /// <summary>
    /// Main-thread enumerator that yields progress from 0 to 1 while the worker parses each path
    /// and renders previews for every page. The caller must keep advancing it. An empty list
    /// reports success = false at once. Example: with 4 paths each document is worth 0.25, so a
    /// 5-page document adds 0.05 per page.
    /// </summary>
    public IEnumerable<float> AsyncGetDocumentListDescriptions(List<string> paths, Action<VectorDocumentDescResult> callback, Func<bool> breakProcessAct)
    {
        VectorDocumentDescResult result = new VectorDocumentDescResult();
        if (paths.Count == 0)
        {
            result.success = false;
            callback(result);
            yield break;
        }

        var pagesCounter = new List<VectorDocumentDesc>(paths.Count);

        result.docsDesc = pagesCounter;
        float progress = 0;
        float progressDeltaPerDoc = 1.0f / paths.Count;

        bool bBreak = false;
        foreach (var path in paths)
        {
            bool resParse = false;
            IntPtr handle = IntPtr.Zero;
            int pagesCount = 0;
            bool finished = false;
            // The flags set inside the lambda are captured locals shared with the worker, and the
            // loop below polls finished once per MoveNext.
            threadAddTask(() =>
            {
                resParse = DoParse(path, ref handle, ref pagesCount);
                // A document that parses but reports zero pages is treated as a parse failure.
                resParse &= pagesCount > 0;
                finished = true;
            });

            while (!finished)
            {
                yield return progress;
            }

            bBreak = breakProcessAct();
            if (!bBreak)
            {
                if (resParse)
                {
                    VectorDocumentDesc ddata = new VectorDocumentDesc();
                    ddata.pagesCount = pagesCount;
                    finished = false;

                    threadAddTask(() =>
                    {
                        try
                        {
                            // Spreads this document's share of progress evenly across its pages.
                            float deltPerPage = progressDeltaPerDoc / ddata.pagesCount;
                            for (int i = 0; i < ddata.pagesCount; i++)
                            {
                                // breakProcessAct is called here on the worker thread, so it must
                                // be safe to call from there.
                                bBreak = breakProcessAct();
                                if (breakProcessAct()) break;

                                VectorDocumentSheetPreviewDesc desc = new VectorDocumentSheetPreviewDesc();
                                RenderPreviewAndOCR(handle, path, i, 0, desc);
                                ddata.previewDescs.Add(desc);
                                progress += deltPerPage;
                            }

                            // The description is added only after every page rendered. An
                            // exception skips the add, so a failing document contributes nothing
                            // to docsDesc.
                            pagesCounter.Add(ddata);
                        }
                        catch (Exception e)
                        {
                            var msg = string.Format("AsyncGetDocumentListDescriptions: {0}", e.ToString());
                            System.Console.WriteLine(msg);

                            UnityDispatcher.BeginInvoke(() =>
                            {
                                DebugConsole.Log(msg);
                            });
                        }
                        finally
                        {
                            finished = true;
                        }
                    });
                    while (!finished)
                    {
                        yield return progress;
                    }
                }
                else
                {
                    // An unparsable file still contributes an empty description.
                    VectorDocumentDesc ddata = new VectorDocumentDesc();
                    pagesCounter.Add(ddata);
                }
            }

            // A successfully parsed document is closed even when a break was requested.
            if (resParse)
            {
                threadAddTask(() =>
                {
                    DoCloseDocument(handle);
                });
            }

            bBreak = bBreak || breakProcessAct();
            if (bBreak) break;
        }

        // Reports 1.0 once before the callback, so the result is delivered on the MoveNext after
        // the final progress value.
        yield return 1.0f;

        result.success = !bBreak;
        callback(result);
    }

    /// <summary>
    /// Parses the file, renders one page with the given rotation, then closes the document, all on
    /// the worker. The callback runs on the main thread with whatever was filled in, default fields
    /// included if parsing failed. It never runs if the processor is not open or if the close
    /// throws.
    /// </summary>
    public void AsyncGetSheetPreview(string path, int pageIdx, int rotation, Action<VectorDocumentSheetPreviewDesc> callback)
    {
        VectorDocumentSheetPreviewDesc result = new VectorDocumentSheetPreviewDesc();
        threadAddTask(()=> { // thread function
            IntPtr handle = IntPtr.Zero;
            int pagesCount = 0;
            bool resParse = DoParse(path, ref handle, ref pagesCount);
            if (!resParse)
                return;
            
            try
            {
                RenderPreviewAndOCR(handle, path, pageIdx, rotation, result);
            }
            catch (Exception e)
            {
                Console.WriteLine("AsyncGetSheetPreview: {0}", e.ToString());
            }

            DoCloseDocument(handle);

        }, ()=> { //completion callback
            callback.Invoke(result);
        });
    }

    /// <summary>
    /// Carries one rendered image's size, pixels and reported byte length from the worker task to
    /// its main-thread completion callback.
    /// </summary>
    private sealed class TextureDataArg
    {
		public byte[] buf;
		public int width;
		public int height;
		public int length;
    };

    /// <summary>
    /// Enumerator that downloads each distinct sheet file through
    /// RevisionControl.Prj4_RequestContent one at a time. Each loaded file goes to a
    /// SheetFullViewRenderer, and every iteration steps the renderer once. It yields combined
    /// progress until loading is done or canceled and the renderer is idle.
    /// </summary>
    public IEnumerable<float> AsyncGetFullSheetImages(List<Sheet> sheets, int dpi, int sizeLimit, 
                                                        Action<Sheet, int> onStartedSheet,
                                                        Action<VectorDocumentRenderedSheetDesc> onFinishedSheet,
                                                        Action<Sheet, ResultInfo, Action<int>> onLoadFail,
                                                        Func<bool> breakProcessAct)
    {
        if (sheets.Count == 0)
        {
            DebugConsole.LogWarning("no sheets!");
            yield break;
        }

        // Sheets are grouped by local file path, so each file is requested and parsed once however
        // many sheets it holds.
        Dictionary<string, List<Sheet>> sheetsByDocumentFilenames = new Dictionary<string, List<Sheet>>();
        foreach (var sheet in sheets)
        {
            string filename = sheet.Body.FullLocalPath(ContentSubtype.Sheet);
            List<Sheet> sheetsByFilename;

            if (!sheetsByDocumentFilenames.TryGetValue(filename, out sheetsByFilename))
            {
                sheetsByFilename = new List<Sheet>();
                sheetsByDocumentFilenames.Add(filename, sheetsByFilename);
            }

            sheetsByFilename.Add(sheet);
        }

        float progress = 0;
        float loadProgress = 0;
        // Every file load and every rendered sheet count as one equal step. Example: 3 sheets in 2
        // files give a step of 1/5 = 0.2, and 2 loads plus 3 renders reach 1.0.
        float progressDelta = 1.0f / (sheets.Count + sheetsByDocumentFilenames.Count);

        bool finished = false;
        bool canceled = false;
        bool readyToLoadSheet = true;

        var it = sheetsByDocumentFilenames.GetEnumerator();
        if (!it.MoveNext())
        {
            yield break;
        }

        // Download progress (0 to 1) for the current file is stored in loadProgress and scaled
        // into one step at the yield below.
        ProgressAsync progressAsync = new ProgressAsync((ProgressAsyncInterface pr) => {
            loadProgress = pr.Get();
        }, false);

        // The renderer's per-sheet progress hook adds one step after every sheet, whether or not
        // it succeeded.
        SheetFullViewRenderer renderer = new SheetFullViewRenderer(this, dpi, sizeLimit, onStartedSheet, onFinishedSheet, () => { progress += progressDelta; });

        // Stops the renderer at most once. After that the loop only waits until
        // renderer.IsFinished.
        Action cancelProcess = ()=>
        {
            if (canceled)
                return;

            renderer.Cancel();
            canceled = true;
        };

        // Moves to the next file or marks loading finished, then credits count steps of progress.
        Action<int> succededLoad = (count) =>
        {
            if (!it.MoveNext())
            {
                finished = true;
            }
            else
            {
                readyToLoadSheet = true;
            }

            progress += progressDelta * count;
            loadProgress = 0;
        };

        while ((!canceled && !finished) || !renderer.IsFinished)
        {        
            if (!canceled)
            {
                if (breakProcessAct())
                {
                    cancelProcess();
                }

                if (readyToLoadSheet)
                {
                    readyToLoadSheet = false;

                    // Any sheet of the group gives the shared file path, so the first one is used
                    // for the request and for the failure report.
                    var sheet = it.Current.Value[0];
                    string requestedPath = sheet.Body.FullLocalPath(ContentSubtype.Sheet);
                        
                    Action<ResultInfo, string> onLoad = (res, filePath)=>{
                        if (res.IsOk)
                        {
                            renderer.Enqueue(filePath,sheetsByDocumentFilenames[requestedPath]);
                            succededLoad(1);
                        }
                        else
                        {
                            int sheetsByDocCount = sheetsByDocumentFilenames[requestedPath].Count;

                            // The failure callback's answer chooses the next action: 1 cancels
                            // everything, 2 retries the same file on the next iteration, and any
                            // other value skips it.
                            Action<int> onLoadFail2 = (userRes)=> {
                                if (userRes == 1)
                                {
                                    cancelProcess();
                                }
                                else if (userRes == 2)
                                {
                                    readyToLoadSheet = true;
                                }
                                else
						        {
						            // Skipping credits the failed load plus one step per sheet
						            // that will never render. Example: a file with 3 sheets adds 4
						            // steps.
						            succededLoad(1 + sheetsByDocCount);
						        }
						    };

                            onLoadFail(sheet, res, onLoadFail2 );
                        }
                    };

                    loadProgress = 0;
                    amazon.lib.RevisionControl.Prj4_RequestContent(sheet.Body, ContentSubtype.Sheet, onLoad, progressAsync);
                }

                renderer.Step();
            }

            // Example: step 0.2, accumulated 0.4 and current download half done give 0.5 * 0.2 +
            // 0.4 = 0.5.
            yield return loadProgress * progressDelta + progress;
        }
    }

    /// <summary>
    /// Main-thread state machine advanced by Step. isBusy allows one worker task at a time. It
    /// first parses the next queued file, then renders one sheet per Step, and finally closes the
    /// document through Finish before taking the next file.
    /// </summary>
    private class SheetFullViewRenderer
    {
        readonly Queue<KeyValuePair<string, List<Sheet>>> docQueue = new Queue<KeyValuePair<string, List<Sheet>>>();
        VectorDocumentProcessor processor;
        IntPtr handle = IntPtr.Zero;
        
        Action<Sheet, int> onStartedSheet;
        Action<VectorDocumentRenderedSheetDesc> onFinishedSheet;
        Action doProgress;
        int sheetIdx;

		/// <summary>
		/// Sheets of the document currently open; null means the next Step dequeues a new document.
		/// </summary>
		List<Sheet> sheetCollection;
       
        float scale;
        int sizeLimit;

        bool isBusy;
        /// <summary>
        /// Set by Cancel; after that Enqueue and Step do nothing.
        /// </summary>
        bool stopped = false;
        bool documentIsBeingProcessed = false;
        int totalSheets = 0;

        public SheetFullViewRenderer(VectorDocumentProcessor processor, int dpi, int sizeLimit, Action<Sheet, int> onStartedSheet, Action<VectorDocumentRenderedSheetDesc> onFinishedSheet, Action doProgress)
        {
            this.processor = processor;
            this.onStartedSheet = onStartedSheet;
            this.onFinishedSheet = onFinishedSheet;
            this.doProgress = doProgress;
            // Converts from 72 units per inch to the requested DPI. Example: 144 dpi gives 2.0, so
            // a 612 x 792 page extent becomes 1224 x 1584 pixels.
            this.scale = dpi / 72.0f;
            this.sizeLimit = sizeLimit;
        }

        /// <summary>
        /// Clearing sheetCollection makes the next Step take a new document. isBusy stays set until
        /// the worker has closed the handle, so no Step can use it in between.
        /// </summary>
        void Finish()
        {
            sheetCollection = null;
            isBusy = true;
            processor.threadAddTask(() => {
                if (handle != IntPtr.Zero) { 
                    processor.DoCloseDocument(handle);
                    handle = IntPtr.Zero;
                }

                documentIsBeingProcessed = false;
                isBusy = false;
            });
        }

        /// <summary>
        /// True when no document is open or queued. Between Finish and its worker task,
        /// documentIsBeingProcessed is still true.
        /// </summary>
        public bool IsFinished
        {
            get
            {
                return !documentIsBeingProcessed && docQueue.Count == 0;
            }
        }

        public void Cancel()
        {
            docQueue.Clear();
            stopped = true;
            Finish();
        }

        public void Enqueue(string docPath, List<Sheet> sheets)
        {
            if (stopped)
            {
                return;
            }

            docQueue.Enqueue(new KeyValuePair<string, List<Sheet>>(docPath, sheets));
        }

        /// <summary>
        /// Each call does at most one thing: returns while busy or stopped, starts parsing the next
        /// document, closes a finished one, or queues one sheet render.
        /// </summary>
        public void Step()
        {
            if (isBusy || stopped)
            {
                return;
            }

            if (sheetCollection == null)
            {
                if (docQueue.Count == 0)
                {
                    return;
                }

                var docCollection = docQueue.Dequeue();
                sheetCollection = docCollection.Value;
                sheetIdx = 0;
                    
                documentIsBeingProcessed = true;

                string path = docCollection.Key;

                isBusy = true;
                bool res = false;
                // The handle field is assigned on the worker. If parsing fails, Finish drops the
                // whole document, and its sheets are neither reported nor credited with progress.
                processor.threadAddTask(() => { int pagesCount = 0; res = processor.DoParse(path, ref handle, ref pagesCount); },
                () =>
                {
                    if (res == false)
                    { 
                        Finish();
                        return;
                    }
                    isBusy = false;
                });

                return;
            }

            //when all sheets are rendered we close current document and step to next
            if (sheetIdx == sheetCollection.Count)
            {
                // Closing the document also resets documentIsBeingProcessed, which lets IsFinished
                // report true once the queue is empty.
                Finish();
                return;
            }

            var sheet = sheetCollection[sheetIdx];
            sheetIdx++;

            // Counts sheets across all documents; the first sheet started is passed as 1.
            ++totalSheets;
            
            onStartedSheet(sheet, totalSheets);

            isBusy = true;

            TextureDataArg textureData = new TextureDataArg();
            bool failed = false;

            processor.threadAddTask( () => {
              try
              {
                Vector2 docSize = new Vector2();
                IntPtr pageHandle = IntPtr.Zero;
                processor.DoOpenPage(handle, sheet.PageNumber, ref pageHandle);
                processor.DoGetPageExtents(pageHandle, ref docSize);

                // An odd rotation turns the page a quarter turn, so width and height swap.
                // Example: rotation 1 or 3 on a 1224 x 1584 extent gives a 1584 x 1224 image.
                bool rotatedOnRight = (sheet.Rotation & 1) == 1;
                textureData.width = (int)((!rotatedOnRight ? docSize.x : docSize.y) * scale);
                textureData.height = (int)((!rotatedOnRight ? docSize.y : docSize.x) * scale);

                // With a positive sizeLimit the longer side becomes exactly sizeLimit and the
                // aspect is kept, scaling up as well as down. Example: 2000 x 1000 with limit 1024
                // gives 1024 x 512.
                if (sizeLimit > 0)
                {
                    int greater = Math.Max(textureData.width, textureData.height);
                    textureData.width = (int)((((float)textureData.width) / greater) * sizeLimit);
                    textureData.height = (int)((((float)textureData.height) / greater) * sizeLimit);
                }

                // Four bytes per pixel, matching the BGRA layout used for textures here.
                textureData.buf = new byte[textureData.width * textureData.height * 4];
				processor.DoRenderFullViewToImage(pageHandle, textureData.width, textureData.height, sheet.Rotation, textureData.buf, ref textureData.length);

                processor.DoClosePage(pageHandle);
              }
              catch (Exception e)
              {
                  failed = true;
                  Console.WriteLine("SheetFullViewRenderer: {0}", e.ToString());
              }
            },
            ()=>{
                // Runs on the main thread. A failed sheet is not reported, but progress is still
                // credited and the renderer unblocks.
                VectorDocumentRenderedSheetDesc desc = new VectorDocumentRenderedSheetDesc();
                desc.sheet = sheet;
                desc.imageSize = new Vector2(textureData.width, textureData.height);
                desc.pixels = textureData.buf;
                desc.length = textureData.length;
                if (!failed)
                    onFinishedSheet(desc);
                
                doProgress();
                isBusy = false;
            });
        }
    };

    /// <summary>
    /// Clock source handed to the native library; Environment.TickCount is milliseconds since
    /// system start.
    /// </summary>
    private static int GetClockTick()
	{
		return Environment.TickCount;
	}

	#region callbacks

	/// <summary>
	/// Wrapper whose boxed, pinned instance supplies the address passed to native calls that take a
	/// buffer pointer.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 0)]
    private struct ByteArrayArg
	{
		public byte[] buf;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 0)]
    private struct IntArrayArg
	{
		public int[] lengths;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 0)]
    private struct IntPtrArrayArg
	{
		public IntPtr[] ptrs;
    };

	#endregion

	#region markup

	/// <summary>
	/// Values after Line continue implicitly (Rect = 2 up to Pen = 8), and DoCreateMarkup sends
	/// them as ints.
	/// </summary>
	public enum EMarkupType {Unsupported = 0, Line = 1, Rect, Ellipse, Polyline, Poly, Text, TextPointer, Pen};
	// Same values as markup.TextAlignmentEnum.
	public enum ETextAlignment {Left = 0, Center = 1, Right = 2};
#pragma warning restore 0414

	/// <summary>
	/// Passed to native code through a pinned boxed copy. C# structs default to sequential layout,
	/// so field order and types make up what the plugin reads and must match its markup structure.
	/// </summary>
	public struct MarkupData
	{
		public EMarkupType markupType;
		public float left, top, width, height;
		public float rotation;
		public int fillColor;
		public float strokeThinkness;
		public int strokeColor;
		public int strokeType;
		public int startType, endType;
		public float arrowSize;
		public float startX, startY, endX, endY;
		public float calloutX, calloutY;
		public int textColor;
		public int textAlignment;
		public float textSize, textMargins;
		public byte[] textString;
		public float[] points;
	};
	#endregion

    #region DescriptionResults
    /// <summary>
    /// Result codes of Lib_Parse; DoParse accepts only Success.
    /// </summary>
    public enum OpenResultCode
    {
	    Success = 0,
	    InvalidFileName = 1,
	    ErrorWhileOpenFile = 2,
	    ErrorWhileReadFile = 3,
	    ErrorWhileProcessing = 4
    };
    #endregion


    #region Document
    /// <summary>
    /// Work queue guarded by lock(tasksList). The worker always takes the first node, and
    /// threadAddTask decides where new tasks go.
    /// </summary>
    readonly LinkedList<Task> tasksList = new LinkedList<Task>();
    /// <summary>
    /// Unit of worker work. work runs on the worker thread, and callback, if any, is posted to the
    /// main thread after work returns normally.
    /// </summary>
    class Task
    {
        public Action work;
        public Action callback;
        public int priority;
        public Task(Action work, Action callback = null, int priority = 0)
        {
            this.work = work;
            this.callback = callback;
            this.priority = priority;
        }
    }
    Thread thread;
    bool threadRun;

    /// <summary>
    /// Allows one render result at a time. Render tasks WaitOne before drawing, and
    /// CheckRenderUpdate or a failed page lookup Sets it again. Open sets it first so the first
    /// render can proceed. As an AutoResetEvent, each Set releases one waiter.
    /// </summary>
    AutoResetEvent finishedRenderEvent = new AutoResetEvent(false);
    /// <summary>
    /// Wakes the worker when it found the queue empty; threadStop also sets it so the worker can
    /// exit.
    /// </summary>
    AutoResetEvent threadNewTaskEvent = new AutoResetEvent(false);

    /// <summary>
    /// Guards the ready bits, the last-rendered texture IDs and shouldRenderDocWithMarkup, which
    /// are shared between the worker and CheckRenderUpdate.
    /// </summary>
    object readyLock = new object();
    List<CanceledTexture> canceledTextures = new List<CanceledTexture>();
    /// <summary>
    /// Number of queued or running tasks per texture instance ID. A canceled texture's entry is
    /// kept until this falls to zero.
    /// </summary>
    Dictionary<int, int> textureReferenceCount = new Dictionary<int, int>();

    /// <summary>
    /// Documents handed over by Close, closed by the worker after its loop ends.
    /// </summary>
    Dictionary<string, VectorDocumentData> docsToClose = new Dictionary<string, VectorDocumentData>();


    bool bLibInitialized;
    int readyForDoc;    // bits of conditions: 1 - prepare to render, 2 - finished render
    int readyForMarkup; // bits of conditions: 1 - prepare to render, 2 - finished render
    /// <summary>
    /// Incremented on every AsyncRenderDocument call. Tasks carry the value they were queued with
    /// and drop themselves once a newer request exists, so only the latest view is drawn.
    /// </summary>
    int currentFrame;
    int currentMarkupFrame;
    /// <summary>
    /// Last height/width ratio sent to the markup page; a change forces every markup to refresh.
    /// </summary>
    float currentMarkupAspect;

    List<int> activeMarkupManagers = new List<int>();

    public int ViewportWidth { get; private set; }
    public int ViewportHeight { get; private set; }

    int prevWidth;
    int prevHeight;
    /// <summary>
    /// Seconds left before a detected screen-size change is applied; values at or below
    /// Mathf.Epsilon mean no change is pending.
    /// </summary>
    float countdownResize;


    /// <summary>
    /// Meant to be polled each frame. A size change stores the new size and restarts a 0.2 s
    /// countdown, and later calls subtract frame time. It returns true only on the call that
    /// re-acquires the textures. Example: at 60 fps, about 12 unchanged frames after the last
    /// change.
    /// </summary>
    public bool CheckResized()
    {
        if (prevWidth != UnityHelpers.ui3ScreenWidth || prevHeight != UnityHelpers.ui3ScreenHeight)
        {
            prevWidth = UnityHelpers.ui3ScreenWidth;
            prevHeight = UnityHelpers.ui3ScreenHeight;
            countdownResize = 0.2f;
        }
        else if (countdownResize > Mathf.Epsilon)
        {
            countdownResize -= Time.deltaTime;
            if (countdownResize <= Mathf.Epsilon)
            {
                AcquireTextures();
                return true;
            }
        }


        return false;
    }

    /// <summary>
    /// Adopts the current screen size as the viewport, replaces mismatched textures and notifies
    /// resize subscribers. The markup texture uses point filtering.
    /// </summary>
    void AcquireTextures()
    {
        ViewportWidth = UnityHelpers.ui3ScreenWidth;
        ViewportHeight = UnityHelpers.ui3ScreenHeight;
        prevWidth = ViewportWidth;
        prevHeight = ViewportHeight;
        AcquireTexture(ref textureDoc);
        AcquireTexture(ref textureMarkup);
        textureMarkup.filterMode = FilterMode.Point;
        
        foreach (var subscriber in subscribersOnResized)
        {
            subscriber.OnResized();
        }
    }

    readonly List<IVDPResizable> subscribersOnResized = new List<IVDPResizable>();

    /// <summary>
    /// Each subscriber is added once and then receives OnResized after every texture re-acquire.
    /// </summary>
    public void SubscribeOnResized(IVDPResizable subscriber)
    {
        if (subscribersOnResized.Contains(subscriber)) return;
        subscribersOnResized.Add(subscriber);
    }

    /// <summary>
    /// Keyed by MarkupShape.Id; the sorted order is the order in which RenderMarkups updates them.
    /// </summary>
    readonly SortedDictionary<int, VectorDocumentMarkup> markups = new SortedDictionary<int, VectorDocumentMarkup>();
    /// <summary>
    /// Path-keyed parsed documents guarded by lock(parsedDocs). An entry stays while any requester
    /// still refers to it.
    /// </summary>
    readonly DocPageCache parsedDocs = new DocPageCache();

    const string markupsFontsFolderName = "fonts";
    static string markupsFontsPath;

    bool markupsCleared = false;

    /// <summary>
    /// Textures drawn by the latest worker pass, with -1 meaning none. CheckRenderUpdate checks
    /// them against the canceled list to decide between presenting and dropping the result.
    /// </summary>
    int lastRenderedTextureInstId;
    int lastRenderedMarkupTextureInstId;
    bool shouldRenderDocWithMarkup = false;

    #region FrameSync

    /// <summary>
    /// Polled by WaitForMarkupRendered and WaitForDocRendered; waitingFor* marks a result taken by
    /// the current CheckRenderUpdate pass.
    /// </summary>
    bool renderMarkupFrameFinished = false;
    bool renderDocFrameFinished = false;
    bool waitingForDoc = false;
    bool waitingForMarkup = false;

    /// <summary>
    /// Main-thread coroutine run at the end of every frame while the worker runs. It turns a ready
    /// bit 2 into a waiting flag and resets the ready value to 0. It then presents the native
    /// result through the plugin render event, or drops it if its texture was canceled. Finally it
    /// marks the frame finished and releases the next render task.
    /// </summary>
    IEnumerator CheckRenderUpdate()
	{
		while (threadRun)
        {
            yield return new WaitForEndOfFrame();

			bool skip = false;
			lock (readyLock)
			{
				// With nothing requested or in flight, the frame counts as finished at once, so
				// waiters do not hang when no render was asked for.
				if (!renderMarkupFrameFinished && !waitingForMarkup && readyForMarkup == 0)
					renderMarkupFrameFinished = true;
				if (!renderDocFrameFinished && !waitingForDoc && readyForDoc == 0)
					renderDocFrameFinished = true;
                
                // Example: readyForDoc = 3 (requested and drawn) passes and is reset to 0, while
                // readyForDoc = 1 with readyForMarkup = 0 skips this frame.
                if (readyForDoc < 2 && readyForMarkup < 2)
                {
					skip = true;
				}
                else
				{
						if ((readyForDoc & 2) == 2)
						{
							waitingForDoc = true;
							readyForDoc = 0;
						}

						if ((readyForMarkup & 2) == 2)
						{
							waitingForMarkup = true;
							readyForMarkup = 0;
						}
					
				}
				
			}

            bool renderedIsCanceled = false;

			if (!skip)
			{
				// Checked only when a result exists, since the IDs describe that result.
				renderedIsCanceled = IsTextureCanceled(lastRenderedTextureInstId, lastRenderedMarkupTextureInstId);
			}

			//destroy canceled texture is not depend on skip value
			DestroyCanceledTextures();

            if (!skip)
            {
                //worker mono thread need close all textures which will not be drawed so it uses Lib_DropResult.
                if (!renderedIsCanceled)
				{
					// Hands event 1 to the plugin's render-thread callback, then waits one more
					// frame end before reporting the frame as done.
					GL.IssuePluginEvent(GetRenderEventFunc(), 1);
					yield return new WaitForEndOfFrame();
				}
				else
				{
					// The result belongs to a canceled texture, so the native side discards it
					// instead of drawing it.
					Lib_DropResult();
				}

				if (waitingForMarkup)
				{
					renderMarkupFrameFinished = true;
					waitingForMarkup = false;
				}
                    
				if (waitingForDoc)
                {
                    renderDocFrameFinished = true;
                    waitingForDoc = false;
                }

				// Sets the event only when a result was handled, so a worker render task waits
				// through skipped frames.
				finishedRenderEvent.Set();
            }
        }
    }
    #endregion

    /// <summary>
    /// Records the texture for destruction on the main thread. Its instance ID then counts as
    /// canceled, so tasks still queued for it return before drawing.
    /// </summary>
    public void CancelRender(Texture texture)
    {
        lock (canceledTextures)
        {
            canceledTextures.Add(new CanceledTexture(texture.GetInstanceID(), texture));
        }
    }

    /// <summary>
    /// Walks backwards so RemoveAt keeps indices valid. Each texture object is destroyed on the
    /// first pass, but its entry stays while its reference count is above zero so late tasks still
    /// see it as canceled. Example: a canceled texture with 2 pending tasks stays listed until both
    /// completion callbacks have run.
    /// </summary>
    void DestroyCanceledTextures()
    {
        lock (canceledTextures)
        {
            for (int i = canceledTextures.Count - 1; i >= 0; --i)
            {
                var data = canceledTextures[i];
                if (data.texture != null)
                {
                    UnityEngine.Object.Destroy(data.texture);
                    data.texture = null;
                }

                int count = 0;
                if (textureReferenceCount.TryGetValue(data.instId, out count) == true)
                {
                    if (count == 0)
                    {
                        textureReferenceCount.Remove(data.instId);
                    }
                }

                if (count == 0)
                {
                    canceledTextures.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Called once per queued task that touches the texture; the matching RemoveTextureReference
    /// runs in that task's main-thread callback.
    /// </summary>
    void AddTextureReference(int instId)
    {
        int count;
        if (textureReferenceCount.TryGetValue(instId, out count))
        {
            count++;
            textureReferenceCount[instId] = count;
        }
        else
        {
            textureReferenceCount.Add(instId, 1);
        }
    }

    /// <summary>
    /// Expects an earlier AddTextureReference; an unknown ID throws KeyNotFoundException.
    /// </summary>
    void RemoveTextureReference(int instId)
    {
        --textureReferenceCount[instId];
    }

    bool IsTextureCanceled(int instId)
    {
        lock (canceledTextures)
        {
            return canceledTextures.Exists(x => x.instId == instId);
        }
    }

    bool IsTextureCanceled(int instId, int instId2)
    {
        lock (canceledTextures)
        {
            return canceledTextures.Exists(x => x.instId == instId || x.instId == instId2);
        }
    }

    /// <summary>
    /// Renders a page region into a caller-owned texture with a forced full, non-incremental
    /// redraw. Frame 0 and checkActualFrame = false keep newer AsyncRenderDocument calls from
    /// dropping it, and priority 1 puts it behind priority-0 work. The callback runs on the main
    /// thread even when the task returned early.
    /// </summary>
    public void AsyncRenderDocumentToTile(string doc, int page, Vector2 offset, float zoom, int rotation, Texture texture, object requester, Action<Texture> callback)
    {
        lock (readyLock)
        {
            readyForDoc |= 1;
        }
        
        IntPtr textureptr = texture.GetNativeTexturePtr();
        int width = texture.width, height = texture.height;
        int instId = texture.GetInstanceID();
        AddTextureReference(instId);

        AsyncRenderDocumentAction(doc, page, 0, instId, requester, (pageHandle)=> {
            bool done = true;
            DoRender(pageHandle, offset, zoom, rotation, textureptr, width, height, false, true, false, ref done);
            return true;
        },
        ()=> {
            callback(texture);
        }, false, 1);
    }

    /// <summary>
    /// Ignored for documents that are not parsed. The combined path draws the document and all
    /// markups in one worker task and needs a requested markup render, an active markup manager,
    /// the markup texture and a view. Otherwise only the document is drawn.
    /// </summary>
    public void AsyncRenderDocument(string doc, int page, Vector2 offset, float zoom, int rotation, Texture texture, 
                                    DocumentView docView, bool renderMarkupsWithDocuments,
                                    bool flip, bool forceRedrawFullView)
    {
		if (!IsDocumentParsed(doc))
            return;

        renderMarkupsWithDocuments = renderMarkupsWithDocuments && shouldRenderDocWithMarkup && textureMarkup != null && docView != null;

        lock (readyLock)
        {
            readyForDoc |= 1;
            if (renderMarkupsWithDocuments)
            {
                readyForMarkup |= 1;
            }
        }
        
        ++currentFrame;
        int thisFrame = currentFrame;
        IntPtr textureptr = texture.GetNativeTexturePtr();

        int width; int height;
        GetRenderAreaExtents(texture, out width, out height);
        int texInstId = texture.GetInstanceID();

        if (renderMarkupsWithDocuments)
        {
            bool done = true;
            IntPtr textureptr2 = textureMarkup.GetNativeTexturePtr();
            int texwidth2; int texheight2;
            GetRenderAreaExtents(textureMarkup, out texwidth2, out texheight2);
            int texInstId2 = textureMarkup.GetInstanceID();
            // The markup area is a square with the sheet rect's width, shifted by the height/width
            // difference. Example: rect x = 100, y = 50, w = 400, h = 300 gives dif = -100, offset
            // (100, -50) and size (400, 400), so RenderMarkups sees ratio 1.
            Rect rect = docView.CurrentSheetRect(new Vector2(texwidth2, texheight2));
            float dif = rect.size.y - rect.size.x;
            Vector2 offset2 = new Vector2(rect.xMin, rect.yMin + dif);
            Vector2 size = new Vector2(rect.size.x, rect.size.x);

            AddTextureReference(texInstId);
            AddTextureReference(texInstId2);
            threadAddTask(() =>
            {
                if (thisFrame != currentFrame) return;
                if (IsTextureCanceled(texInstId, texInstId2)) return;
            
                // Blocks until the previous result has been presented. A false threadRun after
                // waking means shutdown.
                finishedRenderEvent.WaitOne();
                if (!threadRun)
                    return;

                IntPtr pageHandle = IntPtr.Zero;
                if (GetPageHandle(docView, doc, page, ref pageHandle) == false)
                {
                    // The event is passed on so later render tasks are not blocked by a page that
                    // is not open.
                    finishedRenderEvent.Set();
                    return;
                }

                DoRender(pageHandle, offset, zoom, rotation, textureptr, width, height, false, forceRedrawFullView, true, ref done);
                RenderMarkups(offset2, size, textureptr2, texwidth2, texheight2);
                // An unfinished incremental render queues a continuation for the same frame, which
                // takes over the document texture's reference.
                if (!done)
                {
                    AsyncContinueRenderDocument(doc, page, thisFrame, texInstId, docView); 
                }

                lock (readyLock)
                {
                    lastRenderedTextureInstId = texInstId;
                    lastRenderedMarkupTextureInstId = texInstId2;
                    readyForDoc |= 2;
                    readyForMarkup |= 2;
                }
            },
            ()=>{
                // While a continuation is pending, the document texture's reference stays held;
                // the continuation's callback releases it when that render completes.
                if (done)
                {
                    RemoveTextureReference(texInstId);
                }

                RemoveTextureReference(texInstId2);
            });
        }
        else
        {
            AddTextureReference(texInstId);

            // The render result decides whether a continuation is queued and whether the reference
            // is released now.
            AsyncRenderDocumentAction(doc, page, thisFrame, texInstId, docView, (pageHandle) => {
                bool done = true;
                DoRender(pageHandle, offset, zoom, rotation, textureptr, width, height, flip, forceRedrawFullView, true, ref done);
                return done;
            },
            null);
        }
    }

    /// <summary>
    /// Continues the native incremental render. It reuses the original frame number, so a newer
    /// AsyncRenderDocument call cancels it.
    /// </summary>
    void AsyncContinueRenderDocument(string doc, int pageIdx, int thisFrame, int texInstId, object requester)
    {
        AsyncRenderDocumentAction(doc, pageIdx, thisFrame, texInstId, requester, (pageHandle) => {
            bool done = true;
            DoContinueRender(ref done);
            return done;
        },
        null);
    }

    /// <summary>
    /// Shared worker task for document renders. It drops stale or canceled work, waits for the
    /// previous result to be presented, resolves the page handle, runs renderAction and raises the
    /// document ready bit. done starts true so every early return still releases the texture
    /// reference in the callback.
    /// </summary>
    void AsyncRenderDocumentAction(string doc, int pageIdx, int thisFrame, int texInstId, object requester, Func<IntPtr,bool> renderAction, Action callback = null, bool checkActualFrame = true, int priority = 0)
    {
        bool done = true;
        threadAddTask(() => 
        {  
            if (checkActualFrame && thisFrame != currentFrame) return;

            if (IsTextureCanceled(texInstId)) return;
			
			finishedRenderEvent.WaitOne();

            if (!threadRun)
                return;


            IntPtr pageHandle = IntPtr.Zero;

            if (GetPageHandle(requester, doc, pageIdx, ref pageHandle) == false)
            {
                finishedRenderEvent.Set();
                return;
            }

            done = renderAction(pageHandle);

            if (!done)
            {
                AsyncContinueRenderDocument(doc, pageIdx, thisFrame, texInstId, requester);
            }

        
            lock (readyLock)
            {
                lastRenderedTextureInstId = texInstId;
                // No markup texture was drawn in this pass, so CheckRenderUpdate checks only the
                // document texture for cancellation.
                lastRenderedMarkupTextureInstId = -1;
                readyForDoc |= 2;
            }
        },
        () =>
        {
            if (done)
            {
                RemoveTextureReference(texInstId);
            }

            if(callback != null)
            {
                callback();
            }
        }, priority);
    }

	/// <summary>
	/// Succeeds only when the document is parsed, the requester holds a reference, and the page was
	/// already opened with a nonzero handle by AsyncOpenDocument or AsyncOpenPage.
	/// </summary>
	private bool GetPageHandle(object requester, string doc, int pageIdx,  ref IntPtr pageHandle)
    {
        lock (parsedDocs)
        {
			VectorDocumentData docData;
            if (!parsedDocs.TryGetValue(doc, out docData))
            {
                return false;
            }

			if (!docData.IsReferredBy(requester))
			{
                return false;
            }

            var page = docData.pagesDesc.Find(p => p.pageIdx == pageIdx);

            if (page == null)
            {
                return false;
            }

            pageHandle = page.handle;
            if (pageHandle == IntPtr.Zero)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Runs on the worker. It opens the native markup page with the area's height/width ratio and
    /// updates each markup in key order. A changed ratio or a clear makes every markup refresh.
    /// Markups whose Update returns false are dropped, and the markup set is then drawn into the
    /// texture.
    /// </summary>
    private void RenderMarkups(Vector2 offset, Vector2 size, IntPtr texptr, int texwidth, int texheight)
    {
        float ratio = size.y / size.x;

        bool aspectChanged = false;
        if (currentMarkupAspect != ratio)
        {
            aspectChanged = true;
            currentMarkupAspect = ratio;
        }

        lock (markups)
        {
            DoOpenMarkupPage(ratio);

            // An empty set or a pending clear wipes the native markups, so every remaining markup
            // must be sent again.
            if (markups.Count == 0 || markupsCleared)
            {
                DoClearAllMarkups();
                markupsCleared = false;
                aspectChanged = true;
            }

            if (markups.Count > 0)
            { 
                List<int> markupsToRemove = new List<int>();

                foreach (var item in markups)
                {
                    if (!item.Value.Update(aspectChanged))
                    {
                        markupsToRemove.Add(item.Key);
                    }
                }

                // When every entry is dropped, Clear gives the same result as removing each key.
                if (markupsToRemove.Count == markups.Count)
                {
                    markups.Clear();
                }
                else
                {
                    foreach(var key in markupsToRemove)
                    {
                        markups.Remove(key);
                    }
                }
            }
        }

        // Drawing happens outside lock(markups), so the main thread can edit markups during the
        // native draw.
        DoRenderMarkups(offset, size, texptr, texwidth, texheight);
    }

	/// <summary>
	/// Areas of one pixel or less in either dimension are ignored. Otherwise it renders only
	/// markups into the given texture, dropping requests that a newer call has replaced, and raises
	/// the markup ready bit.
	/// </summary>
	public void AsyncRenderMarkups(Vector2 offset, Vector2 size, Texture texture)
	{
        if (size.x <= 1 || size.y <= 1)
            return;

        lock (readyLock)
        {
            readyForMarkup |= 1;
        }
        
        ++currentMarkupFrame;
        int thisFrame = currentMarkupFrame;
        IntPtr textureptr = texture.GetNativeTexturePtr();

        int texwidth; int texheight;
        GetRenderAreaExtents(texture, out texwidth, out texheight);
        int texInstId = texture.GetInstanceID();
        AddTextureReference(texInstId);

        threadAddTask(()=> {
            if (thisFrame != currentMarkupFrame) return;
            if (IsTextureCanceled(texInstId)) return;

            finishedRenderEvent.WaitOne();

            if (!threadRun)
                return;

            RenderMarkups(offset, size, textureptr, texwidth, texheight);

            lock (readyLock)
            {
                // No document texture was drawn in this pass, so only the markup texture's
                // cancellation matters.
                lastRenderedTextureInstId = -1;
                lastRenderedMarkupTextureInstId = texInstId;
                readyForMarkup |= 2;
            }
        }, () => {
            RemoveTextureReference(texInstId);
        });
	}

	//Markup management
	public void UpdateMarkup(MarkupShape markupShape)
    {
	    lock (markups)
        {
            VectorDocumentMarkup markup;
            if (!markups.TryGetValue(markupShape.Id, out markup))
            {
                markup = new VectorDocumentMarkup();
                markups.Add(markupShape.Id, markup);
            }

            markupShape.UpdateRenderData(ref markup.data);
            markup.changed |= VectorDocumentMarkup.EChanges.Data;
        }
    }

    /// <summary>
    /// Unknown shapes are ignored; the new layer is applied in the next RenderMarkups.
    /// </summary>
    public void ChangeMarkupLayer(MarkupShape markupShape, int pos)
    {
	    lock (markups)
        {
            VectorDocumentMarkup markup;
            if (markups.TryGetValue(markupShape.Id, out markup))
            {
                markup.layer = pos;
				markup.changed |= VectorDocumentMarkup.EChanges.Layer;
			}
        }        
    }

    /// <summary>
    /// Only flags the entry; RenderMarkups later drops it from the dictionary.
    /// </summary>
    public void RemoveMarkup(MarkupShape markupShape)
    {
	    lock (markups)
        {
            VectorDocumentMarkup markup;
            if (markups.TryGetValue(markupShape.Id, out markup))
            {
                markup.deleted = true;
			}
        }
    }

    public void ClearMarkups()
    {
	    lock (markups)
        {
	        foreach (var pair in markups)
	        {
    	            pair.Value.deleted = true;
	        }
        }
    }

	/// <summary>
	/// Waits one frame, then resets the flag and waits until CheckRenderUpdate marks a markup frame
	/// finished. With no markup render pending, that happens at the next frame end.
	/// </summary>
	public IEnumerator WaitForMarkupRendered()
    {
		yield return null;
        renderMarkupFrameFinished = false;
        while (!renderMarkupFrameFinished)
        {
            yield return new WaitForEndOfFrame();
        }

        renderMarkupFrameFinished = false;
    }

	public IEnumerator WaitForDocRendered()
    {
		yield return null;
		renderDocFrameFinished = false;
        while (!renderDocFrameFinished)
        {
            yield return new WaitForEndOfFrame();
        }

        renderDocFrameFinished = false;
    }

    public bool IsDocumentParsed(string doc)
    {
        lock (parsedDocs)
        {
            return parsedDocs.ContainsKey(doc);
        }
    }

    /// <summary>
    /// Runs on the worker and drops the requester's reference. The native document and its pages
    /// are closed only when no requester remains, and that close happens outside the lock.
    /// </summary>
    public void AsyncCloseDocument(string doc, object requester)
    {
        threadAddTask(() =>
        {
            VectorDocumentData data;

            lock (parsedDocs)
            {
                if (!parsedDocs.TryGetValue(doc, out data))
                {
                    return;
                }

				data.RemoveRef(requester);
				if (data.IsReferred)
				{
                    return;
                }

                parsedDocs.Remove(doc);
            }

            CloseDocument(data);
        });
    }

    /// <summary>
    /// Adds a reference only to an already parsed document, synchronously on the calling thread;
    /// unknown paths are ignored.
    /// </summary>
    public void UseDocument(string path, object requester)
    {
        VectorDocumentData docData;
        lock(parsedDocs)
        {
            if (!parsedDocs.TryGetValue(path, out docData))
            {
                return;
            }

            docData.AddRef(requester);
        }
    }

	/// <summary>
	/// Closes every opened page before its document handle.
	/// </summary>
	private void CloseDocument(VectorDocumentData data)
	{
		foreach (VectorDocumentPageDesc page in data.pagesDesc)
		{
			if (page.handle != IntPtr.Zero)
				DoClosePage(page.handle);
		}
        
        DoCloseDocument(data.handle);
	}

    /// <summary>
    /// The markup data is copied on the calling thread, so later edits to the shape do not affect
    /// the measurement. If the native call throws, the callback never runs.
    /// </summary>
    public void AsyncGetTextExtents(MarkupShape mup, Action<float, float> callback)
	{
        float width = 0;
		float height = 0;

		MarkupData data = new MarkupData();
		mup.UpdateRenderData(ref data);
		threadAddTask(() =>
		{
			DoGetTextExtents(ref data, ref width, ref height);
		},
		() =>
		{
			callback(width, height);
		});
	}

    public Dictionary<string, string> GetObjectDesc(string doc, string id)
    {
        if (!IsDocumentParsed(doc))
            return null;

        return null;
    }

    public string TraceDocument(string doc, int page, Vector2 pos)
    {
        return null;
    }

    public void AsyncChangeSelection(string doc, List<KeyValuePair<string, bool>> selection)
    {
    }
	#endregion
	#region Parse

	/// <summary>
	/// Opens the page and records its extents. The handle stays in the returned descriptor until
	/// CloseDocument.
	/// </summary>
	private VectorDocumentPageDesc OpenPage(IntPtr handle, int pageIdx)
	{
		VectorDocumentPageDesc ret = new VectorDocumentPageDesc();

		IntPtr pageHandle = IntPtr.Zero;
		DoOpenPage(handle, pageIdx, ref pageHandle);
		DoGetPageExtents(pageHandle, ref ret.extents);

		ret.pageIdx = pageIdx;
		ret.handle = pageHandle;
		
		return ret;
	}

    /// <summary>
    /// On the worker there are three cases. A parsed document with the page already open only gains
    /// a reference. A parsed document without the page opens it. An unparsed document is parsed,
    /// has the page opened, and is then registered. A parse failure reaches the callback as null.
    /// </summary>
    public void AsyncOpenDocument(string docPath, int pageIdx, object requester, Action<VectorDocumentData> callback)
    {
		VectorDocumentData docDesc = null;
        threadAddTask(() =>
        {
            VectorDocumentPageDesc desc = null;
            bool pageExists = false;
            bool isDocExist = false;

            lock (parsedDocs)
            {
                isDocExist = parsedDocs.TryGetValue(docPath, out docDesc);
                if (isDocExist)
                {
                    pageExists = docDesc.pagesDesc.Exists(p => p.pageIdx == pageIdx);
                    if (pageExists)
                    {
                        docDesc.AddRef(requester);
                        return;
                    }
                }
            }

            // docDesc is null here only when the path was not in parsedDocs.
            if (docDesc == null)
			{
				IntPtr handle = IntPtr.Zero;
				int pagesCount = 0;
				bool resParse = DoParse(docPath, ref handle, ref pagesCount);
				if (resParse)
				{
					docDesc = new VectorDocumentData(handle);
					docDesc.pagesCount = pagesCount;
				}
			}
			
			if (docDesc != null)
			{
				 desc = OpenPage(docDesc.handle, pageIdx);
               	docDesc.pagesDesc.Add(desc);
				docDesc.AddRef(requester);
				
				if (!isDocExist)
				{
					lock (parsedDocs)
					{
						parsedDocs[docPath] = docDesc;
					}
				}
			}

        },
        () => {
            callback(docDesc);
        });
    }

    /// <summary>
    /// Opens a page of an already parsed document if not yet open. For an unknown document the
    /// exception is caught by threadStep, so the callback never runs. Otherwise the callback always
    /// receives true.
    /// </summary>
    public void AsyncOpenPage(string doc, int pageIdx, Action<bool> callback)
    {
        threadAddTask(() => {
            lock (parsedDocs)
            {
                VectorDocumentData docDesc;
                if (!parsedDocs.TryGetValue(doc, out docDesc))
                {
                    throw new Exception("Trying to open page for not opened document");
                }
            
                bool pageExists = docDesc.pagesDesc.Exists(p=>p.pageIdx == pageIdx);

                if (!pageExists)
                {
					var desc = OpenPage(docDesc.handle, pageIdx);
					docDesc.pagesDesc.Add(desc);
            	} 
			}
        },
        () => {
            callback(true);
        });
    }

	#endregion

    #region Close
    /// <summary>
    /// Must precede any Async* call, because threadAddTask drops tasks until bLibInitialized is set
    /// at the end. The render event starts signaled so the first render can proceed. The worker
    /// starts only if none is running, and the frame coroutine runs on the Platform singleton.
    /// </summary>
    public void Open()
    {
        finishedRenderEvent.Set();
        if (thread == null)
            threadStart();

        LoadDefaultFonts();

        Singleton<Platform>.Instance.StartCoroutine(CheckRenderUpdate());
        bLibInitialized = true;
    }

    /// <summary>
    /// Queued tasks are discarded without their callbacks. Parsed documents move to docsToClose,
    /// which the worker closes after its loop ends. threadStop blocks until that exit.
    /// </summary>
    void Close()
	{
        lock (tasksList)
		{
            tasksList.Clear();
        }
		
        lock (parsedDocs)
        {
            foreach (var doc in parsedDocs)
            {
                docsToClose.Add(doc.Key, doc.Value);
            }

            parsedDocs.Clear();
        }

		_instance = null;

        threadStop();
		bLibInitialized = false;
	}
    #endregion
    #region Thread
    /// <summary>
    /// Silently ignored when there is no instance or Open has not run. The new priority is compared
    /// only with the last node, so a lower value jumps ahead of at most one task. Example: queue
    /// [p0, p1, p1] plus p0 becomes [p0, p1, p0, p1].
    /// </summary>
    internal void threadAddTask(Action func, Action callback = null, int priority = 0)
    {
        if (_instance == null || !bLibInitialized)
            return;

        lock (tasksList)
        {
            Task task = new Task(func, callback, priority);
            // priority queue
            LinkedListNode<Task> node = tasksList.Last;
            if (node != null && priority < node.Value.priority)
            {
                tasksList.AddBefore(node, task);
            }
            else
            {
                tasksList.AddLast(task);
            }
        }

        threadNewTaskEvent.Set();
    }

    /// <summary>
    /// Runs at most one task per call. Its callback is posted to the main thread only if the work
    /// returned normally, and an empty queue blocks on threadNewTaskEvent. Exceptions from work are
    /// logged on both console and debug console, and the task's callback is lost.
    /// </summary>
    void threadStep()
    {
        try
        {
            Action func = null;
            Action callback = null;
            bool waitNewEvent = false;

            lock (tasksList)
            {
                if (tasksList.Count > 0)
                {
                    Task task = tasksList.First.Value;
                    tasksList.RemoveFirst();
                    func = task.work;
                    callback = task.callback;
                }
                else
                {
                    waitNewEvent = true;
                }
            }

            if (func != null)
            {
                func();
            }

			if (callback != null)
            {
				MainThreadActions.Add(callback);
            }

            if (waitNewEvent)
            {
                threadNewTaskEvent.WaitOne();
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("VectorDocumentProcessor thread: {0}", e.ToString());
            UnityDispatcher.BeginInvoke(() => { DebugConsole.Log("VectorDocumentProcessor thread: {0}", e.ToString()); });
        }
	}

    /// <summary>
    /// Initializes the native library on this worker thread, so every native call made through
    /// tasks shares that thread. After stopping it closes documents handed over by Close and
    /// deinitializes the library. Clearing thread last is the signal threadStop waits for.
    /// </summary>
    void threadLoop()
    {
        Console.WriteLine("threadLoop started, threadRun={0}", threadRun);
        
        
		int width = SheetThumbWidth;
		int height = SheetThumbHeight;
		if (clockTickDelegate == null)
		{
            clockTickDelegate = GetClockTick;
        }
        Lib_Init(width, height, clockTickDelegate);
        while (threadRun)
        {
			threadStep();
        }

        foreach (var doc in docsToClose)
        {
            CloseDocument(doc.Value);
        }
        docsToClose.Clear();

        Lib_Deinit();

        thread = null;
    }

	private static GetClockTickDelegate clockTickDelegate;

	/// <summary>
	/// A background thread, so it does not keep the process alive on its own.
	/// </summary>
	void threadStart()
    {
        thread = new Thread(threadLoop);
        threadRun = true;
        thread.IsBackground = true;
        thread.Start();
    }

    /// <summary>
    /// Both events are set so a worker blocked on either one wakes, sees threadRun false and leaves
    /// its loop. The caller polls every 10 ms until threadLoop clears thread, and the events are
    /// closed only after that.
    /// </summary>
    void threadStop()
    {
        if (threadRun)
		{
            threadRun = false;
            threadNewTaskEvent.Set();
			finishedRenderEvent.Set();

			while (thread != null)
            {
                Thread.Sleep(10);
            }

            finishedRenderEvent.Close();
            threadNewTaskEvent.Close();
        }
    }
    #endregion
}

/*
 * Renders the attached camera off-screen into a Texture2D and turns the result into screenshots, a
 * JPEG project preview and a JPEG thumbnail. Every capture goes through RenderToTarget, which
 * points the camera and RenderTexture.active at a target, renders once, runs a callback while that
 * target is still active, then restores the camera, the active target and the tone mapping value.
 * ReadPixels(Texture2D) supplies that callback to copy a temporary render texture into the
 * texture. The coroutine paths wait for the end of the frame before capturing, and the screenshot
 * and preview paths start only while a project is loaded.
 */
using UnityEngine;
using System.IO;
using IO = System.IO;
using System.Collections;
using aux;

[RequireComponent(typeof(AudioSource)), RequireComponent(typeof(Camera))]
public class ScreenshotMaker : MonoBehaviour {

    /// <summary>
    /// Set in Awake from the required Camera component; every capture renders through it.
    /// </summary>
    private Camera targetCamera;

    private const int DEFAULT_SCREENSHOT_SIZE = 945;

    public float quality = 75f;

    public float previewQuality = 90f;

    public int previewWidth = 128;

    protected void Awake() {
        targetCamera = GetComponent<Camera>();
    }

    public void ReadPixelsAsync(System.Action<Texture2D> finishAction) {
        ReadPixelsAsync(UnityHelpers.NativeScreenWidth, UnityHelpers.NativeScreenHeight, finishAction);
    }

    /// <summary>
    /// Returns at once; the callback runs on a later frame, or never if finishAction is null or a
    /// side is below 2.
    /// </summary>
    public void ReadPixelsAsync(int width, int height, System.Action<Texture2D> finishAction) {
        var routine = ReadPixels(width, height, finishAction);
        StartCoroutine(routine);
    }

    IEnumerator ReadPixels(System.Action<Texture2D> finishAction) {
        yield return StartCoroutine(ReadPixels(UnityHelpers.NativeScreenWidth, UnityHelpers.NativeScreenHeight, finishAction));
    }
    
    IEnumerator ReadPixels(int width, int height, System.Action<Texture2D> finishAction) {

        if(finishAction == null) {
            yield break;        
        }

        if((width < 2) || (height < 2)) {
            yield break;        
        }

        // Captures after the frame has finished rendering.
        yield return new WaitForEndOfFrame();

        // The read can fail, so finishAction may be handed null.
        Texture2D screenshot = ReadPixels(width, height);

        finishAction(screenshot);
    }

    /// <summary>
    /// Sizes the capture from the active render texture if one is set, else from the native screen.
    /// </summary>
    private Texture2D ReadPixels() {
        var width = RenderTexture.active != null ? RenderTexture.active.width : UnityHelpers.NativeScreenWidth;
        var height = RenderTexture.active != null ? RenderTexture.active.height : UnityHelpers.NativeScreenHeight;

        return ReadPixels(width, height);
    }

    private Texture2D ReadPixels(int width, int height) {
        // RGB24 without mipmaps, so the captured image has no alpha channel.
        Texture2D screenshot = new Texture2D(width, height, TextureFormat.RGB24, false);

        var success = ReadPixels(screenshot);
        // A failed render leaves no half-filled texture behind: it is destroyed and null is
        // returned.
        if(!success) {
            DestroyImmediate(screenshot);
            screenshot = null;
        }

        return screenshot;
    }

    public bool RenderToTarget(RenderTexture texture) {
        return RenderToTarget(texture, null);
    }

    private bool RenderToTarget(RenderTexture texture, System.Action finishAction) {
        if(texture == null) {
            return false;
        }

        // Camera state is saved here so the finally block can put every changed value back,
        // including after an exception.
        var wasenabled = targetCamera.enabled;
        var toneMapping = targetCamera.GetComponent<ToneMapping>();
        // Falls back to 0.001 without tone mapping, but that value is only written back when tone
        // mapping exists.
        float exposura = (toneMapping == null) ? 0.001f : toneMapping.dK;

        var currentActiveTarget = RenderTexture.active;
        var currentCameraTarget = targetCamera.targetTexture;

        try {
            targetCamera.enabled = true;

            // The tone mapping's dK is forced to 1 for the capture and restored in the finally
            // block.
            if(toneMapping != null) {
                toneMapping.dK = 1;
            }

            // The target must be both active and the camera target: Texture2D.ReadPixels in the
            // callback reads from RenderTexture.active.
            RenderTexture.active = texture;
            targetCamera.targetTexture = texture;
            targetCamera.Render();

            // Runs before the finally block, while the target is still active; after it returns
            // the previous targets are restored.
            if(finishAction != null) {
                finishAction();
            }

            return true;
        } catch(System.Exception e) {
            DebugConsole.LogError("{0}", e);

            return false;
        } finally {
            targetCamera.targetTexture = currentCameraTarget;
            RenderTexture.active = currentActiveTarget;
            targetCamera.enabled = wasenabled;
            // Resets the aspect in case rendering to a target of another size changed it.
            targetCamera.ResetAspect();
            if(toneMapping != null) {
                toneMapping.dK = exposura;
            }
        }
    }

    private bool ReadPixels(Texture2D texture) {
        if(texture == null) {
            return false;
        }

        // Runs inside RenderToTarget, so the active texture is the temporary target and its size
        // equals the texture's size.
        System.Action readPixels = () => {
            var width = RenderTexture.active != null ? RenderTexture.active.width : UnityHelpers.NativeScreenWidth;
            var height = RenderTexture.active != null ? RenderTexture.active.height : UnityHelpers.NativeScreenHeight;
            texture.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            texture.filterMode = FilterMode.Point;
            // Uploads the copied pixels to the GPU texture.
            texture.Apply(false, false);
        };

        // A 24-bit depth buffer gives the camera depth testing on the off-screen target.
        RenderTexture target = RenderTexture.GetTemporary(texture.width, texture.height, 24);

        bool success = RenderToTarget(target, readPixels);

        // Released after the render whether or not it succeeded.
        RenderTexture.ReleaseTemporary( target );
        return success;
    }

    private IEnumerator MakeScreenshot(string name) {
        yield return new WaitForEndOfFrame();

        Texture2D screenshot = ReadPixels();
        if(screenshot == null) {
            yield break;
        }

        Singleton<AudioPlayer>.Instance.PlayScreenShot();

        {
            // Scaled to previewWidth with the height following the screenshot's aspect; this
            // preview is destroyed one frame later.
            Texture2D preview = TextureHelper.Resize(screenshot, previewWidth, previewWidth * screenshot.height / screenshot.width);
            yield return new WaitForEndOfFrame();
            Destroy(preview);
        }

        yield return new WaitForEndOfFrame();

        Destroy(screenshot);
    }


    public void SaveScreenshot(string name) {
        if(string.IsNullOrEmpty(name)) {
            return;
        }
        
        if(LoadedProject.Instance == null) {
            return;        
        }

        StartCoroutine(MakeScreenshot(name));
    }

    public void UpdatePreview() {
        if(LoadedProject.Instance == null) {
            return;
        }

        StartCoroutine(MakeProjectPreview());
    }

    /// <summary>
    /// Captures the frame, shrinks it, encodes it as JPEG and passes it to the loaded project.
    /// </summary>
    private IEnumerator MakeProjectPreview() {
        yield return new WaitForEndOfFrame();

        Texture2D screenshot = ReadPixels();
        if(screenshot == null) {
            yield break;
        }

        // Integer arithmetic: a 1920x1080 capture with previewWidth 128 gives 128*1080/1920 = 72
        // rows.
        Texture2D preview = TextureHelper.Resize(screenshot, previewWidth, previewWidth * screenshot.height / screenshot.width);
        yield return new WaitForEndOfFrame();

        Destroy(screenshot);

        MemoryStream stream_preview = new MemoryStream(preview.EncodeToJPG());
        Destroy(preview);
        // Checked again because the project may have been cleared during the frames waited above.
        ralveto.Project prj = LoadedProject.Instance;
        if (prj != null)
            prj.Prj4_UpdateTrumb(stream_preview, "image/jpeg", true);
    }

    /// <summary>
    /// Renders synchronously at the size from ThumbSizes and returns the JPEG bytes.
    /// </summary>
    public byte[] MakeThumb() {
        int width, height;
        ThumbSizes(out width, out height);

        Texture2D screenshot = ReadPixels(width, height);
        byte[] result = screenshot.EncodeToJPG();
        Destroy(screenshot);
        return result;
    }


    /// <summary>
    /// The longer screen side gets 256 pixels and the other follows the camera aspect: aspect 2 in
    /// landscape gives 256x128, aspect 0.5 in portrait gives 128x256.
    /// </summary>
    public void ThumbSizes(out int width, out int height) {
        if (UnityHelpers.NativeScreenWidth > UnityHelpers.NativeScreenHeight) {
            // horisontal photo
            width = 256;
            height = (int)( width / this.targetCamera.aspect );
        } else {
            // vertical photo
            height = 256;
            width = (int)( this.targetCamera.aspect * height );
        }
    }
}

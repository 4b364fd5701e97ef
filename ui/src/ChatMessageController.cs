/*
 * Builds a chat message for a marker from typed text plus image, PDF and photo attachments held in
 * MarkerMessageContent. On send it raises send with one Marker.Comment per attachment, followed by
 * a text comment. Images from files are decoded, reoriented from EXIF data when they are .jpg,
 * fitted into 1024x768 and JPEG-encoded with a 231x174 preview. Clipboard images go first to
 * OnTexturePasted subscribers and return through the whenEditFinished callback into the same
 * pipeline. Every attachment is checked against the web upload size limit before it is added, and
 * the message height follows the content height, capped by the visible part of maxHeightContainer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using iGUI;
using UnityEngine;
using vim;
using Color = UnityEngine.Color;

[RequireComponent(typeof(iGUIElement))]
public class ChatMessageController : MonoBehaviour
{
    #region Events

    public event Action<PasteTextureData> OnTexturePasted;

    public event Action<List<Marker.Comment>> send;

    #endregion Events

    #region Methods

    private void Awake()
    {
        container = GetComponent<iGUI.iGUIElement>();
        content.contentRepositioned += HandleContentRepositioned;
        // Pressing Enter in the text field and clicking the send button both go through
        // OnSendClick.
        content.enterPressed += OnSendClick;
        photoButton.clickCallback += GetPhoto;
        attachButton.clickCallback += GetAttachment;
        sendButton.clickCallback += OnSendClick;
    }

    private void Start()
    {
        // The photo button stays disabled on devices without a camera.
        photoButton.setEnabled(PhotoTaker.HasCamera());
    }

    /// <summary>
    /// Until this is set, content repositioning leaves the message height unchanged.
    /// </summary>
    public void SetMaxHeightContainer(iGUIElement elem)
    {
        maxHeightContainer = elem;
    }

    private void HandleContentRepositioned()
    {
        RefreshMessageMaxHeight();
    }

    private void RefreshMessageMaxHeight()
    {
        if (null == maxHeightContainer)
            return;

        var rect = maxHeightContainer.getAbsoluteRectNonScaled();
        // maxHeight is the part of the container at or below y = 0: a container at y = -100 with
        // height 600 gives 500, while one at y = 20 gives its full height. With top 9, bottom 48
        // and a content area of 100, the message becomes 157 high unless that exceeds maxHeight.
        int maxHeight = Mathf.CeilToInt(rect.y + rect.height - UnityEngine.Mathf.Max(rect.y, 0));
        float height = Math.Min(top + content.areaHeight + bottom, maxHeight);
        message.setHeight(height);
        message.container.refreshRect();
    }

    private IEnumerator CheckIfKeyboardIsOut()
    {
        while (null == maxHeightContainer)
            yield return new WaitForSeconds(5);

        var rect = maxHeightContainer.getAbsoluteRectNonScaled();
        float lastContainerY = rect.y;

        while (true)
        {
            float curPos = maxHeightContainer.getAbsoluteRectNonScaled().y;

            bool positionChanged = !Mathf.Approximately(lastContainerY, curPos);

            if (positionChanged)
            {
                lastContainerY = curPos;

                RefreshMessageMaxHeight();
            }

            yield return new WaitForSeconds(1);
        }
    }

    private void GetPhoto()
    {
        aux.Singleton<PhotoTaker>.Instance.BeginInvoke(AddScreenShot);
    }

    private void GetAttachment()
    {
        aux.Singleton<AttachPictureWindow>.Instance.BeginInvoke(AddAttachment, AttachPictureWindow.FilterMode.PICTURE_AND_PDF);
    }

    private void AddAttachment(bool result, string path)
    {
        // Failed or cancelled picks are ignored, as are paths whose lowercased text ends in
        // anything other than .jpg, .png or .pdf; load and read errors are logged rather than
        // thrown.
        if (!result || string.IsNullOrEmpty(path))
            return;

        string lowerCaseExt = path.ToLower();
        if (lowerCaseExt.EndsWith(".jpg") || lowerCaseExt.EndsWith(".png"))
        {
            try
            {
                AddPicture(path);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
        else if (lowerCaseExt.EndsWith(".pdf"))
        {
            try
            {
                AddPDF(path);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    void Update()
    {
        // A paste is triggered only by left Ctrl with V, while the text field is focused and the
        // container is visible; the text field is unfocused before the clipboard request, and the
        // result arrives in OnGetClipboardImage.
        if (content.isTextFocused() && Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.V) &&
            iGUIHelper.IsVisible(this.container))
        {
            content.UnfocusText();
            aux.PlatformHelper.RequestClipboardGetImage(OnGetClipboardImage);
        }
    }

    private void OnGetClipboardImage(byte[] bytes)
    {
        if (null == bytes || bytes.Length == 0)
        {
            Debug.LogError("bytes null or empty");
            return;
        }

        Debug.LogWarning("bytes from clipboard " + bytes.Length);

        // The 2x2 size is a placeholder; LoadImage replaces it with the dimensions of the decoded
        // image.
        var texture = new Texture2D(2, 2);
        texture.LoadImage(bytes);
        PastePicture(texture);
    }

    private void PastePicture(Texture2D texture)
    {
        // Empty textures are destroyed here; otherwise ownership of the pasted texture passes to
        // the callback below.
        if (texture.height == 0 || texture.width == 0)
        {
            Destroy(texture);
            return;
        }

        // Each texture is destroyed once something replaces it. The original goes on cancel or
        // when the editor returns a different texture, and the edited one goes when fitting
        // produced a new texture. The fitted and preview textures go once their JPEG bytes are in
        // streams.
        Action<bool, Texture2D> whenEditFinished = (bool result, Texture2D textureEdited) =>
        {
            if (!result)
            {
                Destroy(texture);
                return;
            }

            if (!object.ReferenceEquals(texture, textureEdited))
                Destroy(texture);

            var fittedTexture = FitTextureIfLarger(textureEdited, 1024, 768);
            if (!object.ReferenceEquals(fittedTexture, textureEdited))
                Destroy(textureEdited);

            if (fittedTexture.height == 0 || fittedTexture.width == 0)
            {
                Destroy(fittedTexture);
                return;
            }

            byte[] bytes = fittedTexture.EncodeToJPG();
            // The limit applies to the full-size JPEG bytes; when it is exceeded, the user sees a
            // warning and nothing is attached.
            if (bytes.Length > amazon.lib.Web.MAX_UPLOAD_SIZE)
            {
                ShowAttachmentTooLargeMsg();
                Destroy(fittedTexture);
                return;
            }

            var preview = aux.TextureHelper.CropAndResize(fittedTexture, 231, 174);
            var stream = new MemoryStream(bytes);
            var previewStream = new MemoryStream(preview.EncodeToJPG());

            Destroy(preview);
            Destroy(fittedTexture);
            string mime = Marker.BaseAttachmentComment.Mime[(int) Marker.BaseAttachmentComment.MimeEnum.Jpeg];
            string author = aux.Singleton<services.AccountController>.Instance.UserEmail;
            var newAtt = new Marker.AttachmentComment(author, mime, stream.Length, "clipboard.jpg", stream, previewStream);
            content.AddAttach(new MarkerMessageContent.Attach(newAtt, MarkerMessageContent.eAttachType.IMG));
        };

        // The paste completes only when a subscriber invokes whenEditFinished with the result of
        // its editing.
        if (null != OnTexturePasted)
            OnTexturePasted(new PasteTextureData(texture, whenEditFinished));
    }

    private void AddPicture(string path)
    {
        // This is the same pipeline as a clipboard paste without the edit step, and the attachment
        // keeps the source file name.
        var texture = LoadTexture(path);

        if (texture.height == 0 || texture.width == 0)
        {
            Destroy(texture);
            return;
        }

        // FitTextureIfLarger returns the same instance when no scaling is needed, so the reference
        // check decides whether the loaded texture is now surplus.
        var textureFit = FitTextureIfLarger(texture, 1024, 768);
        if (!object.ReferenceEquals(textureFit, texture))
            Destroy(texture);

        if (textureFit.height == 0 || textureFit.width == 0)
        {
            Destroy(textureFit);
            return;
        }

        byte[] bytes = textureFit.EncodeToJPG();
        if (bytes.Length > amazon.lib.Web.MAX_UPLOAD_SIZE)
        {
            ShowAttachmentTooLargeMsg();
            Destroy(textureFit);
            return;
        }

        var preview = aux.TextureHelper.CropAndResize(textureFit, 231, 174);
        var stream = new MemoryStream(bytes);
        var previewStream = new MemoryStream(preview.EncodeToJPG());

        Destroy(preview);
        Destroy(textureFit);

        string mime = Marker.BaseAttachmentComment.Mime[(int) Marker.BaseAttachmentComment.MimeEnum.Jpeg];
        string author = aux.Singleton<services.AccountController>.Instance.UserEmail;
        var newAtt = new Marker.AttachmentComment(author, mime, stream.Length, Path.GetFileName(path), stream, previewStream);
        content.AddAttach(new MarkerMessageContent.Attach(newAtt, MarkerMessageContent.eAttachType.IMG));
    }

    public static Texture2D LoadTexture(string path)
    {
        // result stays null unless a .jpg file has one of the three handled EXIF orientations. In
        // that case the image is decoded once into a temporary texture, transformed into a new
        // texture, and the temporary texture is destroyed.
        Texture2D result = null;
        string lowerCaseExt = path.ToLower();

        if (lowerCaseExt.EndsWith(".jpg"))
        {
            var file = new FileInfo(path);
            var jpginfo = ExifLib.ExifReader.ReadJpeg(file);
            Debug.Log("EXIF: " + jpginfo.Orientation);
            // BottomRight uses Flip1, which mirrors both axes; TopRight uses RotateClockwise and
            // BottomLeft uses RotateConterClockwise, and both of those swap width and height.
            switch (jpginfo.Orientation)
            {
                case ExifLib.ExifOrientation.BottomRight:
                    {
                        var tmpTexture = LoadImage(path);
                        result = Flip1(tmpTexture);
                        Destroy(tmpTexture);
                    }
                    break;

                case ExifLib.ExifOrientation.TopRight:
                    {
                        var tmpTexture = LoadImage(path);
                        result = RotateClockwise(tmpTexture);
                        Destroy(tmpTexture);
                    }
                    break;

                case ExifLib.ExifOrientation.BottomLeft:
                    {
                        var tmpTexture = LoadImage(path);
                        result = RotateConterClockwise(tmpTexture);
                        Destroy(tmpTexture);
                    }
                    break;
            }
        }

        Texture2D tex;
        // Files that are not .jpg, and .jpg files with any other orientation, are decoded as
        // stored.
        if (result == null)
        {
            byte[] bytes = File.ReadAllBytes(path);
            tex = new Texture2D(2, 2);
            tex.LoadImage(bytes);
        }
        else
        {
            tex = result;
        }

        return tex;
    }

    private void AddPDF(string path)
    {
        // The whole file is read before the size check, and PDFs carry no preview stream.
        byte[] bytes = File.ReadAllBytes(path);

        if (bytes.Length > amazon.lib.Web.MAX_UPLOAD_SIZE)
        {
            ShowAttachmentTooLargeMsg();
            return;
        }

        var stream = new MemoryStream(bytes);
        string mime = Marker.BaseAttachmentComment.Mime[(int) Marker.BaseAttachmentComment.MimeEnum.Pdf];
        string author = aux.Singleton<services.AccountController>.Instance.UserEmail;
        var newAtt = new Marker.AttachmentComment(author, mime, stream.Length, Path.GetFileName(path), stream, null);
        content.AddAttach(new MarkerMessageContent.Attach(newAtt, MarkerMessageContent.eAttachType.PDF));
    }

    private void AddScreenShot(bool result, Texture2D texture)
    {
        // Screenshots skip FitTextureIfLarger and are encoded at their own size; the texture is
        // destroyed after encoding, whether it is accepted or rejected for size.
        if (!result || null == texture || texture.height == 0 || texture.width == 0)
            return;

        try
        {
            // prepare bytes
            var bytes = texture.EncodeToJPG(); // attach type - image
            if (bytes.Length > amazon.lib.Web.MAX_UPLOAD_SIZE)
            {
                ShowAttachmentTooLargeMsg();
                Destroy(texture);
                return;
            }

            var stream = new MemoryStream(bytes);

            // prepare preview
            var preview = aux.TextureHelper.CropAndResize(texture, 231, 174);
            var previewStream = new MemoryStream(preview.EncodeToJPG());

            Destroy(preview);
            Destroy(texture);

            string mime = Marker.BaseAttachmentComment.Mime[(int) Marker.BaseAttachmentComment.MimeEnum.Jpeg];
            string author = aux.Singleton<services.AccountController>.Instance.UserEmail;
            // Colons are replaced, so the name has the form photo dd.MM.yyyy HH.mm.ss.jpg in local
            // time.
            string dateTime = string.Format("{0:dd.MM.yyyy} {0:HH:mm:ss}", System.DateTime.Now).Replace(':', '.');
            string name = string.Format("photo {0}.jpg", dateTime);
            var newAtt = new Marker.AttachmentComment(author, mime, stream.Length, name, stream, previewStream);
            content.AddAttach(new MarkerMessageContent.Attach(newAtt, MarkerMessageContent.eAttachType.PHOTO));
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    public static void ShowAttachmentTooLargeMsg()
    {
        // MAX_UPLOAD_SIZE is in bytes and is shown in megabytes, so a limit of 5242880 bytes would
        // read as 5.
        aux.Trace.Warning(string.Format(aux.UserText.AttachmentTextSizeIsLimited, amazon.lib.Web.MAX_UPLOAD_SIZE / 1024f / 1024f));
    }

    public static Texture2D FitTextureIfLarger(Texture2D texture, int maxWidth, int maxHeight)
    {
        // The aspect ratio is kept: the width cap is applied first, and the height cap then works
        // on the result. A 2048x1024 texture becomes 1024x512, while a 1000x2000 texture passes
        // the width cap and is cut to 384x768. Callers check for zero height first, because the
        // ratio divides by it. When the input already fits it is returned unchanged; otherwise the
        // method returns a new texture that the caller must destroy.
        int newWidth = texture.width;
        int newHeight = texture.height;
        double ratio = 1.0d * newWidth / newHeight;
        bool changed = false;

        if (newWidth > maxWidth)
        {
            newWidth = maxWidth;
            newHeight = Convert.ToInt32(newWidth / ratio);
            changed = true;
        }

        if (newHeight > maxHeight)
        {
            newHeight = maxHeight;
            newWidth = Convert.ToInt32(ratio * newHeight);
            changed = true;
        }

        if (changed)
        {
            return ScaleTexture(texture, newWidth, newHeight);
        }
        else
        {
            return texture;
        }
    }

    private static Texture2D ScaleTexture(Texture2D source, int targetWidth, int targetHeight)
    {
        // The result is created with mipmaps. Each destination pixel, indexed row by row, samples
        // the source bilinearly at normalized coordinates (column / targetWidth, row /
        // targetHeight), and the source is not written to.
        Texture2D result = new Texture2D(targetWidth, targetHeight, source.format, true);

        Color[] rpixels = result.GetPixels(0);
        float incX = (1.0f / targetWidth);
        float incY = (1.0f / targetHeight);
        for (int px = 0; px < rpixels.Length; px++)
        {
            ref Color p = ref rpixels[px];
            p = source.GetPixelBilinear(incX * ((float) px % targetWidth), incY * Mathf.Floor(px / targetWidth));
        }
        result.SetPixels(rpixels, 0);
        result.Apply();

        return result;
    }

    private static Texture2D LoadImage(string path)
    {
        byte[] fileData = File.ReadAllBytes(path);
        Texture2D Tex2D = new Texture2D(2, 2);
        Tex2D.LoadImage(fileData);
        return Tex2D;
    }

    private static Texture2D RotateClockwise(Texture2D orig)
    {
        // The output swaps width and height, so each source column i maps to a destination row and
        // each source row j to a destination column.
        Texture2D tmp_image = new Texture2D(orig.height, orig.width);
        for (int i = 0; i < orig.width; i++)
        {
            for (int j = 0; j < orig.height; j++)
            {
                var pixel = orig.GetPixel(i, j);
                tmp_image.SetPixel(j, orig.width - i, pixel);
            }
        }
        tmp_image.Apply(false, false);
        return tmp_image;
    }

    private static Texture2D RotateConterClockwise(Texture2D orig)
    {
        // Counterpart of RotateClockwise: source row j becomes destination column height - 1 - j,
        // and source column i becomes row i.
        Texture2D tmp_image = new Texture2D(orig.height, orig.width);
        for (int i = 0; i < orig.width; i++)
        {
            for (int j = 0; j < orig.height; j++)
            {
                var pixel = orig.GetPixel(i, j);
                tmp_image.SetPixel(orig.height - 1 - j, i, pixel);
            }
        }
        tmp_image.Apply(false, false);
        return tmp_image;
    }

    private static Texture2D Flip1(Texture2D orig)
    {
        // The result is the same size as the source with both axes mirrored, which is a half-turn.
        Texture2D tmp_image = new Texture2D(orig.width, orig.height);
        for (int i = 0; i < orig.width; i++)
        {
            for (int j = 0; j < orig.height; j++)
            {
                var pixel = orig.GetPixel(i, j);
                tmp_image.SetPixel(orig.width - i, orig.height - j, pixel);
            }
        }
        tmp_image.Apply(false, false);
        return tmp_image;
    }

    public string GetText()
    {
        return content.GetText();
    }

    public void SetText(string text)
    {
        content.SetText(text);
    }

    private void OnSendClick()
    {
        var comments = new List<Marker.Comment>();
        int img_attaches_cnt = 0, pdf_attaches_cnt = 0, photo_attaches_cnt = 0;
        // Attachments are added in content order and counted by type, so that one statistics entry
        // per attachment can be recorded after the empty check.
        foreach (var env in content.attaches)
        {
            comments.Add(env.attachEnvelope.attach);
            switch (env.attachEnvelope.type)
            {
                case MarkerMessageContent.eAttachType.IMG:
                    ++img_attaches_cnt;
                    break;

                case MarkerMessageContent.eAttachType.PDF:
                    ++pdf_attaches_cnt;
                    break;

                case MarkerMessageContent.eAttachType.PHOTO:
                    ++photo_attaches_cnt;
                    break;
            }
        }

        // The text comment, if any, always comes after the attachments; a message with no text and
        // no attachments is dropped without clearing the UI or recording statistics.
        if (content.GetText() != string.Empty)
        {
            string author = aux.Singleton<services.AccountController>.Instance.UserEmail;
            var t = new Marker.TextComment(author, content.GetText());
            comments.Add(t);
        }

        if (comments.Count == 0)
            return;

        for (int i = 0; i < img_attaches_cnt; ++i)
            Statistics.AddStat(StatActionType.IssueAttachImage);

        for (int i = 0; i < pdf_attaches_cnt; ++i)
            Statistics.AddStat(StatActionType.IssueAttachPDF);

        for (int i = 0; i < photo_attaches_cnt; ++i)
            Statistics.AddStat(StatActionType.IssueAttachPhoto);

        // unfocus on text in next frame and clear UI
        content.ClearOnSend();

        // comments was built before ClearOnSend, so subscribers still receive every attachment and
        // the text.
        if (null != send)
        {
            send(comments);
        }

        // restore focus on text in next frame
        StartCoroutine(SetFocusOnText());
    }

    private IEnumerator SetFocusOnText()
    {
        // WaitForSeconds(0) still yields for at least one frame, so focus is restored after the
        // clearing started by ClearOnSend.
        yield return new WaitForSeconds(0);
        content.SetFocusOnText();
    }

    private IEnumerator UnfocusText()
    {
        yield return new WaitForSeconds(0);
        content.UnfocusText();

        yield return new WaitForSeconds(0);
        content.SetText(string.Empty);
    }

    public void Clear()
    {
        content.Clear();
    }

    /// <summary>
    /// Handed to OnTexturePasted subscribers. Calling whenEditFinished with false destroys
    /// pastedTexture. Calling it with true and a texture fits, encodes and attaches that texture,
    /// destroying pastedTexture if a different one is passed.
    /// </summary>
    public class PasteTextureData
    {
        #region Constructors

        public PasteTextureData(Texture2D pastedTexture, Action<bool, Texture2D> whenEditFinished)
        {
            this.pastedTexture = pastedTexture;
            this.whenEditFinished = whenEditFinished;
        }

        #endregion Constructors

        #region Properties

        public Texture2D pastedTexture { get; private set; }

        public Action<bool, Texture2D> whenEditFinished { get; private set; }

        #endregion Properties
    }

    #endregion Methods

    #region Fields

    [SerializeField]
    public iGUI.iGUIElement container;

    [SerializeField]
    iGUI.iGUIElement message;

    [SerializeField]
    MarkerMessageContent content;

    [SerializeField]
    ui.common.Element photoButton;

    [SerializeField]
    ui.common.Element attachButton;

    [SerializeField]
    ui.common.Element sendButton;

    iGUI.iGUIElement maxHeightContainer;

    /// <summary>
    /// Vertical padding added above and below the content height when RefreshMessageMaxHeight sizes
    /// the message.
    /// </summary>
    float top = 9;
    float bottom = 48;

    #endregion Fields
}

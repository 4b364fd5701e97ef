/*
 * Manages the project thumbnail widget, which shows a default image, the project's stored preview
 * or a picture picked from disk. Picking a .jpg or .png checks its size, crops it to 213 by 166
 * and records its path in lastLoadedFile. Refreshing the preview or clearing resets that path to
 * empty. Every change of the path raises OnLastLoadedFileChanged, which the settings page uses to
 * decide whether a thumbnail upload is pending.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;
using System;
using ralveto;
using Vector2 = UnityEngine.Vector2;

public class SettingsProjectThumbnail : MonoBehaviour
{
    /// <summary>
    /// A public delegate field initialised empty, so the setter can invoke it without a null check.
    /// </summary>
    public Action OnLastLoadedFileChanged = () => { };

    [SerializeField] private Image defaultImg;
    [SerializeField] private Image loadedSmallImg;
    [SerializeField] private Image fileSystemImg;
    [SerializeField] private Button chooseImgBtn;

    private string _lastLoadedFile;
    public string lastLoadedFile
    {
        // Every assignment raises the change action, even when the value is unchanged.
        private set
        {
            _lastLoadedFile = value;
            OnLastLoadedFileChanged();
        }
        get
        {
            return _lastLoadedFile;
        }
    }

    private void Awake()
    {
        chooseImgBtn.onClick.AddListener(GetAttachment);
        // Picking a picture is disabled on iOS and Android players.
        chooseImgBtn.interactable = Application.platform != RuntimePlatform.IPhonePlayer && Application.platform != RuntimePlatform.Android;

    }

    public void RefreshProjectPreview(Project project)
    {
        // Discards any picked file first. The project's stored thumbnail, if it has one, arrives
        // through OnTextureLoaded into loadedSmallImg.
        lastLoadedFile = string.Empty;

        Project.Trumb trumb = project.Prj4_GetTrumb();
        if (trumb != null)
        {
            ProjectHelper.CreateImage(trumb, true, OnTextureLoaded);
        }
    }

    public void Clear()
    {
        lastLoadedFile = string.Empty;

        Unload(loadedSmallImg);
        Unload(fileSystemImg);

        defaultImg.gameObject.SetActive(true);
        loadedSmallImg.gameObject.SetActive(false);
        fileSystemImg.gameObject.SetActive(false);
    }

    private void GetAttachment()
    {
        Singleton<AttachPictureWindow>.Instance.BeginInvoke(AddAttachment, AttachPictureWindow.FilterMode.PICTURE);
    }

    private void AddAttachment(bool result, string path)
    {
        // Only successful picks with a .jpg or .png extension, in any letter case, are loaded. Any
        // exception is logged and the current picture is kept.
        if (result && !string.IsNullOrEmpty(path))
        {
            string filePath = path.ToLower();

            if (filePath.EndsWith(".jpg") || filePath.EndsWith(".png"))
            {
                try
                {
                    AddPicture(path);
                }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    //writing attachment: image to tumb
    private void AddPicture(string path)
    {
        Texture2D texture;
        byte[] bytes = System.IO.File.ReadAllBytes(path);
        // Files larger than the upload limit are rejected with a message before decoding.
        if (bytes.Length > amazon.lib.Web.MAX_UPLOAD_SIZE)
        {       
            ChatMessageController.ShowAttachmentTooLargeMsg();
            return;
        }

        // LoadImage resizes the texture to the decoded image, so the initial 2 by 2 size doesn't
        // matter.
        texture = new Texture2D(2, 2);
        texture.LoadImage(bytes);
        Texture2D crop = texture.CropAndResize(213, 166);
        // CropAndResize may return the same texture, so the source is destroyed only when a new
        // one was made.
        if (!ReferenceEquals(crop, texture))
            Destroy(texture);

        SetTexture(fileSystemImg, crop);
        // The path is set only after the picture is shown, so a failure earlier leaves
        // lastLoadedFile unchanged.
        lastLoadedFile = path;
    }

    private void OnTextureLoaded(Texture t)
    {
        SetTexture(loadedSmallImg, t as Texture2D);
    }

    private void Unload(Image img)
    {
        if (img.sprite != null)
        {
            // When UnUse returns false, the texture is destroyed and the sprite cleared. Otherwise
            // the sprite is left in place.
            var result = img.sprite.texture.UnUse();
            if (!result)
            {
                Destroy(img.sprite.texture);
                img.sprite = null;
            }
        }
    }

    private void SetTexture(Image img, Texture2D texture)
    {
        // The two images exclude each other: showing one hides and unloads the other.
        Image secondImg = img == fileSystemImg ? loadedSmallImg : fileSystemImg;

        secondImg.gameObject.SetActive(false);

        bool state = false;
        Unload(img);
        Unload(secondImg);

        // A null texture, such as one from a failed cast in OnTextureLoaded, brings back the
        // default image.
        if (texture != null)
        {
            Rect rect = new Rect();
            rect.width = texture.width;
            rect.height = texture.height;

            // The sprite covers the whole texture, with its pivot at the bottom-left corner.
            img.sprite = Sprite.Create(texture, rect, Vector2.zero);

            state = true;
        }

        img.gameObject.SetActive(state);
        defaultImg.gameObject.SetActive(!state);
    }
}

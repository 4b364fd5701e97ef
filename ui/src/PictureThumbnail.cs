/*
 * Shows a small preview of a chosen PNG or JPG file in a UI Image, with buttons to pick and to
 * clear it. Picking goes through a lock check and the attach window into AddAttachment, which
 * checks the file type and size before setting ThumbnailFilePath. Each change of that path raises
 * OnThumbnailFilePathWasChanged, which Initialize wires to Refresh, so the image is downloaded and
 * its sprite rebuilt. Initialize must run before the buttons are used.
 */
using System;
using System.IO;
using amazon.lib;
using aux;
using UnityEngine;
using UnityEngine.UI;
using DorviLin;

[System.Serializable]
public sealed class PictureThumbnail
{
	public event Action<string> OnThumbnailFilePathWasChanged;

	private string _thumbnailFilePath;

	[SerializeField]
	private Image loadedSmallImg;

	[SerializeField]
	private Button chooseImgBtn;

	[SerializeField]
	private Button clearBtn;

	public string ThumbnailFilePath
	{
		get
		{
			return _thumbnailFilePath;
		}//get

		set
		{
			// The comparison ignores case, so changing "a.PNG" to "a.png" neither stores the new
			// text nor raises the event.
			if(string.Compare(_thumbnailFilePath, value, true) == 0)
			{
				return;
			}//if

			_thumbnailFilePath = value;

			if(OnThumbnailFilePathWasChanged != null)
			{
				OnThumbnailFilePathWasChanged(_thumbnailFilePath);
			}//if
		}//set
	}//prop

	public void Initialize()
	{
		chooseImgBtn.onClick.AddListener(BrowseButtonWasClickedHandler);
		clearBtn.onClick.AddListener(HandleOnClearClick);

		// Each call to Initialize adds another set of listeners, so it is meant to run once.
		OnThumbnailFilePathWasChanged += delegate(string path)
		{
			Refresh();
		};//lambda

        // Picking a file is disabled on iPhone and Android players, while the clear button is
        // governed by Refresh.
        bool interactive = Application.platform != RuntimePlatform.IPhonePlayer &&  Application.platform != RuntimePlatform.Android;

        chooseImgBtn.interactable = interactive;
    }//Function

	public void Refresh()
	{
		clearBtn.interactable = !string.IsNullOrEmpty(ThumbnailFilePath);
		RefreshImage(ThumbnailFilePath);
	}//Function

	private void RefreshImage(string previewUrl)
	{
		if(!string.IsNullOrEmpty(previewUrl))
		{
			// An empty path skips the download and clears the image through OnTextureLoaded(null).
			ProjectHelper.RequestToDownloadImage(previewUrl, true, FilterMode.Point, OnTextureLoaded);
		}
		else
		{
			OnTextureLoaded(null);
		}//if
	}//Function

	private void HandleOnClearClick()
	{
		// The old sprite is released first. The setter then fires Refresh, whose empty path clears
		// the image again, which by then only hides it.
		Unload(loadedSmallImg);
		ThumbnailFilePath = string.Empty;
	}//Function

	private void BrowseButtonWasClickedHandler()
	{
		if(ViewerMaster.instance.IsLockHostDB)
		{
			Singleton<MessageBoxWindow>.Instance.ShowError(UserText.ErrorProjectIsLocked);
			return;
		}//if

		Singleton<AttachPictureWindow>.Instance.BeginInvoke(AddAttachment, AttachPictureWindow.FilterMode.PICTURE);
	}//Function

	private void AddAttachment(bool result, string path)
	{
		if(!result || string.IsNullOrEmpty(path))
		{
			return;
		}//if

		string lowerCasePath = path.ToLower();
		bool isPng = lowerCasePath.EndsWith(".png");
		bool isJpg = lowerCasePath.EndsWith(".jpg");

		if(!isPng && !isJpg)
		{
			Trace.Error(string.Format(UserText.WrongImageType, lowerCasePath));
			return;
		}//if

		try
		{
			byte[] data = File.ReadAllBytes(path);

			if(data.Length > Web.MAX_UPLOAD_SIZE)
			{
				// MAX_UPLOAD_SIZE is compared with a byte count and shown in megabytes, e.g.
				// 5242880 bytes / (1024 * 1024) = 5.
				string message = string.Format(UserText.AttachmentTextSizeIsLimited, Web.MAX_UPLOAD_SIZE / (1024f * 1024f));
				Trace.Warning(message);
				return;
			}//if

			ThumbnailFilePath = path;
		}
		catch(Exception ex)
		{
			Debug.LogException(ex);
		}//try-catch
	}//Function

	private void OnTextureLoaded(Texture t)
	{
		Texture2D tex = t as Texture2D;
		SetTexture(loadedSmallImg, tex);
	}//Function

	private static void Unload(Image img)
	{
		if(img.sprite != null)
		{
			Texture2D tex = img.sprite.texture;
			// The texture is destroyed only when UnUse reports that nothing else uses it, while
			// the sprite is destroyed either way.
			bool isUsed = TextureCacheExtension.UnUse(tex);

			if(!isUsed)
			{
				UnityEngine.Object.Destroy(tex);
			}//if

			UnityEngine.Object.Destroy(img.sprite);
			img.sprite = null;
		}//if

		img.enabled = false;
	}//Function

	private static void SetTexture(Image img, Texture2D texture)
	{
		Unload(img);

		if(texture != null)
		{
			// The rect starts at 0,0 and spans the whole texture, and the pivot Vector2.zero is
			// its bottom-left corner.
			Rect r = new Rect();
			{
				r.width = texture.width;
				r.height = texture.height;
			}//initializer

			img.sprite = Sprite.Create(texture, r, Vector2.zero);
			img.enabled = true;
		}//if
	}//Function
}//Class

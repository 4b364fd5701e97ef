/*
 * Swaps the mouse cursor while the pointer is over an iGUI area, but only after Enable has set the
 * active flag. Hover callbacks wired in Start and button presses polled in Update choose among the
 * area, pressed and default cursors. The callbacks and Update share isMouseOverHandArea, so a
 * press outside the area leaves the cursor alone and a release there restores the default.
 */
using System;
using aux;
using iGUI;
using UnityEngine;

public class CursorArea : MonoBehaviour
{
	[Serializable]
	public class CursorData
	{
		public Texture2D texture;

		/// <summary>
		/// The pivot is a fraction of the texture size, and SetCursor multiplies it by width and
		/// height: (0.5, 0.5) on a 32x32 texture gives a hotspot of (16, 16).
		/// </summary>
		public Vector2 pivot;
	}

	[SerializeField]
	public iGUIElement area;

	[SerializeField]
	private CursorData defaultCursor;

	[SerializeField]
	private CursorData areaCursor;

	[SerializeField]
	private CursorData areaCursorPressed;

	private bool isMouseOverHandArea;
	private bool isActive;

	private void Start()
	{
		area.mouseOverCallback += (element) =>
			{
				if (!isActive)
					return;
				SetCursor(areaCursor);
				isMouseOverHandArea = true;
			};
		
		area.mouseOutCallback += (element) =>
			{
				isMouseOverHandArea = false;
				if (isActive)
					SetDefaultCursor();
			};
	}

	private void Update()
	{
		if (!isActive)
			return;
		
		if(Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
		{
			if (isMouseOverHandArea)
				SetCursor(areaCursorPressed);
		}

		if(Input.GetMouseButtonUp(0) || Input.GetMouseButtonUp(1))
		{
			if (isMouseOverHandArea)
				SetCursor(areaCursor);
			else
				SetDefaultCursor();
		}
	}

	public void SetTextures(CursorData areaCursor, CursorData cursorTexturePressed, CursorData defaultTex)
	{
		defaultCursor = defaultTex;
		this.areaCursor = areaCursor;
		areaCursorPressed = cursorTexturePressed;

		if (isActive)
		{
			// Disabling and then enabling applies the new textures at once, picking the area or
			// default cursor from the current mouse position.
			Disable();
			Enable();
		}
	}

	public void Enable()
	{
		isActive = true;
		if (area.rect.Contains(UnityHelpers.ui3MousePosition))
		{
			SetCursor(areaCursor);
			isMouseOverHandArea = true;
		}
		else
		{
			SetDefaultCursor();
		}
	}

	public void Disable()
	{
		isActive = false;
		isMouseOverHandArea = false;
		SetDefaultCursor();
	}

	private void SetCursor(CursorData data)
	{
		var texture = data.texture;
		if (texture != null)
		{
			Cursor.SetCursor(texture, new Vector2(texture.width * data.pivot.x, texture.height * data.pivot.y), CursorMode.ForceSoftware);
		}
		else
		{
			Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
		}
	}

	private void SetDefaultCursor()
	{
		SetCursor(defaultCursor);
	}
}

// Stand-in for the game engine's UI library: graphics (Graphic, MaskableGraphic, Text, Image, RawImage), masks, raycaster, scaler.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
	public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }

	public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

	[RequireComponent(typeof(RectTransform))]
	[RequireComponent(typeof(CanvasRenderer))]
	public abstract class Graphic : UIBehaviour {
		[SerializeField]
		private Color m_Color = Color.white;
		[SerializeField]
		private Material m_Material;

		public virtual Color color {
			get { return m_Color; }
			set {
				if(m_Color != value) {
					m_Color = value;
					SetVerticesDirty();
				}
			}
		}

		public virtual Material material {
			get { return m_Material; }
			set { m_Material = value; }
		}

		public virtual Texture mainTexture {
			get { return null; }
		}

		public virtual bool raycastTarget { get; set; } = true;

		public RectTransform rectTransform {
			get { return transform as RectTransform; }
		}

		public Canvas canvas {
			get { return GetComponentInParent<Canvas>(); }
		}

		internal void SetAllDirty() {
			SetLayoutDirty();
			SetVerticesDirty();
		}

		internal void SetLayoutDirty() {
			if(rectTransform != null) {
				LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
			}
		}

		/// <summary>
		/// This is empty here. In Unity it queues the graphic's mesh to be rebuilt before the
		/// canvas is drawn.
		/// </summary>
		internal void SetVerticesDirty() {
		}

		/// <summary>
		/// Only the rectangle is tested here. Unity's Graphic.Raycast also asks each
		/// ICanvasRaycastFilter on the object and its parents, such as masks and canvas groups,
		/// whether the point counts.
		/// </summary>
		public virtual bool Raycast(Vector2 sp, Camera eventCamera) {
			return isActiveAndEnabled && RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
		}

		protected override void OnEnable() {
			SetAllDirty();
		}

		protected override void OnDisable() {
			SetLayoutDirty();
		}
	}

	/// <summary>
	/// This is empty here. Unity's MaskableGraphic adds masking and clipping support, such as the
	/// maskable flag and the stencil material.
	/// </summary>
	public abstract class MaskableGraphic : Graphic {
	}

	/// <summary>A text label; its generator lays text out with the stand-in's deterministic metrics.</summary>
	public class Text : MaskableGraphic, ILayoutElement {
		[SerializeField]
		protected string m_Text = string.Empty;
		[SerializeField]
		private Font m_Font;
		[SerializeField]
		private int m_FontSize = 14;
		[SerializeField]
		private TextAnchor m_Alignment;
		[SerializeField]
		private HorizontalWrapMode m_HorizontalOverflow;
		[SerializeField]
		private VerticalWrapMode m_VerticalOverflow;
		[SerializeField]
		private float m_LineSpacing = 1f;
		[NonSerialized]
		private TextGenerator generator;
		[NonSerialized]
		private TextGenerator layoutGenerator;
		[NonSerialized]
		private string generatedKey;

		public virtual string text {
			get { return m_Text; }
			set {
				value = value ?? string.Empty;
				if(m_Text == value) {
					return;
				}
				m_Text = value;
				SetVerticesDirty();
				SetLayoutDirty();
			}
		}

		public Font font {
			get { return m_Font; }
			set { m_Font = value; SetAllDirty(); }
		}

		public int fontSize {
			get { return m_FontSize; }
			set { m_FontSize = value; SetAllDirty(); }
		}

		public float pixelsPerUnit {
			get {
				Canvas c = canvas;
				return c != null ? c.scaleFactor : 1f;
			}
		}

		public override Texture mainTexture {
			get { return null; }
		}

		public TextGenerationSettings GetGenerationSettings(Vector2 extents) {
			return new TextGenerationSettings {
				font = m_Font,
				fontSize = m_FontSize,
				textAnchor = m_Alignment,
				lineSpacing = m_LineSpacing,
				horizontalOverflow = m_HorizontalOverflow,
				verticalOverflow = m_VerticalOverflow,
				generationExtents = extents,
				pivot = rectTransform != null ? rectTransform.pivot : new Vector2(0.5f, 0.5f),
				scaleFactor = pixelsPerUnit
			};
		}

		/// <summary>The generator filled with the current text in the current rectangle (refilled when either changed).</summary>
		public TextGenerator cachedTextGenerator {
			get {
				if(generator == null) {
					generator = new TextGenerator();
				}
				Vector2 size = rectTransform != null ? rectTransform.rect.size : Vector2.zero;
				string key = m_Text + "\u0001" + size + "\u0001" + m_FontSize + "\u0001" + m_HorizontalOverflow + m_VerticalOverflow + m_LineSpacing;
				if(key != generatedKey) {
					generatedKey = key;
					TextGenerationSettings settings = GetGenerationSettings(size);
					generator.Populate(m_Text, settings);
					ShortenTextHere(settings);
				}
				return generator;
			}
		}

		private TextGenerator LayoutGenerator {
			get { return layoutGenerator ?? (layoutGenerator = new TextGenerator()); }
		}

		/// <summary>Called after the generator was filled with the text, so a subclass can refill it (e.g. a shortened text).</summary>
		protected virtual void ShortenTextHere(TextGenerationSettings settings) {
		}

		public virtual float minWidth { get { return 0f; } }

		public virtual float preferredWidth {
			get { return LayoutGenerator.GetPreferredWidth(m_Text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit; }
		}

		public virtual float flexibleWidth { get { return -1f; } }
		public virtual float minHeight { get { return 0f; } }

		public virtual float preferredHeight {
			get {
				Vector2 size = rectTransform != null ? rectTransform.rect.size : Vector2.zero;
				return LayoutGenerator.GetPreferredHeight(m_Text, GetGenerationSettings(new Vector2(size.x, 0f))) / pixelsPerUnit;
			}
		}

		public virtual float flexibleHeight { get { return -1f; } }
		public virtual int layoutPriority { get { return 0; } }

		public virtual void CalculateLayoutInputHorizontal() {
		}

		public virtual void CalculateLayoutInputVertical() {
		}
	}

	public class Image : MaskableGraphic, ILayoutElement {
		[SerializeField]
		private Sprite m_Sprite;
		[NonSerialized]
		private Sprite m_OverrideSprite;

		public Sprite sprite {
			get { return m_Sprite; }
			set {
				if(m_Sprite != value) {
					m_Sprite = value;
					SetAllDirty();
				}
			}
		}

		/// <summary>Shown instead of sprite while set.</summary>
		public Sprite overrideSprite {
			get { return m_OverrideSprite != null ? m_OverrideSprite : m_Sprite; }
			set { m_OverrideSprite = value; SetAllDirty(); }
		}

		public override Texture mainTexture {
			get { return overrideSprite != null ? overrideSprite.texture : null; }
		}

		public virtual float minWidth { get { return 0f; } }
		public virtual float preferredWidth { get { return overrideSprite != null ? overrideSprite.rect.width : 0f; } }
		public virtual float flexibleWidth { get { return -1f; } }
		public virtual float minHeight { get { return 0f; } }
		public virtual float preferredHeight { get { return overrideSprite != null ? overrideSprite.rect.height : 0f; } }
		public virtual float flexibleHeight { get { return -1f; } }
		public virtual int layoutPriority { get { return 0; } }

		public virtual void CalculateLayoutInputHorizontal() {
		}

		public virtual void CalculateLayoutInputVertical() {
		}
	}

	public class RawImage : MaskableGraphic {
		[SerializeField]
		private Texture m_Texture;

		public Texture texture {
			get { return m_Texture; }
			set {
				if(m_Texture != value) {
					m_Texture = value;
					SetVerticesDirty();
				}
			}
		}

		public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);

		public override Texture mainTexture {
			get { return m_Texture; }
		}
	}

	/// <summary>Finds the canvas's raycast-target graphics under the pointer, the one drawn last (on top) first.</summary>
	[RequireComponent(typeof(Canvas))]
	public class GraphicRaycaster : BaseRaycaster {
		public override Camera eventCamera {
			get {
				Canvas c = GetComponent<Canvas>();
				return c == null || c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera;
			}
		}

		internal override int SortOrder {
			get {
				Canvas c = GetComponent<Canvas>();
				return c != null ? c.sortingOrder : 0;
			}
		}

		/// <summary>
		/// Depth here is the graphic's index in the child search, so later children get larger
		/// values. Unity takes the drawing depth from each graphic's canvas renderer and sorts the
		/// hits deepest first.
		/// </summary>
		public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList) {
			Graphic[] graphics = GetComponentsInChildren<Graphic>();
			for(int i = graphics.Length - 1; i >= 0; i--) {
				Graphic g = graphics[i];
				if(!g.raycastTarget || !g.isActiveAndEnabled || g.rectTransform == null || !BlocksRaycasts(g.gameObject)) {
					continue;
				}
				if(g.Raycast(eventData.position, eventCamera)) {
					resultAppendList.Add(new RaycastResult { gameObject = g.gameObject, depth = i, sortingOrder = SortOrder, screenPosition = eventData.position });
				}
			}
		}

		private static bool BlocksRaycasts(GameObject go) {
			for(Transform t = go.transform; t != null; t = t.parent) {
				foreach(CanvasGroup g in t.GetComponents<CanvasGroup>()) {
					if(!g.enabled) {
						continue;
					}
					if(!g.blocksRaycasts) {
						return false;
					}
					if(g.ignoreParentGroups) {
						return true;
					}
				}
			}
			return true;
		}
	}

	public class CanvasScaler : UIBehaviour {
		public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }

		[SerializeField]
		private float factor = 1f;

		/// <summary>
		/// This is stored but never read here, so only scaleFactor reaches the canvas. Unity's
		/// scaler recomputes the factor every frame from the mode, using the reference resolution
		/// or the physical size.
		/// </summary>
		public ScaleMode uiScaleMode { get; set; }

		/// <summary>The scale the canvas gets (kept on the Canvas on this object).</summary>
		public float scaleFactor {
			get { return factor; }
			set {
				factor = Mathf.Max(0.01f, value);
				Canvas c = GetComponent<Canvas>();
				if(c != null) {
					c.scaleFactor = factor;
				}
			}
		}

		protected override void OnEnable() {
			scaleFactor = factor;
		}
	}
}

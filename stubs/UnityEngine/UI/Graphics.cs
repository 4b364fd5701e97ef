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

		public static Material defaultGraphicMaterial { get; } = new Material((Shader)null) { name = "Default UI Material" };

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
			get { return m_Material != null ? m_Material : defaultMaterial; }
			set { m_Material = value; }
		}

		public virtual Material defaultMaterial {
			get { return defaultGraphicMaterial; }
		}

		public virtual Material materialForRendering {
			get { return material; }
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

		public CanvasRenderer canvasRenderer {
			get { return GetComponent<CanvasRenderer>(); }
		}

		public int depth {
			get { return transform.GetSiblingIndex(); }
		}

		public virtual void SetAllDirty() {
			SetLayoutDirty();
			SetVerticesDirty();
			SetMaterialDirty();
		}

		public virtual void SetLayoutDirty() {
			if(rectTransform != null) {
				LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
			}
		}

		public virtual void SetVerticesDirty() {
		}

		public virtual void SetMaterialDirty() {
		}

		public virtual void SetNativeSize() {
		}

		public virtual void Rebuild(CanvasUpdate update) {
		}

		public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) {
			color = targetColor;
		}

		public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) {
			CanvasRenderer r = canvasRenderer;
			if(r != null) {
				r.SetAlpha(alpha);
			}
		}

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

	public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }

	public abstract class MaskableGraphic : Graphic {
		public bool maskable { get; set; } = true;

		public virtual void RecalculateMasking() {
		}

		public virtual void RecalculateClipping() {
		}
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
		private FontStyle m_FontStyle;
		[SerializeField]
		private TextAnchor m_Alignment;
		[SerializeField]
		private bool m_RichText = true;
		[SerializeField]
		private bool m_BestFit;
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

		public FontStyle fontStyle {
			get { return m_FontStyle; }
			set { m_FontStyle = value; SetAllDirty(); }
		}

		public TextAnchor alignment {
			get { return m_Alignment; }
			set { m_Alignment = value; SetVerticesDirty(); }
		}

		public bool supportRichText {
			get { return m_RichText; }
			set { m_RichText = value; SetAllDirty(); }
		}

		public bool resizeTextForBestFit {
			get { return m_BestFit; }
			set { m_BestFit = value; SetAllDirty(); }
		}

		public int resizeTextMinSize { get; set; } = 10;
		public int resizeTextMaxSize { get; set; } = 40;
		public bool alignByGeometry { get; set; }

		public HorizontalWrapMode horizontalOverflow {
			get { return m_HorizontalOverflow; }
			set { m_HorizontalOverflow = value; SetAllDirty(); }
		}

		public VerticalWrapMode verticalOverflow {
			get { return m_VerticalOverflow; }
			set { m_VerticalOverflow = value; SetAllDirty(); }
		}

		public float lineSpacing {
			get { return m_LineSpacing; }
			set { m_LineSpacing = value; SetAllDirty(); }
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
				fontStyle = m_FontStyle,
				textAnchor = m_Alignment,
				richText = m_RichText,
				lineSpacing = m_LineSpacing,
				horizontalOverflow = m_HorizontalOverflow,
				verticalOverflow = m_VerticalOverflow,
				resizeTextForBestFit = m_BestFit,
				generationExtents = extents,
				pivot = rectTransform != null ? rectTransform.pivot : new Vector2(0.5f, 0.5f),
				scaleFactor = pixelsPerUnit,
				updateBounds = false,
				generateOutOfBounds = true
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

		public TextGenerator cachedTextGeneratorForLayout {
			get { return layoutGenerator ?? (layoutGenerator = new TextGenerator()); }
		}

		/// <summary>Called after the generator was filled with the text, so a subclass can refill it (e.g. a shortened text).</summary>
		protected virtual void ShortenTextHere(TextGenerationSettings settings) {
		}

		public static Action<Text> OnDirtyText;

		public virtual float minWidth { get { return 0f; } }

		public virtual float preferredWidth {
			get { return cachedTextGeneratorForLayout.GetPreferredWidth(m_Text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit; }
		}

		public virtual float flexibleWidth { get { return -1f; } }
		public virtual float minHeight { get { return 0f; } }

		public virtual float preferredHeight {
			get {
				Vector2 size = rectTransform != null ? rectTransform.rect.size : Vector2.zero;
				return cachedTextGeneratorForLayout.GetPreferredHeight(m_Text, GetGenerationSettings(new Vector2(size.x, 0f))) / pixelsPerUnit;
			}
		}

		public virtual float flexibleHeight { get { return -1f; } }
		public virtual int layoutPriority { get { return 0; } }

		public virtual void CalculateLayoutInputHorizontal() {
		}

		public virtual void CalculateLayoutInputVertical() {
		}

		public void FontTextureChanged() {
		}

		public override string ToString() {
			return base.ToString();
		}
	}

	public class Image : MaskableGraphic, ILayoutElement {
		public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }

		public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }

		[SerializeField]
		private Sprite m_Sprite;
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

		public Sprite overrideSprite {
			get { return m_OverrideSprite != null ? m_OverrideSprite : m_Sprite; }
			set { m_OverrideSprite = value; SetAllDirty(); }
		}

		public Type type { get; set; }
		public bool preserveAspect { get; set; }
		public bool fillCenter { get; set; } = true;
		public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
		public float fillAmount { get; set; } = 1f;
		public bool fillClockwise { get; set; } = true;
		public int fillOrigin { get; set; }
		public float alphaHitTestMinimumThreshold { get; set; }

		public override Texture mainTexture {
			get { return overrideSprite != null ? overrideSprite.texture : null; }
		}

		public bool hasBorder {
			get { return overrideSprite != null && overrideSprite.border.sqrMagnitude > 0f; }
		}

		public override void SetNativeSize() {
			if(overrideSprite != null && rectTransform != null) {
				rectTransform.anchorMax = rectTransform.anchorMin;
				rectTransform.sizeDelta = overrideSprite.rect.size;
			}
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

		public override void SetNativeSize() {
			if(m_Texture != null && rectTransform != null) {
				rectTransform.anchorMax = rectTransform.anchorMin;
				rectTransform.sizeDelta = new Vector2(m_Texture.width * uvRect.width, m_Texture.height * uvRect.height);
			}
		}
	}

	public class Mask : UIBehaviour {
		public bool showMaskGraphic { get; set; } = true;

		public RectTransform rectTransform {
			get { return transform as RectTransform; }
		}

		public virtual bool MaskEnabled() {
			return IsActive();
		}
	}

	public class RectMask2D : UIBehaviour {
		public RectTransform rectTransform {
			get { return transform as RectTransform; }
		}
	}

	public class GraphicRaycaster : BaseRaycaster {
		public bool ignoreReversedGraphics { get; set; } = true;

		public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList) {
		}
	}

	public abstract class BaseMeshEffect : UIBehaviour {
	}

	public class Shadow : BaseMeshEffect {
		public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
		public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
		public bool useGraphicAlpha { get; set; } = true;
	}

	public class Outline : Shadow {
	}

	public class CanvasScaler : UIBehaviour {
		public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }

		public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

		private float factor = 1f;

		public ScaleMode uiScaleMode { get; set; }
		public ScreenMatchMode screenMatchMode { get; set; }
		public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
		public float matchWidthOrHeight { get; set; }
		public float referencePixelsPerUnit { get; set; } = 100f;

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

	public class ContentSizeFitter : UIBehaviour {
		public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }

		public FitMode horizontalFit { get; set; }
		public FitMode verticalFit { get; set; }
	}
}

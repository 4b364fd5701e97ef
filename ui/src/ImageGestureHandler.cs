using System;
using UnityEngine;
using iGUI;
using aux;


///<summary>
///ImageGestureHandler
///DocOutlinerView의 이미지 컨트롤
///  - 기본 이미지 컨트롤(드래그, 줌, 확장 렌더링)
///  - 확장이미지(3D)를 그리기위한 Rect정보 계산. (Zoom in,out 배율 적용은 BlueprintViewer에서)
///    이후 이미지 컨트롤은 모두 3D 이미지 위에서 동작하며 클릭에 대한 값은 GestureRecognizer에서
///    1차 적으로 2D 기준으로 계산을 했기 때문에 보정에 대한 수식은 따로 있음.
///
///    [1] Mouse          -> [2] GestureRecognizer -> [3] DocOutlinerView(IGestureHandler) -> [4] Image/Blueprint(IGestureHandler)
///                       마우스 입력                  마우스 입력 분석                 제스쳐 명령                         이미지/화면 컨트롤 
///              
///
///   ImageGesture  :  ImageGestureHandler (마우스 입력 분석) : 마우스 드래그시 딜레이 (20px) - Click 하였을 때 이미지 수정 기준?
///   ScreenGesture :  ScreenHandler       (스크린 컨트롤)    : 마우스 드래그시 딜레이 (20px-Vim에서 설정경 c.f. PageControl::isClick(...))
/// </summary>
public class ImageGestureHandler : MonoBehaviour, IGestureHandler, IZoomButtonsHandler
{
	[SerializeField] iGUIImage image;
    public event System.Action OnDoubleClick;
	
	public virtual bool BlockMouseDown ( Vector2 mouse ) { return false; }
	
	#region Blueprint control
	/// <summary>
	/// Sets scale and the unscaled size only; position is left as it was, so callers usually follow
	/// with FitTo or ApplyPosition.
	/// </summary>
	public void Reset ( Vector2 size, float scale )
	{
		image.scale = new Vector2(scale,scale);
		image.setWidth(size.x);
		image.setHeight(size.y);
	}
	
    public void FitHandler() { FitTo( image.container.rect.size ); }


    public void ApplyPosition(ImgProps props)
    {
        // Saved positions are relative to the container's absolute origin at save time; the
        // difference re-anchors them if the container has moved since.
        Vector2 diff = props.absoluteOffset - image.container.getAbsoluteRectNonScaled().position;
        image.setPosition(props.position + diff);
        image.scale = new Vector2(props.scale, props.scale);
        image.container.refreshRect();
    }

    /// <summary>
    /// Fits a normalized sub-rectangle of the page to the screen and returns the panel size needed
    /// to show it. Example: page 1000x800, uvRect (0.5,0,0.5,0.5) gives region (500,0,500,400); it
    /// fits without scaling, so scale stays 1.
    /// </summary>
    public Vector2 FitToUVRect( Rect uvRect )
    {
        var pagesize = new Vector2(image.image.width, image.image.height);
        Rect region = new Rect(uvRect.x * pagesize.x, uvRect.y * pagesize.y, uvRect.width * pagesize.x, uvRect.height * pagesize.y);

        Vector2 latest = new Vector2(aux.UnityHelpers.ui3ScreenWidth, aux.UnityHelpers.ui3ScreenHeight);

        Vector2 size = region.size;
        Vector2 panelSize = region.size;
        float scale = 1;
        // Scales only down, never up: a region smaller than the screen keeps scale 1, and
        // panelSize then stays region.size without the DPI factor.
        if (size.x > latest.x || size.y > latest.y)
        {
            float ratioInit = size.x / size.y;
            float ratio = latest.x / latest.y;
            if (ratio > ratioInit)
            {
                scale = latest.y / size.y;
                panelSize = new Vector2(size.x * scale, aux.UnityHelpers.ui3ScreenHeight) * RetinaSupport.uiDPIScale;
            }
            else
            {
                scale = latest.x / size.x;
                panelSize = new Vector2( aux.UnityHelpers.ui3ScreenWidth, size.y * scale) * RetinaSupport.uiDPIScale;
            }
        }

        image.scale = new Vector2( scale, scale);

        // Image scaling pivots on the page centre, so the offset is corrected by (1 - scale) times
        // the region's distance from that centre.
        Vector2 center = region.position - pagesize*0.5f;
        Vector2 pos = -new Vector2(region.x, region.y);
        pos = pos + (1 - scale) * center;

        // Floor and the 1px and 2px inset keep edges on whole pixels and slightly inside the
        // panel.
        pos.x = Mathf.FloorToInt(pos.x - 1);
        pos.y = Mathf.FloorToInt(pos.y - 1);

        panelSize.x = Mathf.FloorToInt(panelSize.x - 2);
        panelSize.y = Mathf.FloorToInt(panelSize.y - 2);

        pos = checkPositionForSmallVaules(pos, Vector2.zero);
        image.setPosition(pos);
        image.container.refreshRect();

        return panelSize;
    }

    /// <summary>
    /// Fits the whole page inside holderSize keeping aspect ratio, then centres it. Example: page
    /// 2000x1000 in 800x800 gives scale 0.4.
    /// </summary>
    public void FitTo(Vector2 holderSize)
	{
		float scale = 1;
		Vector2 pagesize = new Vector2(image.image.width, image.image.height);
		Vector2 pos = Vector2.zero;
		// A zero holder or page dimension gives an infinite or NaN ratio here.
		if ( pagesize.x > holderSize.x || pagesize.y > holderSize.y )
		{
			// fake isPortrait
			float ratioInit = pagesize.x / pagesize.y;
			float ratio = holderSize.x / holderSize.y;
			if ( ratio > ratioInit )
			{
				scale = holderSize.y / pagesize.y;
			}
			else
			{
				scale = holderSize.x / pagesize.x;
			}
		}
		
		image.scale = new Vector2(scale, scale);
		// Centring uses the unscaled page size; this works because scaling pivots on the image
		// centre.
		pos = (holderSize - pagesize) * 0.5f;
        pos = checkPositionForSmallVaules(pos, Vector2.zero);
		image.setPosition(pos);
		image.container.refreshRect();
	}
	
	public void CheckForBetterHorisontalPosition ( float xMin, float xMax )
	{
		Rect cr = GetRect();
		float delta = CheckForBetterHorisontalPosition(xMin, xMax, cr.xMin, cr.xMax);
		if ( delta != 0 ) 
		{
            var pos = new Vector2(image.positionAndSize.x + delta, image.positionAndSize.y);
            pos = checkPositionForSmallVaules(pos, Vector2.zero);
			image.setPosition(pos);
			image.container.refreshRect();
		}
	}
	
	///<summary>
	///CheckForBetterHorisontalPosition : PageOutlinerImage의 위치를 조정
	///                                  X: 페이지와 아웃라이너와 Xmax, Xmin 차이만큼
	///                                  Y: x축의 범위? (x축의 범위내의 페이지 이동, 짤림방지)
	///</summary>
	public static float CheckForBetterHorisontalPosition ( float xMin, float xMax, float currentXMin, float currentXMax )
	{
		// only X axis should be adjusted [ outliner size / page size should be rounded ]
		float delta1 = xMax - currentXMax;
		float delta2 = currentXMin - xMin;
		// Both edges inside or both outside: no shift.
		if ( Mathf.Sign(delta1) == Mathf.Sign(delta2) ) return 0f;
		// need move image along X only @!!!!!
		return Mathf.Sign(delta1) * Mathf.Min( Mathf.Abs(delta1), Mathf.Abs(delta2) );
	}
    /// <summary>
    /// Snaps any coordinate within plus or minus 2 to exactly -2, 0 or 2, following the sign of
    /// delta. With a zero delta it snaps to 0.
    /// </summary>
    private Vector2 checkPositionForSmallVaules(Vector2 pos, Vector2 delta)
    {
        if (pos.x >= -2 && pos.x <= 2)
        {
            if (delta.x > 0)
            {
                pos.x = 2;
            }
            else if (delta.x < 0)
            {
                pos.x = -2;
            }
            else
            {
                pos.x = 0;
            }
        }

        if (pos.y >= -2 && pos.y <= 2)
        {
            if (delta.y > 0)
            {
                pos.y = 2;
            }
            else if (delta.y < 0)
            {
                pos.y = -2;
            }
            else
            {
                pos.y = 0;
            }
        }
        return pos;
    }

    public Rect GetRect()
	{
		return new Rect(GetImgPosition(),GetImgSize());
	}
	
	public ImgProps GetProps()
	{
        return new ImgProps( image.positionAndSize.position, image.scale.x, image.container.getAbsoluteRectNonScaled().position );
	}

    public class ImgProps
    {
        public Vector2 position;
        public float scale;
        public Vector2 absoluteOffset;

        public ImgProps(Vector2 offset, float scale, Vector2 absoluteOffset )
        {
            this.position = offset;
            this.scale = scale;
            this.absoluteOffset = absoluteOffset;
        }
    }
	
	#endregion
	
	#region Gesture

    /// <summary>
    /// Zoom을 It고 center는 view좌표계의 값
    /// drawing area는 y축 방향이 반대라서 (원점을 좌 하단에서 상단으로 이동해야 한다.)
    /// imageworld coordinate에서의 값은 다음의 수식으로 계산된다.
    /// 픽셀의 중심은 .5pixel-size(pixel-coordinate) 이며 (UNITY벡터가 double float가 아니라서 정수가 되지 않는다.
    /// </summary>
    public bool ZoomGesture(Vector2 center, float value) {
        // Screen Y grows downward and the drawing area Y grows upward, so Y is flipped before
        // zooming.
        center.y = aux.UnityHelpers.ui3ScreenHeight - center.y; // converting based on bottom-up drawing
        // The gesture value is a relative change, so 0 means no zoom.
        Zoom(center, value + 1);

        return true;
    }
    public bool ZoomWheel(Vector2 center, float value) {
        center.y = aux.UnityHelpers.ui3ScreenHeight - center.y; // converting based on bottom-up drawing
        // Only the sign of the wheel value matters: each step zooms by a fixed 1.2 in or out.
        if (value > 0)
        {
            Zoom(center, zoomKf);
        }
        else
        {
            Zoom(center, 1f / zoomKf);
        }

        return true;
    }

    public void ZoomInHandler() {
        Vector2 center = GetImgPosition() + GetImgSize() * 0.5f;
        Zoom(center, zoomKf);
    }

    public void ZoomOutHandler() {
        Vector2 center = GetImgPosition() + GetImgSize() * 0.5f;
        Zoom(center, 1f / zoomKf);
    }
	
	#region Private
	/// <summary>
	/// Visual top-left of the scaled image. The stored position is unscaled and scaling pivots on
	/// the centre, so it is offset by (1 - scale) times half the size.
	/// </summary>
	private Vector2 GetImgPosition()
	{
        Rect pr = image.positionAndSize;
        Vector2 offs = pr.position;
        offs += (1f - image.scale.x)*pr.size*0.5f;
		return offs;
	}
	
	private Vector2 GetImgSize()
	{
        Vector2 size = image.positionAndSize.size;
        return size * image.scale.x;
	}
	
	private void DeltaImgPosition(Vector2 delta)
	{
		Vector2 pos = image.positionAndSize.position + delta;
        pos = checkPositionForSmallVaules(pos, delta);  // '0' Position은 계산에서 합이 두번 더해 걸리는 경우 존재..decimal point 오차가 나는 경우도 있음..
		image.setPosition(pos);
	}
	
	private float maxZoom = 50f;
	private float minZoom = 0.2f;
    private float zoomKf = 1.2f;
	/// <summary>
	/// The factor is clamped so the resulting scale stays within 0.2 to 50. Example: scale 45 times
	/// 1.2 becomes factor 50/45.
	/// </summary>
	private void Zoom( Vector2 mousePosInPicCoords, float value)
	{
		float newScale = image.scale.x*value;
		if( newScale > maxZoom )
			value = maxZoom / image.scale.x;
		else if ( newScale < minZoom )
			value = minZoom / image.scale.x;
        Vector2 origin = mousePosInPicCoords - GetImgPosition();
		Vector2 scl = origin*value;
		Vector2 org = 0.5f*(1f-value)*GetImgSize();
		// The shift keeps the point under the cursor fixed and removes the centre-pivot drift that
		// scaling adds.
		Vector2 shift = origin - scl- org;
        
		image.scale *= value;
        DeltaImgPosition(shift);
		image.container.refreshRect();
	}
	#endregion

	#endregion
	
	#region IGestureHandler implementation
	
	public bool Click ( Vector2 mouse )
	{
		return true;
	}

    public bool DoubleClick( Vector2 mouse )
    {
        if (OnDoubleClick != null)
        {
            OnDoubleClick();
        }
        return true;
    }

    public bool Press   ( Vector2 mouse ) {
        CursorManager.SetCursor(CursorManager.CURSOR.eHAND_HOLD);
        return true;
    }
	
    public bool Hover   ( Vector2 mouse ) {
        CursorManager.SetCursor(CursorManager.CURSOR.eHAND);
        return true;
    }
	
	public bool DragStart( Vector2 mouseFrom, Vector2 delta )
	{
		Drag( mouseFrom, delta );
		return true;
	}
	
	///<summary>
	///Drag: ImageGestureHandler에서 마우스드래그에 의한 이미지 위치 변경
	///      스크린상의 픽셀좌표 차이값을 월드좌표계로 변경
	///      _GestureRecognizer에서 MouseDrag이벤트 동작으로 동작한다
	///      이 이벤트 발생시 _MarkupManager상에서 MarkupDragEvent를 통해
	///      다른 Markup이 있는 경우 Markup과 Page에 대한 Drag가 충돌될 경우 Markup의 이벤트로
	///      사용되도록 되어 있다.
	///</summary>
	public void Drag( Vector2 mouseFrom, Vector2 delta)
	{
		// Y is negated to match the flipped vertical axis of the drawing area.
		delta.y = -delta.y;
		DeltaImgPosition(delta);
	}
	
	public void FinishDrag() { }

	#endregion
}

/*
 * Lets the user paint or erase with the left mouse button on a texture shown in an iGUI image.
 * Init and SetBlockContainers must be called before painting starts; SetTextureForEdit supplies
 * the textures and enables input. Update turns each mouse position into texture pixel coordinates
 * and draws a segment from the previous frame's point to the current one through MyDrawing,
 * applying the texture after each segment. OnDraw is raised after brush segments of nonzero
 * length.
 */
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using System;

public class MyPainter : MonoBehaviour
{
    public event Action OnDraw;

    [NonSerialized]
    private iGUIImage guiImg;
    private Vector2 dragStart;
    private Vector2 dragEnd;
    private Vector2 preDrag;
    /// <summary>
    /// Written to the static MyDrawing.NumSamples before each draw, because that setting is shared.
    /// </summary>
    private MyDrawing.Samples AntiAlias = MyDrawing.Samples.Samples4;
    private float zoom = 1;
    private Color color = Color.black;
    private Texture2D sourceTexture;
    private Texture2D currentTexture;
    private bool paintingEnabled;

    [SerializeField]
    private float brushRad = 5f;

    [SerializeField]
    private float brushHardness = 5f;

    [SerializeField]
    private float erazerRad = 20;

    [SerializeField]
    private float erazerHardness = 2;

    [NonSerialized]
    private bool _erazerMode;

    private List<iGUIContainer> blockContainers;

    public bool IsErazerMode { get { return _erazerMode; } }

    public void SetBlockContainers( List<iGUIContainer> blockContainers )
    {
        this.blockContainers = blockContainers;
    }

    public void SetBrush( float r, float hardness )
    {
        brushRad = r;
        brushHardness = hardness;
    }

    public void SetErazerBrush( float r, float hardness )
    {
        erazerRad = r;
        erazerHardness = hardness;
    }

    public void Init( iGUIImage guiImg )
    {
        this.guiImg = guiImg;
    }

    public void ToggleErazer( bool erazer )
    {
        _erazerMode = erazer;
    }

    public void Enable()
    {
        paintingEnabled = true;
    }

    public void Disable()
    {
        paintingEnabled = false;
    }

    public void SetColor( Color color )
    {
        this.color = color;
    }

    public void SetTextureForEdit( Texture2D sourceTexture, Texture2D currentTexture )
    {
        dragEnd = Vector2.zero;
        preDrag = Vector2.zero;
        this.sourceTexture = sourceTexture;
        this.currentTexture = currentTexture;
        Enable();
    }

    void Update()
    {
        if( !paintingEnabled || sourceTexture == null || currentTexture == null )
            return;

        Vector2 mouse = Input.mousePosition;
        // Input.mousePosition has its origin at the bottom left; flipping y gives GUI coordinates
        // that can be compared with iGUI absolute rects.
        mouse.y = Screen.height - mouse.y;

        Rect rect = guiImg.getAbsoluteRect();

        if( Input.GetMouseButtonDown( 0 ) )
        {
            // A press over any enabled blocking container is ignored, even when the image lies
            // beneath it.
            bool blocked = blockContainers.Exists( c => c.enabled && c.getAbsoluteRect().Contains( mouse ) );
            if( !blocked && rect.Contains( mouse ) )
            {
                dragStart = ( mouse - new Vector2( rect.x, rect.y ) );
                dragStart.y = rect.height - dragStart.y;
                dragStart.x = Mathf.Round( dragStart.x / zoom );
                dragStart.y = Mathf.Round( dragStart.y / zoom );
                

                // Maps to texture pixels with a bottom-left origin. For a rect at (100, 50) sized
                // 200x100 and a mouse at (150, 70), the offset is (50, 20), then y = 100 - 20 =
                // 80, so the pixel is (50, 80) at zoom 1.
                dragEnd = ( mouse - new Vector2( rect.x, rect.y ) );
                dragEnd.x = Mathf.Clamp( dragEnd.x, 0, rect.width );
                dragEnd.y = rect.height - Mathf.Clamp( dragEnd.y, 0, rect.height );

                dragEnd.x = Mathf.Round( dragEnd.x / zoom );
                dragEnd.y = Mathf.Round( dragEnd.y / zoom );

                // A segment 0.1 pixel long leaves a single dab where the button went down.
                if( _erazerMode )
                    Eraze( dragEnd, dragEnd + new Vector2( 0.1f, 0 ) );
                else
                    Brush( dragEnd, dragEnd + new Vector2( 0.1f, 0 ) );
            }
            else
                dragStart = Vector3.zero;
        }

        if( Input.GetMouseButton( 0 ) )
        {
            // A zero dragStart marks a press that began outside the image or was blocked, so
            // holding the button there draws nothing.
            if( dragStart == Vector2.zero )
                return;

            dragEnd = ( mouse - new Vector2( rect.x, rect.y ) );
            dragEnd.x = Mathf.Clamp( dragEnd.x, 0, rect.width );
            dragEnd.y = rect.height - Mathf.Clamp( dragEnd.y, 0, rect.height );

            dragEnd.x = Mathf.Round( dragEnd.x / zoom );
            dragEnd.y = Mathf.Round( dragEnd.y / zoom );
            if( _erazerMode )
                Eraze( dragEnd, preDrag );
            else
                Brush( dragEnd, preDrag );
        }

        if( Input.GetMouseButtonUp( 0 ) && dragStart != Vector2.zero )
        {
            dragStart = Vector2.zero;
            dragEnd = Vector2.zero;
        }

        // Stored as the start of the next frame's segment so fast strokes stay continuous; after a
        // release it becomes zero.
        preDrag = dragEnd;
    }

    private void Eraze( Vector2 p1, Vector2 p2 )
    {
        MyDrawing.NumSamples = AntiAlias;

        // A zero end point, as on the first frame after a release or after SetTextureForEdit,
        // shrinks the segment to a single point.
        if( p2 == Vector2.zero )
            p2 = p1;

        MyDrawing.Eraze( p1, p2, erazerRad, erazerHardness, currentTexture, sourceTexture );
        currentTexture.Apply();
    }

    private void Brush( Vector2 p1, Vector2 p2 )
    {
        MyDrawing.NumSamples = AntiAlias;

        if( p2 == Vector2.zero )
            p2 = p1;
        MyDrawing.PaintLine( p1, p2, brushRad, color, brushHardness, currentTexture );
        currentTexture.Apply();
        if( p1 != p2 && OnDraw != null )
            OnDraw();
    }
}

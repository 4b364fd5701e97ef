/*
 * Draws a textured quad marking the player on the minimap camera while the map screen is active.
 * Awake builds the quad and its material once. On each OnPreCull the quad is placed at the
 * interactive camera's position and rotated by the isometric angle and the last camera rotation.
 * It is scaled with the camera's orthographic size and faded as the camera height moves away from
 * the map clipping level.
 */
using application.logic;
using UnityEngine;

public class MinimapRenderer : MonoBehaviour {
    [SerializeField]
    private Camera minimapCamera;

    private Transform minimapCameraTransform;

    [SerializeField]
    private Transform interactiveCamera;

    [SerializeField]
    private Texture playerPointer;

    [SerializeField]
    private float offset = 10;

    private Mesh minimapMesh;

    private Material minimapMaterial;

    private int minimapLayer;

    [SerializeField]
    private float scale1AtOrtosize = 1;

    private float angle = -5;

    private float distanceToMinAlpha = 20;

    private float minAlpha = 0.3f;

    private void Awake() {
        if (minimapCamera == null) {
            Debug.LogError("minimapCamera is null");
            minimapCamera = GetComponent<Camera>();
        }
        angle = aux.Singleton<MinimapController>.Instance.IsometricAngle;
        // This replaces the serialized value. At an orthographic size of Screen.height/64 the quad
        // has scale 1; on a 1080 screen that size is 16.875.
        scale1AtOrtosize = Screen.height / 64f;
        minimapCameraTransform = minimapCamera.transform;

        minimapMesh = new Mesh();

        // A 2 by 2 quad in the XZ plane, drawn as two triangles with UVs covering the whole
        // pointer texture.
        Vector3[] pointers = new Vector3[4];
        float val = 1;
        pointers[0] = new Vector3(val, 0, val);
        pointers[1] = new Vector3(val, 0, -val);
        pointers[2] = new Vector3(-val, 0, -val);
        pointers[3] = new Vector3(-val, 0, val);

        Vector2[] uvPointers = new Vector2[4];
        uvPointers[0] = new Vector2(0, 0);
        uvPointers[1] = new Vector2(0, 1);
        uvPointers[2] = new Vector2(1, 1);
        uvPointers[3] = new Vector2(1, 0);

        minimapMesh.vertices = pointers;
        minimapMesh.SetIndices(new int[] { 0, 1, 2, 2, 3, 0 }, MeshTopology.Triangles, 0);
        minimapMesh.uv = uvPointers;

        minimapMaterial = new Material(Shader.Find("Daltalia/SimpleTexture"));
        minimapMaterial.mainTexture = playerPointer;

        minimapLayer = LayerMask.NameToLayer("minimap");
    }

    private void OnPreCull() {
        if (aux.Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.MAP_SCREEN) {
            return;
        }

        Color col = Color.white;
        col.a = GetPlayerAlpha();
        minimapMaterial.color = col;
        // Passing the camera makes the mesh render for that camera only, on the minimap layer, for
        // this frame.
        Graphics.DrawMesh(minimapMesh, GetPlayerDrawMatrix(), minimapMaterial, minimapLayer, minimapCamera);
    }

    private float GetPlayerAlpha() {
        float height = Mathf.Abs(aux.Singleton<MinimapController>.Instance.LastCameraHeight() - SceneBuilder2.Instance.MapClippingLevel);
        float value = Mathf.Min(height, distanceToMinAlpha);
        // Alpha falls linearly from 1 at the clipping level to minAlpha at 20 units away and stays
        // there. A 10 unit gap gives Lerp(1, 0.3, 0.5) = 0.65.
        return Mathf.Lerp(1, minAlpha, value / distanceToMinAlpha);
    }

    private Matrix4x4 GetPlayerDrawMatrix() {

        // The point is pushed along the minimap camera's forward by offset minus the head's local
        // height. With offset 10 and a head at 1.7, it moves 8.3 units.
        Vector3 position = interactiveCamera.position + (offset - aux.UnityHelpers.CameraHead.localPosition.y) * minimapCameraTransform.forward;

        Quaternion rotation = Quaternion.Euler(angle, 0, angle) * aux.Singleton<MinimapController>.Instance.LastInteractiveCameraRotation;

        // Scale grows with the orthographic size, so the marker keeps the same size on screen as
        // the map zooms.
        var curScale = minimapCamera.orthographicSize / scale1AtOrtosize;

        Vector3 scale = new Vector3(curScale, curScale, curScale);
        return Matrix4x4.TRS(position, rotation, scale);
    }
}

// Stand-in for the game engine's API: Camera (projection math for rays and screen points; it renders nothing).
using System;
using System.Collections.Generic;

namespace UnityEngine {
	public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

	[Flags]
	public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

	public class Camera : Behaviour {
		private float? aspectOverride;

		public float fieldOfView { get; set; } = 60f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5f;
		public float depth { get; set; }
		public int cullingMask { get; set; } = -1;
		public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
		public DepthTextureMode depthTextureMode { get; set; }
		public RenderTexture targetTexture { get; set; }
		public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
		private static readonly List<Camera> cameras = new List<Camera>();

		internal override void OnAdded() {
			cameras.RemoveAll(c => c.destroyed);
			cameras.Add(this);
		}

		/// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
		public static Camera main {
			get {
				foreach(Camera c in cameras) {
					if(!c.destroyed && c.enabled && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera") {
						return c;
					}
				}
				return null;
			}
		}

		public Rect pixelRect {
			get {
				float sw = targetTexture != null ? targetTexture.width : Screen.width;
				float sh = targetTexture != null ? targetTexture.height : Screen.height;
				Rect r = rect;
				return new Rect(r.x * sw, r.y * sh, r.width * sw, r.height * sh);
			}
			set {
				float sw = targetTexture != null ? targetTexture.width : Screen.width;
				float sh = targetTexture != null ? targetTexture.height : Screen.height;
				rect = new Rect(value.x / sw, value.y / sh, value.width / sw, value.height / sh);
			}
		}

		public int pixelWidth {
			get { return (int)pixelRect.width; }
		}

		public int pixelHeight {
			get { return (int)pixelRect.height; }
		}

		public float aspect {
			get {
				if(aspectOverride.HasValue) {
					return aspectOverride.Value;
				}
				Rect p = pixelRect;
				return p.height > 0f ? p.width / p.height : 1f;
			}
			set { aspectOverride = value; }
		}

		public void ResetAspect() {
			aspectOverride = null;
		}

		/// <summary>World to camera space (the camera looks down -Z in camera space).</summary>
		internal Matrix4x4 worldToCameraMatrix {
			get { return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix; }
		}

		internal Matrix4x4 projectionMatrix {
			get {
				if(orthographic) {
					float hw = orthographicSize * aspect;
					return Matrix4x4.Ortho(-hw, hw, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane);
				}
				return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
			}
		}

		private Vector3 WorldToViewportPoint(Vector3 position) {
			Vector3 cam = worldToCameraMatrix.MultiplyPoint3x4(position);
			Vector4 clip = projectionMatrix * new Vector4(cam.x, cam.y, cam.z, 1f);
			float w = clip.w != 0f ? clip.w : 1f;
			return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -cam.z);
		}

		public Vector3 WorldToScreenPoint(Vector3 position) {
			Vector3 v = WorldToViewportPoint(position);
			Rect p = pixelRect;
			return new Vector3(p.x + v.x * p.width, p.y + v.y * p.height, v.z);
		}

		private Vector3 ScreenToViewportPoint(Vector3 position) {
			Rect p = pixelRect;
			return new Vector3((position.x - p.x) / p.width, (position.y - p.y) / p.height, position.z);
		}

		private Ray ViewportPointToRay(Vector3 position) {
			Vector3 local = ViewportLocalDirection(position.x, position.y);
			Quaternion rot = transform.rotation;
			if(orthographic) {
				Vector3 origin = transform.position + rot * new Vector3(local.x, local.y, nearClipPlane);
				return new Ray(origin, rot * Vector3.forward);
			}
			Vector3 dir = rot * local;
			return new Ray(transform.position + dir * nearClipPlane, dir);
		}

		public Ray ScreenPointToRay(Vector3 position) {
			return ViewportPointToRay(ScreenToViewportPoint(position));
		}

		/// <summary>Camera-local offset for a viewport point: a direction with z = 1 (perspective) or a plane offset (orthographic).</summary>
		private Vector3 ViewportLocalDirection(float vx, float vy) {
			float nx = vx * 2f - 1f, ny = vy * 2f - 1f;
			if(orthographic) {
				return new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, 0f);
			}
			float t = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
			return new Vector3(nx * t * aspect, ny * t, 1f);
		}

		/// <summary>No renderer: clears the target texture to the background colour.</summary>
		public void Render() {
			// With no target texture nothing happens, where Unity would render to the screen; the
			// texture is filled with the background colour whatever clearFlags and cullingMask
			// say.
			if(targetTexture != null) {
				Color bg = backgroundColor;
				targetTexture.Fill((u, v) => bg);
			}
		}
	}
}

// Stand-in for the game engine's API: materials, shaders, meshes, renderers, lights and the drawing calls (they keep state; nothing is drawn).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine {
	public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

	public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }

	public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

	public class Shader : Object {
		private static readonly Dictionary<string, float> globalFloats = new Dictionary<string, float>();
		private static readonly HashSet<string> globalKeywords = new HashSet<string>();

		/// <summary>Shaders are not compiled here: any name gives a shader object of that name.</summary>
		public static Shader Find(string name) {
			return string.IsNullOrEmpty(name) ? null : new Shader { name = name };
		}

		public static void SetGlobalFloat(string name, float value) {
			globalFloats[name] = value;
		}

		public static void EnableKeyword(string keyword) {
			globalKeywords.Add(keyword);
		}

		public static void DisableKeyword(string keyword) {
			globalKeywords.Remove(keyword);
		}
	}

	/// <summary>A shader and a bag of named properties.</summary>
	public class Material : Object {
		private Dictionary<string, object> properties = new Dictionary<string, object>();
		private HashSet<string> keywords = new HashSet<string>();

		public Material(Shader shader) {
			this.shader = shader;
			name = shader != null ? shader.name : string.Empty;
		}

		public Material(Material source) {
			if(source == null) {
				return;
			}
			shader = source.shader;
			name = source.name;
			renderQueue = source.renderQueue;
			properties = new Dictionary<string, object>(source.properties);
			keywords = new HashSet<string>(source.keywords);
		}

		public Shader shader { get; set; }
		public int renderQueue { get; set; } = 2000;

		public Color color {
			get { return GetColor("_Color"); }
			set { SetColor("_Color", value); }
		}

		public Texture mainTexture {
			get { return GetTexture("_MainTex"); }
			set { SetTexture("_MainTex", value); }
		}

		internal override Object CloneObject() {
			Material copy = (Material)base.CloneObject();
			copy.properties = new Dictionary<string, object>(properties);
			copy.keywords = new HashSet<string>(keywords);
			return copy;
		}

		private T Get<T>(string name, T fallback) {
			object v;
			return properties.TryGetValue(name, out v) && v is T ? (T)v : fallback;
		}

		/// <summary>
		/// Only properties set on this material count, so this is false until a Set call names
		/// them; in Unity, HasProperty asks whether the material's shader declares the property.
		/// </summary>
		public bool HasProperty(string name) {
			return properties.ContainsKey(name);
		}

		public void SetColor(string name, Color value) { properties[name] = value; }
		public Color GetColor(string name) { return Get(name, Color.white); }
		public void SetFloat(string name, float value) { properties[name] = value; }
		public float GetFloat(string name) { return Get(name, 0f); }
		public void SetVector(string name, Vector4 value) { properties[name] = value; }
		public Vector4 GetVector(string name) { return Get(name, Vector4.zero); }
		public void SetTexture(string name, Texture value) { properties[name] = value; }
		public Texture GetTexture(string name) { return Get<Texture>(name, null); }
		public void SetTextureOffset(string name, Vector2 value) { properties[name + "_ST.offset"] = value; }
		public Vector2 GetTextureOffset(string name) { return Get(name + "_ST.offset", Vector2.zero); }
		public void SetTextureScale(string name, Vector2 value) { properties[name + "_ST.scale"] = value; }
		public Vector2 GetTextureScale(string name) { return Get(name + "_ST.scale", Vector2.one); }

		public void EnableKeyword(string keyword) { keywords.Add(keyword); }
		public void DisableKeyword(string keyword) { keywords.Remove(keyword); }

		/// <summary>
		/// Nothing is activated and the result is always true in this stub; in Unity, SetPass
		/// activates the given shader pass for the drawing calls that follow.
		/// </summary>
		public bool SetPass(int pass) {
			return true;
		}
	}

	public class Mesh : Object {
		private Vector3[] verts = new Vector3[0];
		private List<int[]> submeshes = new List<int[]> { new int[0] };
		private List<MeshTopology> topologies = new List<MeshTopology> { MeshTopology.Triangles };

		public Mesh() {
		}

		public Vector3[] vertices {
			get { return (Vector3[])verts.Clone(); }
			set { verts = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
		}

		public Vector3[] normals { get; set; } = new Vector3[0];
		public Vector4[] tangents { get; set; } = new Vector4[0];
		public Vector2[] uv { get; set; } = new Vector2[0];
		public Vector2[] uv2 { get; set; } = new Vector2[0];
		public Color[] colors { get; set; } = new Color[0];
		public Color32[] colors32 { get; set; } = new Color32[0];
		public Bounds bounds { get; set; }

		public int vertexCount {
			get { return verts.Length; }
		}

		public int subMeshCount {
			get { return submeshes.Count; }
			set {
				while(submeshes.Count < value) {
					submeshes.Add(new int[0]);
					topologies.Add(MeshTopology.Triangles);
				}
				if(value >= 0 && submeshes.Count > value) {
					submeshes.RemoveRange(value, submeshes.Count - value);
					topologies.RemoveRange(value, topologies.Count - value);
				}
			}
		}

		public int[] triangles {
			get {
				List<int> all = new List<int>();
				for(int i = 0; i < submeshes.Count; i++) {
					if(topologies[i] == MeshTopology.Triangles) {
						all.AddRange(submeshes[i]);
					}
				}
				return all.ToArray();
			}
			set {
				submeshes = new List<int[]> { value != null ? (int[])value.Clone() : new int[0] };
				topologies = new List<MeshTopology> { MeshTopology.Triangles };
			}
		}

		public void SetTriangles(int[] triangles, int submesh) {
			SetIndices(triangles, MeshTopology.Triangles, submesh);
		}

		public void SetTriangles(List<int> triangles, int submesh) {
			SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh);
		}

		public int[] GetTriangles(int submesh) {
			return topologies[submesh] == MeshTopology.Triangles ? (int[])submeshes[submesh].Clone() : new int[0];
		}

		public void SetIndices(int[] indices, MeshTopology topology, int submesh) {
			if(submesh >= submeshes.Count) {
				subMeshCount = submesh + 1;
			}
			submeshes[submesh] = indices != null ? (int[])indices.Clone() : new int[0];
			topologies[submesh] = topology;
		}

		public void Clear() {
			Clear(true);
		}

		public void Clear(bool keepVertexLayout) {
			verts = new Vector3[0];
			normals = new Vector3[0];
			tangents = new Vector4[0];
			uv = new Vector2[0];
			uv2 = new Vector2[0];
			colors = new Color[0];
			colors32 = new Color32[0];
			triangles = new int[0];
		}

		public void RecalculateBounds() {
			if(verts.Length == 0) {
				bounds = new Bounds();
				return;
			}
			Vector3 lo = verts[0], hi = verts[0];
			foreach(Vector3 v in verts) {
				lo = Vector3.Min(lo, v);
				hi = Vector3.Max(hi, v);
			}
			Bounds b = new Bounds();
			b.SetMinMax(lo, hi);
			bounds = b;
		}

		public void RecalculateNormals() {
			Vector3[] n = new Vector3[verts.Length];
			int[] tris = triangles;
			for(int i = 0; i + 2 < tris.Length; i += 3) {
				Vector3 a = verts[tris[i]], b = verts[tris[i + 1]], c = verts[tris[i + 2]];
				Vector3 face = Vector3.Cross(b - a, c - a);
				n[tris[i]] += face;
				n[tris[i + 1]] += face;
				n[tris[i + 2]] += face;
			}
			for(int i = 0; i < n.Length; i++) {
				n[i] = n[i].normalized;
			}
			normals = n;
		}

		/// <summary>
		/// This stub has an empty body, so the mesh stays readable. In Unity, this call sends the
		/// data to the graphics card, and with markNoLongerReadable true it frees the script-side
		/// copy.
		/// </summary>
		public void UploadMeshData(bool markNoLongerReadable) {
		}

		internal override Object CloneObject() {
			Mesh copy = (Mesh)base.CloneObject();
			copy.submeshes = new List<int[]>(submeshes);
			copy.topologies = new List<MeshTopology>(topologies);
			return copy;
		}
	}

	public class MeshFilter : Component {
		/// <summary>
		/// Here mesh and sharedMesh are the same reference; in Unity, reading mesh first makes a
		/// copy of the shared mesh for this filter alone.
		/// </summary>
		public Mesh mesh { get; set; }

		public Mesh sharedMesh {
			get { return mesh; }
			set { mesh = value; }
		}
	}

	public class Renderer : Component {
		private Material[] materialList = new Material[0];

		public bool enabled { get; set; } = true;
		public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
		public bool receiveShadows { get; set; } = true;

		public Bounds bounds {
			get {
				MeshFilter mf = GetComponent<MeshFilter>();
				Bounds b = mf != null && mf.mesh != null ? mf.mesh.bounds : new Bounds();
				return new Bounds(transform.TransformPoint(b.center), Vector3.Scale(b.size, transform.lossyScale));
			}
		}

		public Material sharedMaterial {
			get { return materialList.Length > 0 ? materialList[0] : null; }
			set { materialList = value != null ? new[] { value } : new Material[0]; }
		}

		/// <summary>The renderer's own material: a blank one is made on first use when none is set.</summary>
		public Material material {
			// This returns the shared material itself, so changes reach every renderer using it,
			// and materials below shares its elements the same way; in Unity, the first access
			// copies the shared material for this renderer.
			get {
				if(materialList.Length == 0) {
					materialList = new[] { new Material((Shader)null) };
				}
				return materialList[0];
			}
			set { sharedMaterial = value; }
		}

		public Material[] sharedMaterials {
			get { return (Material[])materialList.Clone(); }
			set { materialList = value != null ? (Material[])value.Clone() : new Material[0]; }
		}

		public Material[] materials {
			get { return sharedMaterials; }
			set { sharedMaterials = value; }
		}
	}

	public class MeshRenderer : Renderer {
	}

	/// <summary>A line through its points (two, as the engine starts with).</summary>
	public class LineRenderer : Renderer {
		private Vector3[] points = new Vector3[2];

		public void SetPosition(int index, Vector3 position) {
			points[index] = position;
		}
	}

	public class Light : Behaviour {
		public LightType type { get; set; } = LightType.Point;
		public Color color { get; set; } = Color.white;
		public float intensity { get; set; } = 1f;
		public LightShadows shadows { get; set; }
	}

	public static class RenderSettings {
		public static Material skybox { get; set; }
		public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
		public static Color fogColor { get; set; } = Color.gray;
	}

	public static class QualitySettings {
		private static int level = 2;

		public static string[] names {
			// This stub gives a fixed list, while in Unity the names come from the project's
			// quality settings.
			get { return new[] { "Fastest", "Fast", "Simple", "Good", "Beautiful", "Fantastic" }; }
		}

		public static int GetQualityLevel() {
			return level;
		}

		public static void SetQualityLevel(int index) {
			SetQualityLevel(index, true);
		}

		public static void SetQualityLevel(int index, bool applyExpensiveChanges) {
			level = Mathf.Clamp(index, 0, names.Length - 1);
		}

		public static float shadowDistance { get; set; } = 150f;
		public static int antiAliasing { get; set; }
		public static float lodBias { get; set; } = 1f;
	}

	/// <summary>Immediate-mode drawing: accepted and dropped (there is no renderer).</summary>
	public static class GL {
		public const int QUADS = 7;
		public static void PushMatrix() { }
		public static void PopMatrix() { }
		public static void LoadPixelMatrix() { }
		public static void Begin(int mode) { }
		public static void End() { }
		public static void Vertex3(float x, float y, float z) { }
		public static void TexCoord2(float x, float y) { }
		public static void IssuePluginEvent(int eventID) { }
		public static void IssuePluginEvent(IntPtr callback, int eventID) { }
	}

	public static class Graphics {
		/// <summary>Copies the source texture's pixels into the destination render texture (scaled by nearest sampling).</summary>
		public static void Blit(Texture source, RenderTexture dest) {
			RenderTexture target = dest ?? RenderTexture.active;
			Texture2D t2 = source as Texture2D;
			RenderTexture rs = source as RenderTexture;
			if(target == null) {
				return;
			}
			if(t2 != null) {
				target.Fill((u, v) => t2.GetPixel((int)(u * t2.width), (int)(v * t2.height)));
			} else if(rs != null) {
				target.Fill((u, v) => rs.Read((int)(u * rs.width), (int)(v * rs.height)));
			}
		}

		/// <summary>
		/// The material (and pass, below) is ignored, so this is a plain copy; in Unity, Blit draws
		/// the source through the material's shader.
		/// </summary>
		public static void Blit(Texture source, RenderTexture dest, Material mat) {
			Blit(source, dest);
		}

		public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) {
			Blit(source, dest);
		}

		/// <summary>
		/// Every DrawMesh overload does nothing here, whereas Unity queues the mesh to be drawn
		/// this frame.
		/// </summary>
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera) { }
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex) { }
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties) { }
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, bool castShadows, bool receiveShadows) { }
	}

	public sealed class MaterialPropertyBlock {
	}
}

namespace UnityEngine.Rendering {
	public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

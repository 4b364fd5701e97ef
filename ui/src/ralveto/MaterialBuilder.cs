/*
 * Lazily created singleton that looks up a fixed set of shaders by name once, in its constructor,
 * and makes or re-shades materials from that cache by ShaderType. Water is the exception: Build
 * loads a material asset from Resources, a simpler one on Android and iOS, and Change passes water
 * requests to Build. A type whose shader was not found has no cache entry. For such a type, Build
 * logs an error and returns null, while Change logs and returns the material unchanged.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

namespace ralveto
{
	/// <summary>
	/// Manager for all available materials and its shaders.
	/// </summary>
	internal sealed class MaterialBuilder
	{
		/// <summary>
		/// Created on first access to Instance, which is when all the Shader.Find lookups run.
		/// </summary>
		private static MaterialBuilder instance;
	
		/// <summary>
		/// Cache loaded shaders to prevent hold up of "Find" in building material.
		/// </summary>
		private IDictionary<ShaderType, Shader> shaderCache = new Dictionary<ShaderType, Shader>();
	
		private MaterialBuilder()
		{
			// A shader that Shader.Find cannot locate is skipped without logging, leaving its type
			// out of the cache.
			CacheShader(ShaderType.Default, "Diffuse");
			CacheShader(ShaderType.Diffuse, "Daltalia/Diffuse");
			CacheShader(ShaderType.Specular, "Daltalia/Specular");
			CacheShader(ShaderType.TransparecySpecular, "Daltalia/Transparency/Specular");
			CacheShader(ShaderType.TransparecySpecularWithReflection, "Daltalia/Transparency/SpecularRefl");
			CacheShader(ShaderType.BumpedSpecular, "Daltalia/Bumped/Specular");
			CacheShader(ShaderType.AlphaTest, "Daltalia/Alphatest");
			CacheShader(ShaderType.FullLightmappedSpecular, "Daltalia/FullLightmapped/Specular");
			CacheShader(ShaderType.FullLightmappedBumpedSpecular, "Daltalia/FullLightmapped/Bumped/Specular");
			CacheShader(ShaderType.AmbientedSpecular, "Daltalia/Ambiented/Specular");
			CacheShader(ShaderType.AmbientedBumpedSpecular, "Daltalia/Ambiented/Bumped/Specular");
			CacheShader(ShaderType.Skybox, "RenderFX/Skybox");
			CacheShader(ShaderType.Water, "FX/Water");
			CacheShader(ShaderType.Backlighter, "Daltalia/Backlighter");
			CacheShader(ShaderType.SelfIluminated, "Daltalia/SelfIlluminatedSpecular");
			CacheShader(ShaderType.Billboard, "Daltalia/RPC_diffuse");
			CacheShader(ShaderType.Billboard16, "Daltalia/RPC_16_diffuse");
			CacheShader(ShaderType.ClashOpaque, "Daltalia/ClashOpaque");
			CacheShader(ShaderType.ClashTransparent, "Daltalia/ClashTransparent");

		}

		/// <summary>
		/// Singleton accessor.
		/// </summary>
		public static MaterialBuilder Instance
		{
			get
			{
				return instance ?? (instance = new MaterialBuilder());
			}
		}
	
		/// <summary>
		/// Build Unity3D material.
		/// </summary>
		/// <param name="type">Shader type.</param>
		public Material Build(ShaderType type)
		{
			if (type == ShaderType.Water)
			{
				string shader = Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer
								? "WaterSimpleViewer" : "Water4Viewer";

				return Resources.Load(shader) as Material;
			}
			Shader shd = null;
			if (!shaderCache.TryGetValue(type, out shd) || shd == null)
			{
				Debug.LogErrorFormat("Can't find shader for material, type: {0}", type);
				return null;
			}
			// Each call returns a new material named after the type. HideAndDontSave hides it,
			// keeps it from being saved and stops it being unloaded automatically, so it stays
			// until it is destroyed explicitly.
			var res = new Material(shd);
			res.name = type.ToString();
			res.hideFlags = HideFlags.HideAndDontSave;

			if (type == ShaderType.ClashTransparent)
			{
				// The transparent clash material turns on the intersection highlight keyword and
				// turns off its OFF counterpart.
				res.EnableKeyword("HIGHLIGHT_INTERSECTION");
				res.DisableKeyword("HIGHLIGHT_INTERSECTION_OFF");
			}

			return res;
		}

		public Material Change(Material instance, ShaderType type)
		{
			if (type == ShaderType.Water)
			{
				// For water, a fresh material from Resources is returned and the passed instance
				// is left untouched.
				return Build(type);
			}
			Shader shd = null;
			if (!shaderCache.TryGetValue(type, out shd) || shd == null)
			{
				Debug.LogErrorFormat("Can't find shader for material, type: {0}", type);
			}
			else if (instance.shader != shd)
			{
				// The shader is reassigned only when it differs, so re-applying the same type does
				// nothing.
				instance.shader = shd;
			}
			return instance;
		}
	
		private bool CacheShader(ShaderType type, string id)
		{
			try
			{
				var res = Shader.Find(id);
				if (res == null)
				{
					return false;
				}
				// Add throws on a duplicate type, and the catch below logs it and returns false,
				// so the first shader registered for a type is kept.
				shaderCache.Add(type, res);
				return true;
			}
			catch (Exception e)
			{
				Debug.LogErrorFormat("Build shader, id: {0}, type: {1}.\n{2}", id, type, e);
				return false;
			}
		}
	}
}

/*
 * Conversion helpers used by SceneBuilder: they copy description colours into vector arrays and
 * turn description light maps into scene light maps, treating null input as nothing to convert.
 */
using System;
using ralveto.description;
using Environment = ralveto.description.Environment;
using Material = ralveto.description.Material;
using Texture = ralveto.description.Texture;
using Mesh = ralveto.description.Mesh;

namespace ralveto
{
  /// <summary>
  /// Summary description for Serializer
  /// </summary>
  public static partial class Serializer
  {
    private static void toVector3(Color[] colors, Vector3[] v)
    {
      // Copies element by element into the caller's array; 6 colours fill a 6-element array, while
      // an 8-element array is left untouched.
      if (colors == null || v == null || v.Length != colors.Length)
        return;
      for (int i = 0; i < colors.Length; i++)
        toVector3(colors[i], ref v[i]);
    }

    /// <summary>
    /// r, g and b go to x, y and z; ref lets it write straight into the array element.
    /// </summary>
    private static void toVector3(this Color color, ref Vector3 v)
    {
      v.x = color.r;
      v.y = color.g;
      v.z = color.b;
    }

    private static scene.LightMap[] toScene(description.LightMap[] lightmaps)
    {
      // Null gives null; otherwise a new array of the same length with one LightMap per entry,
      // copying texture id, offset and scale.
      if (lightmaps == null)
        return null;
      var ret = new scene.LightMap[lightmaps.Length];
      for (int i = 0; i < lightmaps.Length; i++)
      {
        ret[i] = new scene.LightMap()
        {
           LightMapTextureId = lightmaps[i].lightMapTextureId,
           Offset = lightmaps[i].offset,
           Scale=lightmaps[i].scale
        };
      }
      return ret;
    }
  }
}

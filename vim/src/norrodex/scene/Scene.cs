/*
 * Holds the lists of objects, light objects, meshes, materials, textures and levels that make up a
 * scene, along with its environment and header. It offers linear lookups by id or file name. It
 * also keeps each family only once: an object whose mesh has vertices in its first LOD gets a new
 * ObjFamily, and the GUID key built from that family is used to reuse an equal family already
 * stored. Light families are stored once per Id.
 */
using System.Collections.Generic;
using ralveto.scene;

namespace norrodex.scene
{
  public class Scene
  {
    /// <summary>
    /// Keyed by the GUID that ObjFamily.CreateGuid builds, one entry per distinct key; only
    /// GetOrCreateObjectFamily fills it.
    /// </summary>
    public Dictionary<System.Guid, ObjFamily> m_objFamilies = new Dictionary<System.Guid, ObjFamily>();
    /// <summary>
    /// Keyed by LightFamily.Id; TryAddLightFamily fills it, and the first family added for an Id is
    /// kept.
    /// </summary>
    public Dictionary<System.Guid, LightFamily> m_LightFamilies = new Dictionary<System.Guid, LightFamily>();


    /// <summary>
    /// Every collection starts empty and non-null, so callers can Add without checks.
    /// </summary>
    public Scene()
    {
      Objects = new List<Object>();
      LightObjects = new List<Object>();
      Meshes = new List<Mesh>();
      Materials = new List<ralveto.scene.Material>();
      Textures = new List<Texture>();
      Environment = new ralveto.scene.Environment();
      Header = new Header();
      Levels = new List<Level>();
    }

    public Header Header { get; private set; }

    public IList<norrodex.scene.Object> Objects { get; private set; }

    public IList<norrodex.scene.Object> LightObjects { get; private set; }

    public IList<Mesh> Meshes { get; private set; }

    public IList<ralveto.scene.Material> Materials { get; private set; }

    public IList<Texture> Textures { get; private set; }

    public IList<Level> Levels { get; private set; }

    public ralveto.scene.Environment Environment { get; set; }

    /// <summary>
    /// Linear search; returns the first material whose elementId equals the argument, or null when
    /// none matches.
    /// </summary>
    public ralveto.scene.Material getMaterial(string elemId)
    {
      foreach (ralveto.scene.Material it in Materials)
      {
        if (it.elementId == elemId)
          return it;
      }
      return null;
    }

    /// <summary>
    /// Compares the argument with FileName; the first match wins and null means no texture has that
    /// file name.
    /// </summary>
    public Texture getTexture(string elemId)
    {
      foreach (Texture it in Textures)
      {
        if (it.FileName == elemId)
          return it;
      }
      return null;
    }
    public Mesh getMesh(int id)
    {
      // Id 0 is treated as no mesh and returns null without searching.
      if (id == 0)
        return null;
      foreach (Mesh it in Meshes)
      {
        if (it.revitId == id)
          return it;
      }
      return null;
    }

    public ObjFamily GetOrCreateObjectFamily(Object obj, IDictionary<string, string> obj_Descriptor)
    {
      var objFamily = obj.family as ObjFamily;
      // Objects without a mesh, or whose first LOD has no vertices, keep their family untouched;
      // the return value is then that family cast to ObjFamily, or null if it is some other type.
      if (obj.Mesh != null && obj.Mesh.Lods[0].Vertices.Count > 0)
      {
        obj.family = new ObjFamily()
        {
           mesh_id = obj.Mesh.Id,
          ObjectType = obj.ObjectType,
          Descriptor = obj_Descriptor,
          mesh = obj.Mesh
        };

        objFamily = obj.family as ObjFamily;
        // create key
        var key = objFamily.CreateGuid();
        ObjFamily exFamily;
        // When an equal family already exists, obj.family points to the stored one, but the value
        // returned is still the newly built instance.
        if(m_objFamilies.TryGetValue(key, out exFamily))
        {
          obj.family = exFamily;
        }
        else
        {
          m_objFamilies.Add(key, objFamily);
        }
      }
      return objFamily;
    }

    public LightFamily TryAddLightFamily(LightFamily lightDesc)
    {
      LightFamily exFamily;
      // The first family registered for an Id is kept and returned; a later lightDesc with the
      // same Id is not stored.
      if (m_LightFamilies.TryGetValue(lightDesc.Id, out exFamily))
      {
        return exFamily;
      }

      m_LightFamilies.Add(lightDesc.Id, lightDesc);
      return lightDesc;
    }

  }

}

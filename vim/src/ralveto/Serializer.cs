/*
 * SceneBuilder subscribes to parser events in its constructor and turns each parsed description
 * record into a scene object appended to the scene's collections. Records refer to earlier ones by
 * their position in those lists: materials index textures, surfaces index materials and objects
 * index meshes. LOD and surface records attach to the most recently received mesh, and a surface
 * goes to that mesh's last LOD, through GeometryCache. So textures must arrive before the
 * materials that use them, a mesh before its LODs, a LOD before its surfaces, and meshes before
 * the objects that point to them.
 */
using System;
using System.Collections.Generic;
using LitJson;
using ralveto.description;
using ralveto.scene;

namespace ralveto
{
  public static partial class Serializer
  {
    public sealed class SceneBuilder
    {
      /// <summary>
      /// Only subscribes here; the work happens when the parser raises its events.
      /// </summary>
      public SceneBuilder(Parser parser, scene.Scene scene)
      {
        Scene = scene;
        // Subscribe on events
        parser.textureHandler += Handle;
        // Light maps have their own handler because they become LightMapTexture entries in
        // Scene.LightMaps, not ordinary textures.
        parser.lightMapHandler += LightMapHandle;
        parser.materialHandler += Handle;
        parser.meshHandler += Handle;
        parser.lodHandler += Handle;
        parser.surfaceHandler += Handle;
        parser.objectHandler += Handle;
        parser.lightHandler += Handle;
        parser.environmentHandler += Handle;
        parser.headerHandler += Handle;
      }

      private static string lightingType = string.Empty;
      public scene.Scene Scene { get; private set; }

      /// <summary>
      /// Header records are accepted and ignored.
      /// </summary>
      private void Handle(description.Header value)
      {
      }

      /// <summary>
      /// Fields are copied one to one onto the existing Environment; value.type is cast to
      /// LightingType, so its numbers must match that enum.
      /// </summary>
      private void Handle(description.Environment value)
      {
        Scene.Environment.CameraForward = value.cameraForward;
        Scene.Environment.CameraPos = value.cameraPosition;
        Scene.Environment.CameraUp = value.cameraUp;
        Scene.Environment.Day = value.day;
        Scene.Environment.DrawSunAndMoon = value.drawSunAndMoon;
        Scene.Environment.ExportedFileName = value.exportedFileName;
        Scene.Environment.Hour = value.hour;
        Scene.Environment.Latitude = value.latitude;
        Scene.Environment.Lighting = (scene.Environment.LightingType)value.type;
        Scene.Environment.Minutes = value.minutes;
        Scene.Environment.Month = value.month;
        Scene.Environment.ProcessedInProducer = value.processedInProducer;
        Scene.Environment.RevitFileName = value.revitFileName;
        Scene.Environment.Rotation = value.rotation;
        Scene.Environment.SkyBoxName = value.skyBoxName;
        Scene.Environment.SkyBoxTexturesId = value.skyBoxTexturesId;
      }

      private void Handle(description.Texture value)
      {
        var texture = new scene.Texture();
        texture.Id = value.id;
        texture.FileName = value.filePath;
        texture.RawData = value.data;
        // The position of a texture in Scene.Textures is what later material records use as
        // diffuse, specular or bump map ids.
        Scene.Textures.Add(texture);
      }

      private void LightMapHandle(description.Texture value)
      {
        var texture = new LightMapTexture();
        texture.Id = value.id;
        texture.Format = (int)value.format;
        texture.RawData = value.data;
        Scene.LightMaps.Add(texture);
      }

      /// <summary>
      /// Materials are stored in arrival order, and surfaces refer to them by that list position
      /// rather than by Id.
      /// </summary>
      private void Handle(description.Material value)
      {
        var material = new scene.Material();
        material.Id = value.id; // REVIT CALAB ID ! Not position in collection!
        material.AlphaTestValue = value.alphaTestValue;
        material.Angle = value.angle;
        material.AuthorName = value.authorName;
        material.BackfaceCulling = value.backfaceCulling;
        material.BumpAmount = value.bumpAmount;
        material.Diffuse = new Vector3(value.diffuse.r, value.diffuse.g, value.diffuse.b);
        material.Flags = (scene.Material.MaterialFlags)value.flags;
        material.Glossness = value.glossness;
        material.Name = value.name;
        material.NormalMapTypeValue = (scene.Material.NormalMapType)value.normalmapType;
        material.Offset = value.offset;
        material.Scale = value.scale;
        material.Specular = new Vector3(value.specular.r, value.specular.g, value.specular.b);
        material.Transparency = value.transparency;
        material.Type = (scene.Material.MaterialType)value.materialType;
        // A negative id means no map; otherwise it is a list index, so diffuseMapId 2 picks the
        // third texture received.
        material.DiffuseMap = value.diffuseMapId < 0 ? null : Scene.Textures[value.diffuseMapId];
        material.SpecularMap = value.specularMapId < 0 ? null : Scene.Textures[value.specularMapId];
        material.NormalMap = value.bumpMapId < 0 ? null : Scene.Textures[value.bumpMapId];
        Scene.Materials.Add(material);
      }

      /// <summary>
      /// The mesh currently being filled. Each mesh record replaces it, and it stays null until the
      /// first one arrives, so LOD and surface records must follow their mesh.
      /// </summary>
      public scene.Mesh GeometryCache { get; private set; }

      private void Handle(description.Mesh value)
      {
        var mesh = new scene.Mesh();
        mesh.Id = value.id;
        GeometryCache = mesh;
        Scene.Meshes.Add(GeometryCache);
      }

      private void Handle(description.Lod value)
      {
        var lod = new scene.Lod();
        lod.Distance = value.distance;
        // The elements are copied into new lists owned by the LOD; uv1 fills Uvs and uv2 fills
        // Uv2s.
        lod.Vertices = new List<Vector3>(value.vertices);
        lod.Normals = new List<Vector3>(value.normals);
        lod.Tangents = new List<Vector4>(value.tangents);
        lod.Colors = new List<Vector3>(value.colors);
        lod.Uvs = new List<Vector2>(value.uv1);      
        lod.Uv2s = new List<Vector2>(value.uv2);
        GeometryCache.Lods.Add(lod);
      }

      private void Handle(description.Surface value)
      {
        var surface = new scene.Surface();
        surface.Indices = new List<int>(value.indices);
        surface.Square = value.square;
        surface.Volume = value.volume;
        // -1 or an index not yet received gives no material; with 5 materials stored, materialId 5
        // yields null.
        surface.Material = value.materialId == -1 || value.materialId >= Scene.Materials.Count ? null : Scene.Materials[value.materialId];
        // Goes to the last LOD of the current mesh, so a surface belongs to the LOD record just
        // before it.
        GeometryCache.Lods[GeometryCache.Lods.Count - 1].Surfaces.Add(surface);
      }

      private void Handle(description.Object value)
      {
        var obj = new scene.Object();
        obj.Descriptor = value.descriptor;
        // Writes into the object's existing ambientCube array in place; nothing changes if either
        // array is null or their lengths differ.
        Serializer.toVector3(value.ambientCube, obj.ambientCube);
        obj.lightMaps = Serializer.toScene(value.lightMaps);
        // meshId -1 means no mesh; any other value is a position in Scene.Meshes.
        obj.Mesh = value.meshId == -1 ? null : Scene.Meshes[value.meshId];
        obj.ObjectType = (scene.Object.Type)value.objectType;
        obj.Position = value.position;
        obj.Rotation = value.rotation;
        obj.Scale = value.scale;
        Scene.Objects.Add(obj);
      }

      private void Handle(description.Light value)
      {
        var cachedLight = new scene.Light();
        // The description id is stored in objCount.
        cachedLight.objCount = value.id;
        cachedLight.Direction = value.direction;
        cachedLight.Position = value.position;
        // The bool is stored as byte 1 for on and 0 for off.
        cachedLight.isOn = (byte)(value.isOn ? 1 : 0);
        cachedLight.Color = value.color;
        cachedLight.Intensity = value.intensity;
        cachedLight.LightType = (scene.Light.Type)value.lightType;
        cachedLight.Range = value.range;
        cachedLight.SpotAngle = value.spotAngle;
        cachedLight.Tilt = value.titl;
        Scene.Lights.Add(cachedLight);
      }
    }
  }
}

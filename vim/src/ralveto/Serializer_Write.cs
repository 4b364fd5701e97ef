/*
 * Turns a scene into a binary stream using overloaded Write methods that all share one
 * BinaryWriter. The two public entry points take a file path or a stream, and they write the
 * scene's sections one after another. Each value goes to an overload chosen by its static type, or
 * to the generic Write<T>, which checks typeof(T) and passes the value on to a typed overload.
 * Lists and arrays are written as a count followed by their items. When a material, object or
 * light holds a HierStream, the stored JSON is parsed again and that copy is written. Texture and
 * mesh data held in a HierStream is copied across as raw bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using LitJson;
using ralveto.scene;

namespace ralveto
{
  /// <summary>
  /// Summary description for Serializer
  /// </summary>
  public static partial class Serializer
  {
    public const string Exstension = ".vim";
    /// <summary>
    /// Shared static flag that GetData reads on every texture write; when it is true, textures
    /// never touch the file system and use only their in-memory RawData.
    /// </summary>
    public static bool WebRuntime = false;

    /// <summary>
    /// If writing fails, the partly written file is deleted and false is returned; the elapsed time
    /// is logged either way.
    /// </summary>
    public static bool Write(scene.Scene scene, string file)
    {
      // The timing covers the open, the write and any cleanup after a failure, and it is reported
      // in the finally block.
      var stopwatch = new Stopwatch();
      stopwatch.Start();
      try
      {
        // FileMode.Create truncates an existing file of the same name. FileShare.Read lets other
        // readers open the file while it is being written.
        using (var stream = File.Open(file, FileMode.Create, FileAccess.Write, FileShare.Read))
        {
          // Passing true makes a failure in the stream-level Write rethrow to this method, which
          // then deletes the partial file. With false, that Write would return false and the
          // partial file would stay on disk.
          return Write(scene, stream, true);
        }
      }
      catch (Exception ex)
      {
        Trace.TraceError("Exception: {0}", ex);
        // An error while deleting is swallowed, so the method still returns false and does not
        // throw a second exception.
        try
        {
          File.Delete(file);
        }
        catch (Exception)
        {
        }
        return false;
      }
      finally
      {
        stopwatch.Stop();
        // Runs on both success and failure, after the using block has closed the file stream.
        Console.WriteLine("Finished writing scene for {0:0.000000}s. File - {1}", stopwatch.Elapsed.TotalSeconds, file);
      }
    }

    /// <summary>
    /// Section order is the file layout a reader expects: header, textures, lightmaps, environment,
    /// materials, meshes, objects, lights. Reordering breaks compatibility. Temporary streams are
    /// cleaned up even on failure.
    /// </summary>
    public static bool Write(scene.Scene scene, Stream stream, bool throwException = false)
    {
      try
      {
        // The writer is never disposed here, so the caller's stream stays open and the caller
        // still owns it.
        var writer = new BinaryWriter(stream, Utils.EncodingUTF8);
        Write(scene.Header, writer);
        Write(scene.Textures, writer);
        Write(scene.LightMaps, writer);
        Write(scene.Environment, writer);
        Write(scene.Materials, writer);
        Write(scene.Meshes, writer);
        Write(scene.Objects, writer);
        Write(scene.Lights, writer);
        return true;
      }
      catch (Exception ex)
      {
        Console.WriteLine("Exception: {0}", ex);
        // The bare throw rethrows the original exception with its stack trace, and the finally
        // block below still runs.
        if (throwException)
          throw;
        return false; 
      }
      finally
      {
        // Runs whether the sections were written, the write returned false, or the exception was
        // rethrown.
        HierStream.CleanupTmpStreams();
      }
    }

    private static void Write(Chunk value, BinaryWriter writer)
    {
    }

    /// <summary>
    /// Length-prefixed UTF-8: an int byte count, then the bytes. Null is written as an empty
    /// string, e.g. "ab" gives 2 then two bytes.
    /// </summary>
    private static void Write(string value, BinaryWriter writer)
    {
      if (value == null)
        value = string.Empty;
      // The prefix counts UTF-8 bytes, not characters. For example, "é" is written as the count 2
      // followed by two bytes.
      var bytes = Utils.EncodingUTF8.GetBytes(value);
      writer.Write(bytes.Length);
      writer.Write(bytes);
    }

    private static void Write(ralveto.scene.LightMapTexture value, BinaryWriter writer)
    {
      Write((Chunk)value, writer);
      Write(value.Format, writer);
      // RawData is either a HierStream, which is copied straight to the output, or a byte array
      // written with an Int32 length prefix. Any other type makes the byte[] cast throw, and the
      // whole write fails.
      var data = value.RawData as HierStream;
      if (data != null)
      {
        // This branch writes no length prefix of its own before the copied data.
        data.CopyToStream(writer.BaseStream, false);
      }
      else
      {
        var bytes = (byte[])value.RawData;
        // The length goes through Write<T> with T as Int32, so it takes 4 bytes.
        Write(bytes.Length, writer);
        writer.Write(bytes);
      }
    }

    /// <summary>
    /// Reads from disk only when not running on the web runtime and the file exists; otherwise the
    /// in-memory data, or an empty array when there is none.
    /// </summary>
    private static byte[] GetData(Texture value)
    {
      if (WebRuntime)
        return value.RawData == null ? new byte[0] : (byte[])value.RawData;
      // File.Exists returns false for a null or empty FileName, so such a texture falls back to
      // its in-memory data.
      if (!File.Exists(value.FileName))
        return value.RawData == null ? new byte[0] : (byte[])value.RawData;
      using (var stream =  File.OpenRead(value.FileName))
      {
        // A single Read call is trusted to fill the entire buffer.
        var bytes = new byte[stream.Length];
        stream.Read(bytes, 0, bytes.Length);
        return bytes;
      }
    }

    private static void Write(ralveto.scene.Texture value, BinaryWriter writer)
    {
      Write((Chunk)value, writer);
      Write(value.Id, writer);
      Write(value.FileName, writer);
      // The HierStream check comes first, so GetData, and any read from disk, only runs for other
      // RawData. A file found on disk then wins over a byte array held in memory.
      var data = value.RawData as HierStream;
      if (data != null)
      {
        data.CopyToStream(writer.BaseStream, false);
      }
      else
      {
        var bytes = GetData(value);
        Write(bytes.Length, writer);
        writer.Write(bytes);
      }
    }

    private static void WriteMaterialData(scene.Material value, BinaryWriter writer)
    {
      // Fields are written in a fixed order with no tags, so the reader has to take them in this
      // same order.
      Write(value.Type, writer);
      Write(value.Name, writer);
      Write(value.AuthorName, writer);
      Write(value.Flags, writer);
      Write(value.BackfaceCulling, writer);
      Write(value.NormalMapTypeValue, writer);
      Write(value.Diffuse, writer);
      Write(value.Specular, writer);
      Write(value.Glossness, writer);
      Write(value.Transparency, writer);
      Write(value.AlphaTestValue, writer);
      Write(value.BumpAmount, writer);
      // A map is written as its texture's Id, or -1 when the map is absent. For example, a
      // material with no normal map writes -1 as an Int32 in that slot.
      Write(value.DiffuseMap == null ? -1 : value.DiffuseMap.Id, writer);
      Write(value.NormalMap == null ? -1 : value.NormalMap.Id, writer);
      Write(value.SpecularMap == null ? -1 : value.SpecularMap.Id, writer);
      Write(value.Angle, writer);
      Write(value.Offset, writer);
      Write(value.Scale, writer);
    }

    private static void Write(ralveto.scene.Material value, BinaryWriter writer)
    {
      Write((Chunk)value, writer);
      Write(value.Id, writer);
      // The Id above always comes from this object. When Data is a HierStream, all later fields
      // come from a fresh Material parsed from its text starting at offset 0, not from this
      // object's own fields.
      var data = value.Data as HierStream;
      if (data != null)
      {
        var m = JsonMapper.ToObject<ralveto.scene.Material>(data.GetString(0L));
        WriteMaterialData(m, writer);
      }
      else
      {
        WriteMaterialData(value, writer);
      }
    }

    public static void Write(ralveto.scene.Mesh value, BinaryWriter writer)
    {
      Write((Chunk)value, writer);
      Write(value.Id, writer);
      // A mesh without LODs writes its pre-serialized data as it stands; with no data, a single
      // empty LOD is added so the record still holds a LOD list.
      if (value.Lods.Count == 0)
      {
        var data = value.Data as HierStream;
        if (data != null)
        {
          if (data.Length > 0)
          {
            // Here true is passed to CopyToStream, while texture data passes false.
            data.CopyToStream(writer.BaseStream, true);
          }
          else
          {
            // This changes the mesh itself, so a later write finds the LOD and takes the other
            // branch.
            value.Lods.Add(new Lod()); // dummy object
            Write(value.Lods, writer);
          }
        }
        else
        {
          var bytes = value.Data as byte[];
          // The bytes are written with no length prefix, because BinaryWriter.Write(byte[]) writes
          // only the raw bytes.
          if (bytes != null && bytes.Length != 0)
            writer.Write((byte[])value.Data);
          else
          {
            value.Lods.Add(new Lod()); // dummy object
            Write(value.Lods, writer);
          }
        }
      }
      else
      {
        // The LOD list goes through a container overload: a count, then each Lod.
        Write(value.Lods, writer);
      }
    }

    private static void Write(Lod value, BinaryWriter writer)
    {
      Write(value.Distance, writer);
      // The vertex count is written here explicitly, and the container overload on the next line
      // also starts with a count of its own.
      Write(value.Vertices.Count, writer);
      Write(value.Vertices, writer);
      Write(value.Colors, writer);
      Write(value.Uvs, writer);
      Write(value.Uv2s, writer);
      Write(value.Normals, writer);
      Write(value.Tangents, writer);
      Write(value.Surfaces, writer);
    }

    private static void Write(Surface value, BinaryWriter writer)
    {
      Write(value.Indices, writer);
      // The builder can leave the material null; that is written as -1, which it reads back as null.
      Write(value.Material == null ? -1 : value.Material.Id, writer);
      // Square and Volume go through Write<T> with their static types.
      Write(value.Square, writer);
      Write(value.Volume, writer);
    }

    private static void WriteObjectData(scene.Object value, BinaryWriter writer)
    {
      Write(value.ObjectType, writer);
      // A missing mesh is written as -1. Otherwise the mesh's Id is written.
      Write(value.Mesh == null ? -1 : value.Mesh.Id, writer);
      Write(value.Rotation, writer);
      Write(value.Position, writer);
      Write(value.Scale, writer);
      // Descriptor and lightmap counts come before the ambient cube, and the entries for both
      // follow it.
      writer.Write(value.Descriptor.Count);
      // A null lightMaps array is written as count 0, and the loop at the end is skipped.
      writer.Write(value.lightMaps == null ? 0 : value.lightMaps.Length);
      // No count is written ahead of the ambient cube entries, so this record tells the reader
      // nothing about how many there are.
      foreach (var amb in value.ambientCube)
      {
        Write(amb, writer);
      }
      Write(value.Descriptor, writer);
      if (value.lightMaps != null)
        foreach (var lm in value.lightMaps)
        {
          Write(lm, writer);
        }
    }

    private static void Write(scene.Object value, BinaryWriter writer)
    {
      Write((Chunk)value, writer);
      // Same pattern as materials: a HierStream's JSON is parsed into a new Object, and that copy
      // is written. Unlike materials, no Id is written before the data.
      var data = value.Data as HierStream;
      if (data != null)
      {
        var s = JsonMapper.ToObject<scene.Object>(data.GetString(0L));
        WriteObjectData(s, writer);
      }
      else
      {
        WriteObjectData(value, writer);
      }
    }

    private static void Write(ralveto.scene.LightMap value, BinaryWriter writer)
    {
      // Three fields in fixed order: the texture Id, then the offset, then the scale.
      Write(value.LightMapTextureId, writer);
      Write(value.Offset, writer);
      Write(value.Scale, writer);
    }

    private static void Write(IDictionary<string, string> value, BinaryWriter writer)
    {
      // Writes the key string and the value string for each pair, with no count of its own, so a
      // caller needs to write the count first.
      foreach (var i in value)
      {
        Write(i.Key, writer);
        Write(i.Value, writer);
      }
    }

    private static void Write(scene.Environment value, BinaryWriter writer)
    {
      // Strings here are length-prefixed UTF-8, and booleans and enums go out as 4-byte ints
      // through Write<T>.
      Write(value.Lighting, writer);
      Write(value.SkyBoxName, writer);
      Write(value.DrawSunAndMoon, writer);
      Write(value.SkyBoxTexturesId, writer);
      Write(value.Month, writer);
      Write(value.Day, writer);
      Write(value.Hour, writer);
      Write(value.Minutes, writer);
      Write(value.Latitude, writer);
      Write(value.Rotation, writer);
      Write(value.CameraPos, writer);
      Write(value.CameraForward, writer);
      Write(value.CameraUp, writer);
      Write(value.RevitFileName, writer);
      Write(value.ExportedFileName, writer);
      Write(value.ProcessedInProducer, writer);
    }

    private static void WriteLightData(scene.Light value, BinaryWriter writer)
    {
      Write(value.objCount, writer);
      Write(value.Direction, writer);
      Write(value.Position, writer);
      Write(value.isOn, writer);
      Write(value.Color, writer);
      Write(value.Intensity, writer);
      Write(value.LightType, writer);
      Write(value.Range, writer);
      Write(value.SpotAngle, writer);
      Write(value.Tilt, writer);
    }

    private static void Write(scene.Light value, BinaryWriter writer)
    {
      Write((Chunk)value, writer);
      // Write data
      var data = value.Data as HierStream;
      if (data != null)
      {
        // Parsed the same way as objects, from the stream's text at offset 0.
        var s = JsonMapper.ToObject<scene.Light>(data.GetString(0L));
        WriteLightData(s, writer);
      }
      else
      {
        WriteLightData(value, writer);
      }
    }

    private static void Write(Header value, BinaryWriter writer)
    {
      // The fixed signature comes before the version so that a reader can recognise the format
      // before reading anything else.
      writer.Write(Header.Signature);
      writer.Write(value.Version);
    }

    private static void Write(float value, BinaryWriter writer)
    {
      // -0.0f also compares equal to 0.0f, so negative zero is written as four zero bytes, which
      // reads back as +0.0f. BitConverter.GetBytes(0) gives exactly 4 bytes, the same size as a
      // float.
      if (value == 0.0f)
      {
        var bytes = BitConverter.GetBytes(0);
        writer.Write(bytes);
      }
      else
        writer.Write(value);
    }

    private static void Write(Double value, BinaryWriter writer)
    {
      // Same as the float case, but GetBytes(0L) gives 8 zero bytes to match a double. This
      // overload is only used when the static type is double.
      if (value == 0.0)
      {
        var bytes = BitConverter.GetBytes(0L);
        writer.Write(bytes);
      }
      else
        writer.Write(value);
    }

    /// <summary>
    /// Dispatches on the static type T. Enums go out as Int32 and booleans as a 4-byte int.
    /// </summary>
    private static void Write<T>(T value, BinaryWriter writer)
    {
      if (typeof(T) == typeof(Int32))
        writer.Write((Int32)(object)value);
      else if (typeof(T) == typeof(UInt64))
        writer.Write((UInt64)(object)value);
      else if (typeof(T) == typeof(Double))
        writer.Write((Double)(object)value);
      else if (typeof(T) == typeof(float))
        Write((float)(object)value, writer);
      else if (typeof(T) == typeof(Boolean))
#pragma warning disable 252,253
        // ReSharper disable once RedundantCast
        writer.Write(System.Convert.ToInt32((Boolean)(object)value));
#pragma warning restore 252,253
      else if (typeof(T) == typeof(Byte))
        writer.Write((byte)(object)value);
      else if (typeof(T) == typeof(Char))
        writer.Write((Char)(object)value);
      else if (typeof(T) == typeof(String))
        Write((string)(object)value, writer);
      else if (typeof(T) == typeof(Vector2))
        Write((Vector2)(object)value, writer);
      else if (typeof(T) == typeof(Vector3))
        Write((Vector3)(object)value, writer);
      else if (typeof(T) == typeof(Vector4))
        Write((Vector4)(object)value, writer);
      else if (typeof(T) == typeof(Matrix3x3))
        Write((Matrix3x3)(object)value, writer);
      else if (typeof(T) == typeof(scene.Mesh))
        Write((object)value as scene.Mesh, writer);
      else if (typeof(T) == typeof(Lod))
        Write((object)value as Lod, writer);
      else if (typeof(T) == typeof(Surface))
        Write((object)value as Surface, writer);
      else if (typeof(T) == typeof(scene.Material))
        Write((object)value as scene.Material, writer);
      else if (typeof(T) == typeof(ralveto.scene.Texture))
        Write((object)value as ralveto.scene.Texture, writer);
      else if (typeof(T) == typeof(ralveto.scene.LightMap))
        Write((object)value as ralveto.scene.LightMap, writer);
      else if (typeof(T) == typeof(ralveto.scene.LightMapTexture))
        Write((object)value as ralveto.scene.LightMapTexture, writer);
      else if (typeof(T) == typeof(scene.Object))
        Write((object)value as scene.Object, writer);
      else if (typeof(T) == typeof(scene.Light))
        Write((object)value as scene.Light, writer);
      else if (typeof(T).IsEnum)
        Write((Int32)(object)value, writer);
      else if (typeof(T) == typeof(scene.Environment))
        Write((object)value as scene.Environment, writer);
      else if (typeof(T) == typeof(scene.Header))
        Write((object)value as scene.Header, writer);
      else if (value is IDictionary<string, string>)
        Write((object)value as IDictionary<string, string>, writer);
      else throw new Exception(string.Format("Unsupported format: {0}", typeof(T)));
    }

    private static void Write<T>(T[] container, BinaryWriter writer)
    {
      // A null array is written as count 0, which is the same as an empty array.
      if (container == null)
      {
        writer.Write(0);
        return;
      }
      writer.Write(container.Length);
      foreach (var item in container)
      {
        Write(item, writer);
      }
    }

    /// <summary>
    /// The prefix is Count multiplied by size, not the plain element count.
    /// </summary>
    private static void Write<T>(ICollection<T> container, BinaryWriter writer, int size)
    {
      // For example, 10 items with size 3 write the prefix 30, followed by the 10 items.
      writer.Write(container.Count * size);
      foreach (var item in container)
      {
        Write(item, writer);
      }
    }

    private static void Write<T>(ICollection<T> container, BinaryWriter writer)
    {
      writer.Write(container.Count);
      foreach (var item in container)
      {
        Write(item, writer);
      }
    }

    private static void Write<T>(IList<T> container, BinaryWriter writer)
    {
      writer.Write(container.Count);
      foreach (var item in container)
      {
        Write(item, writer);
      }
    }

    private static void Write(IList<int> container, BinaryWriter writer)
    {
      writer.Write(container.Count);
      foreach (var item in container)
      {
        // Each int is written directly as 4 bytes, without going through Write<T>.
        writer.Write(item);
      }
    }

    private static void Write(IList<Vector2> container, BinaryWriter writer)
    {
      writer.Write(container.Count);
      foreach (var item in container)
      {
        Write(item, writer);
      }
    }

    private static void Write(IList<Vector3> container, BinaryWriter writer)
    {
      writer.Write(container.Count);
      foreach (var item in container)
      {
        Write(item, writer);
      }
    }

    private static void Write(IList<Vector4> container, BinaryWriter writer)
    {
      writer.Write(container.Count);
      foreach (var item in container)
      {
        Write(item, writer);
      }
    }

    private static void Write(IList<Color> container, BinaryWriter writer)
    {
      writer.Write(container.Count);
      foreach (var item in container)
      {
        Write(item, writer);
      }
    }

    private static void Write(Vector3 value, BinaryWriter writer)
    {
      Write(value.x, writer);
      Write(value.y, writer);
      Write(value.z, writer);
    }

    private static void Write(Vector2 value, BinaryWriter writer)
    {
      Write(value.x, writer);
      Write(value.y, writer);
    }

    /// <summary>
    /// Only r, g and b are written, so there is no alpha component.
    /// </summary>
    private static void Write(Color value, BinaryWriter writer)
    {
      Write(value.r, writer);
      Write(value.g, writer);
      Write(value.b, writer);
    }

    private static void Write(Vector4 value, BinaryWriter writer)
    {
      Write(value.x, writer);
      Write(value.y, writer);
      Write(value.z, writer);
      Write(value.w, writer);
    }

    public static void Write(Matrix3x3 value, BinaryWriter writer)
    {
      // Written in row order: _11, _12, _13, then the second row, then the third, for nine values
      // in total.
      Write(value._11, writer);
      Write(value._12, writer);
      Write(value._13, writer);
      Write(value._21, writer);
      Write(value._22, writer);
      Write(value._23, writer);
      Write(value._31, writer);
      Write(value._32, writer);
      Write(value._33, writer);
    }

  }
}

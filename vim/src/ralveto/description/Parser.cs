/*
 * Reads a binary scene description from a byte array or stream and hands each decoded element to
 * caller-assigned delegate fields as it goes. The public Parse overloads return a lazy sequence of
 * cumulative progress values; enumerating it drives the whole read, section by section in a fixed
 * file order. Each section is a count followed by records, and nested records (mesh, then its
 * lods, then their surfaces) are reported parent first. Progress and Error are reset at the start
 * of each enumeration. ForceCancel and the reusable texture buffer are shared between the iterator
 * and the per-element readers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ralveto.description
{
  /// <summary>
  /// Reads a scene file section by section in a fixed order; handlers receive each element as it is
  /// read.
  /// </summary>
  public sealed class Parser
  {
    /// <summary>
    /// Each handler is optional; when it is null the matching records are still read in full, so
    /// the stream stays aligned, and are then dropped.
    /// </summary>
    public Handler startHandler;
    public Handler<Header> headerHandler;
    public Handler<Texture> textureHandler;
    public Handler<Texture> lightMapHandler;
    public Handler<Material> materialHandler;
    public Handler<int> meshCounterHandler;
    public Handler<Mesh> meshHandler;
    public Handler<Lod> lodHandler;
    public Handler<Surface> surfaceHandler;
    public Handler<Object> objectHandler;
    public Handler<Light> lightHandler;
    public Handler<Environment> environmentHandler;
    /// <summary>
    /// Called only after the light section finishes; any earlier stop, whether from a bad header or
    /// cancellation, skips it.
    /// </summary>
    public Handler finishParserHandler;

    /// <summary>
    /// Applies to both textures and light maps, which are read through readCommonArrayByte instead
    /// of getting a fresh array each.
    /// </summary>
    public bool UseCommonBufferForTextures;
    /// <summary>
    /// Checked before every array element and after every array section, so setting it from a
    /// handler or between enumeration steps stops the read at the next element.
    /// </summary>
    public bool ForceCancel;

    /// <summary>
    /// Lives as long as the Parser, so the buffer carries over from one Parse call to the next.
    /// </summary>
    private byte[] commonArrayByte;

    public Parser() { }

    /// <summary>
    /// Any exception is turned into Error and a single progress value, so callers get no exception.
    /// Only exceptions thrown creating the enumerator are caught; ones raised while enumerating
    /// propagate.
    /// </summary>
    public IEnumerable<float> Parse(byte[] data)
    {
      try
      {
        return Parse(new MemoryStream(data));
      }
      catch (Exception ex)
      {
        // The message holds the full exception text from its ToString, including the stack trace.
        Error = string.Format("{0}", ex);
        // The lone value here is 100, while a normal run reports progress on a 0 to 1 scale.
        return new float[] { 100f };
      }
    }

    public IEnumerable<float> Parse(Stream stream)
    {
      return Parse(new BinaryReader(stream));
    }

    /// <summary>
    /// Cumulative; each value yielded by Parse is also stored here, so it can be polled instead of
    /// read from the sequence.
    /// </summary>
    public float Progress { get; private set; }

    public string Error { get; private set; }

    /// <summary>
    /// Lazy iterator: nothing is read until the caller enumerates, and reading stops wherever
    /// enumeration stops. Section weights sum to 1.0: header 0.2, six arrays, environment 0.1,
    /// lights 0.2.
    /// </summary>
    private IEnumerable<float> Parse(BinaryReader reader)
    {
      // Reset at enumeration time, not when Parse is called, because this body runs only once the
      // caller begins enumerating.
      Progress = 0f;
      Error = string.Empty;

      if (startHandler != null)
        startHandler();

      // A bad signature or version ends the sequence with Error set and no finish handler call.
      if (!ParseHeader(reader))
        yield break;
      yield return Progress += 0.2f;

      // Each array step is a fraction of its section, scaled by the section weight, so a full
      // section adds its weight once.
      foreach (object step in readArray(reader, ParseTexture))
        yield return Progress += Convert.ToSingle(step) * 0.1f;
      if (ForceCancel)
        yield break;

      foreach (object step in readArray(reader, ParseLightMap))
        yield return Progress += Convert.ToSingle(step) * 0.1f;
      if (ForceCancel)
        yield break;

      // The environment sits between light maps and materials in the file; moving this call would
      // misread every later section.
      ParseEnvironment(reader);
      // The environment is a single record, so its whole weight is added in one step.
      yield return Progress += 0.1f;

      foreach (object step in readArray(reader, ParseMaterial))
        yield return Progress += Convert.ToSingle(step) * 0.1f;
      if (ForceCancel)
        yield break;

      foreach (object step in readArray(reader, ParseMesh))
        yield return Progress += Convert.ToSingle(step) * 0.1f;
      if (ForceCancel)
        yield break;

      foreach (object step in readArray(reader, ParseObject))
        yield return Progress += Convert.ToSingle(step) * 0.1f;
      if (ForceCancel)
        yield break;

      foreach (object step in readArray(reader, ParseLight))
        yield return Progress += Convert.ToSingle(step) * 0.2f;
      if (ForceCancel)
        yield break;

      // Reached only when no cancellation happened, so this marks a full read.
      if (finishParserHandler != null)
        finishParserHandler();
    }

    private void ParseLightMap(BinaryReader reader, int id)
    {
      // Unlike ParseTexture, a light map's id is its index in the section and its format is read
      // from the stream, not derived from a file path.
      Texture.ImageFormat format = read<Texture.ImageFormat>(reader);
      // With the common buffer the returned array is reused by the next texture and can be longer
      // than the data, so handlers must copy what they keep.
      byte[] data = UseCommonBufferForTextures ? readCommonArrayByte(reader) : readArrayByte(reader);

      if (lightMapHandler != null)
      {
        var texture = new Texture();
        texture.id = id;
        texture.filePath = string.Empty;
        texture.format = format;
        texture.data = data;
        lightMapHandler(texture);
      }
    }

    private void ParseTexture(BinaryReader reader, int _id)
    {
      // The id comes from the stream; the element index passed in is ignored.
      int textureId = reader.ReadInt32();
      string filePath = read(reader);
      byte[] data = UseCommonBufferForTextures ? readCommonArrayByte(reader) : readArrayByte(reader);

      if (textureHandler != null)
      {
        var texture = new Texture();
        texture.id = textureId;
        texture.filePath = filePath;
        // The format comes from the file path's extension; no format field is stored for textures.
        texture.format = Helper.ext2format(filePath);
        texture.data = data;
        textureHandler(texture);
      }
    }

    private void ParseMaterial(BinaryReader reader, int _id)
    {
      var material = new Material();
      // Fields are read in exact file order; reordering any of these lines shifts every later
      // read.
      material.id = reader.ReadInt32();
      material.materialType = read<Material.MaterialType>(reader);
      material.name = read(reader);
      material.authorName = read(reader);
      material.flags = read<Material.MaterialFlags>(reader);
      // Stored as a four-byte int; any nonzero value means true.
      material.backfaceCulling = Convert.ToBoolean(reader.ReadInt32());
      material.normalmapType = read<Material.NormalMapType>(reader);
      material.diffuse = readColor(reader);
      material.specular = readColor(reader);
      material.glossness = reader.ReadSingle();
      material.transparency = reader.ReadSingle();
      material.alphaTestValue = reader.ReadSingle();
      material.bumpAmount = reader.ReadSingle();
      material.diffuseMapId = reader.ReadInt32();
      material.bumpMapId = reader.ReadInt32();
      material.specularMapId = reader.ReadInt32();
      material.angle = reader.ReadSingle();
      material.offset = readVector2(reader);
      material.scale = readVector2(reader);

      if (materialHandler != null)
        materialHandler(material);
    }

    private bool ParseHeader(BinaryReader reader)
    {
      // The signature is decoded as characters with the reader's encoding, so its byte length
      // depends on that encoding.
      char[] signature = reader.ReadChars(Header.Signature.Length);
      if (!Helper.Equals<char>(signature, Header.Signature))
      {
        Error = "Invalid file!";
        return false;
      }

      Header header = default(Header);
      header.Version = reader.ReadInt32();
      // Any version other than CurrentVersion, higher or lower, is rejected.
      if (header.Version != Header.CurrentVersion)
      {
        Error = string.Format("Too low version {0}", header.Version);
        return false;
      }

      // The header handler receives only the signature-checked version; no other header fields are
      // read here.
      if (headerHandler != null)
        headerHandler(header);
      return true;
    }

    /// <summary>
    /// The id argument is ignored; the mesh id is read from the stream.
    /// </summary>
    public void ParseMesh(BinaryReader reader, int id)
    {
      var mesh = new Mesh();
      mesh.id = reader.ReadInt32();
      mesh.lodsCount = reader.ReadInt32();

      // The mesh handler runs before its lods are read, so it sees lodsCount but no geometry; lods
      // and surfaces follow through their own handlers.
      if (meshHandler != null)
        meshHandler(mesh);

      // lodsCount is not range-checked; a zero or negative value reads no lods.
      for (int i = 0; i < mesh.lodsCount; i++)
        ParseLod(reader, i);
    }

    /// <summary>
    /// Expects the stream to be positioned after the mesh id, since only the lod count is read; the
    /// caller's Mesh object is passed on to meshHandler.
    /// </summary>
    public void ParseMesh(BinaryReader reader, Mesh mesh)
    {
      mesh.lodsCount = reader.ReadInt32();

      if (meshHandler != null)
        meshHandler(mesh);

      for (int i = 0; i < mesh.lodsCount; i++)
        ParseLod(reader, i);
    }

    private void ParseLod(BinaryReader reader, int id)
    {
      // Lod ids are indices within their mesh, starting at 0, not values from the file.
      Lod lod = default(Lod);
      lod.id = id;
      lod.distance = reader.ReadSingle();
      // This value is read only to advance past it.
      reader.ReadInt32();
      lod.vertices = readArrayVector3(reader);
      lod.colors = readArrayVector3(reader);
      lod.uv1 = readArrayVector2(reader);
      lod.uv2 = readArrayVector2(reader);
      lod.normals = readArrayVector3(reader);
      lod.tangents = readArrayVector4(reader);
      // Surface records follow right after the lod fields, so lodHandler fires before any of this
      // lod's surfaces.
      lod.surfacesCount = reader.ReadInt32();

      if (lodHandler != null)
        lodHandler(lod);

      // Surface ids restart at 0 for each lod.
      for (int i = 0; i < lod.surfacesCount; i++)
        ParseSurface(reader, i);
    }

    private void ParseSurface(BinaryReader reader, int id)
    {
      Surface surface = default(Surface);
      surface.id = id;
      // Index array first, then the material id and two floats, 8 bytes after the indices.
      surface.indices = readArrayInt(reader);
      surface.materialId = reader.ReadInt32();
      surface.square = reader.ReadSingle();
      surface.volume = reader.ReadSingle();

      if (surfaceHandler != null)
        surfaceHandler(surface);
    }

    private void ParseEnvironment(BinaryReader reader)
    {
      Environment environment = default(Environment);
      // Enum fields are stored as four-byte ints, as read<T> handles them.
      environment.type = read<Environment.LightingType>(reader);
      environment.skyBoxName = read(reader);
      environment.drawSunAndMoon = Convert.ToBoolean(reader.ReadInt32());
      // Length-prefixed int array; a negative count throws InvalidDataException from checkCount.
      environment.skyBoxTexturesId = readArrayInt(reader);
      environment.month = reader.ReadInt32();
      environment.day = reader.ReadInt32();
      environment.hour = reader.ReadInt32();
      environment.minutes = reader.ReadInt32();
      environment.latitude = reader.ReadInt32();
      environment.rotation = reader.ReadInt32();
      environment.cameraPosition = readVector3(reader);
      environment.cameraForward = readVector3(reader);
      environment.cameraUp = readVector3(reader);
      environment.revitFileName = read(reader);
      environment.exportedFileName = read(reader);
      environment.processedInProducer = Convert.ToBoolean(reader.ReadInt32());

      if (environmentHandler != null)
        environmentHandler(environment);
    }

    private void ParseObject(BinaryReader reader, int id)
    {
      // Object ids are indices within the object section.
      var obj = new Object();
      obj.id = id;
      obj.objectType = read<Object.Type>(reader);
      obj.meshId = reader.ReadInt32();
      obj.rotation = readRotation(reader);
      obj.position = readVector3(reader);
      obj.scale = readVector3(reader);

      // Counts key/value string pairs, not bytes.
      int descriptorSize = reader.ReadInt32();
      // Both counts come before the ambient cube, but their data follow it, so the reads below
      // must keep this order.
      int lightMapCount = reader.ReadInt32();
      // Each light map record is 20 bytes: one int and two 2D vectors.
      checkCount(reader, lightMapCount, 20);

      bool hasAmbient = false;
      var ambientCube = new Color[6];
      // Six colors of three floats each, 72 bytes in all.
      for (int i = 0; i < 6; i++)
      {
        ambientCube[i] = readColor(reader);
        // The cube is kept only when some face is non-black; all black leaves ambientCube unset.
        hasAmbient |= !ambientCube[i].Equals(Color.black);
      }
      if (hasAmbient)
        obj.ambientCube = ambientCube;

      // The descriptor lies between the ambient cube and the light map records.
      obj.descriptor = readDescriptor(reader, descriptorSize);

      // The earlier checkCount only bounds this against all remaining bytes, including data that
      // follow the objects.
      obj.lightMaps = new LightMap[lightMapCount];
      for (int i = 0; i < lightMapCount; i++)
      {
        var lightMap = new LightMap();
        lightMap.lightMapTextureId = reader.ReadInt32();
        lightMap.offset = readVector2(reader);
        lightMap.scale = readVector2(reader);
        obj.lightMaps[i] = lightMap;
      }

      if (objectHandler != null)
        objectHandler(obj);
    }

    private void ParseLight(BinaryReader reader, int id)
    {
      var light = new Light();
      light.id = id;
      // The id from the file replaces the index set just above.
      light.id = reader.ReadInt32();
      light.direction = readVector3(reader);
      light.position = readVector3(reader);
      // A single byte; every other numeric field here is four bytes. A full light record is 61
      // bytes: 4 + 24 + 1 + 12 + 4 × 5.
      light.isOn = reader.ReadByte() != 0;
      light.color = readColor(reader);
      light.intensity = reader.ReadSingle();
      light.lightType = reader.ReadInt32();
      light.range = reader.ReadSingle();
      light.spotAngle = reader.ReadSingle();
      light.titl = reader.ReadSingle();

      if (lightHandler != null)
        lightHandler(light);
    }

    private static Vector2 readVector2(BinaryReader reader)
    {
      return new Vector2(reader.ReadSingle(), reader.ReadSingle());
    }

    private static Vector3 readVector3(BinaryReader reader)
    {
      return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }

    private static Vector4 readVector4(BinaryReader reader)
    {
      return new Vector4(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }

    /// <summary>
    /// Nine floats, 36 bytes, stored row by row: _11, _12, _13, then row two, then row three.
    /// </summary>
    private static Matrix3x3 readRotation(BinaryReader reader)
    {
      var m = new Matrix3x3();
      m._11 = reader.ReadSingle();
      m._12 = reader.ReadSingle();
      m._13 = reader.ReadSingle();
      m._21 = reader.ReadSingle();
      m._22 = reader.ReadSingle();
      m._23 = reader.ReadSingle();
      m._31 = reader.ReadSingle();
      m._32 = reader.ReadSingle();
      m._33 = reader.ReadSingle();
      return m;
    }

    /// <summary>
    /// Only three floats are stored; alpha is always set to 1, so a color read as zeros equals any
    /// opaque black value.
    /// </summary>
    private static Color readColor(BinaryReader reader)
    {
      var color = new Color();
      color.r = reader.ReadSingle();
      color.g = reader.ReadSingle();
      color.b = reader.ReadSingle();
      color.a = 1f;
      return color;
    }

    private static IDictionary<string, string> readDescriptor(BinaryReader reader, int size)
    {
      var descriptor = new Dictionary<string, string>();
      if (size <= 0)
        return descriptor;

      // Each pair is two length-prefixed strings; size is not checked against the stream, so a
      // large size stops at the first short read.
      for (int i = 0; i < size; i++)
      {
        string key = read(reader);
        string value = read(reader);
        // Duplicate keys keep the first value.
        if (!descriptor.ContainsKey(key))
          descriptor.Add(key, value);
      }
      return descriptor;
    }

    /// <summary>
    /// Throws InvalidDataException, which in Parse(byte[]) escapes during enumeration and is not
    /// caught.
    /// </summary>
    private static void checkCount(BinaryReader reader, int count, int elementSize)
    {
      Stream stream = reader.BaseStream;
      // Rejects negative counts and, on seekable streams, counts needing more bytes than remain;
      // the product is computed as long so large counts cannot overflow. Non-seekable streams get
      // only the sign check.
      if (count < 0 || (stream.CanSeek && (long)count * elementSize > stream.Length - stream.Position))
        throw new InvalidDataException(string.Format("Invalid array size: {0}", count));
    }

    private static T[] readArray<T>(BinaryReader reader)
    {
      int count = reader.ReadInt32();
      // An element size of 1 is only a lower bound here, since most T values take more than one
      // byte.
      checkCount(reader, count, 1);
      var result = new T[count];
      for (int i = 0; i < count; i++)
        result[i] = read<T>(reader);
      return result;
    }

    private static Vector2[] readArrayVector2(BinaryReader reader)
    {
      int count = reader.ReadInt32();
      // Example: a count of 100 requires at least 800 bytes left on a seekable stream.
      checkCount(reader, count, 8);
      var result = new Vector2[count];
      for (int i = 0; i < count; i++)
        result[i] = readVector2(reader);
      return result;
    }

    private static Vector3[] readArrayVector3(BinaryReader reader)
    {
      int count = reader.ReadInt32();
      checkCount(reader, count, 12);
      var result = new Vector3[count];
      for (int i = 0; i < count; i++)
        result[i] = readVector3(reader);
      return result;
    }

    private static Vector4[] readArrayVector4(BinaryReader reader)
    {
      int count = reader.ReadInt32();
      checkCount(reader, count, 16);
      var result = new Vector4[count];
      for (int i = 0; i < count; i++)
        result[i] = readVector4(reader);
      return result;
    }

    private static int[] readArrayInt(BinaryReader reader)
    {
      int count = reader.ReadInt32();
      checkCount(reader, count, 4);
      var result = new int[count];
      for (int i = 0; i < count; i++)
        result[i] = reader.ReadInt32();
      return result;
    }

    /// <summary>
    /// Allocates a new array per call, so handlers may keep it.
    /// </summary>
    private byte[] readArrayByte(BinaryReader reader)
    {
      int count = reader.ReadInt32();
      checkCount(reader, count, 1);
      var result = new byte[count];
      readExact(reader, result, count);
      return result;
    }

    /// <summary>
    /// A count of 0 with no buffer yet allocates an empty array.
    /// </summary>
    private byte[] readCommonArrayByte(BinaryReader reader)
    {
      int count = reader.ReadInt32();
      checkCount(reader, count, 1);
      // Buffer only grows, so it is sized for the largest texture seen.
      if (commonArrayByte == null || count > commonArrayByte.Length)
        commonArrayByte = new byte[count];
      readExact(reader, commonArrayByte, count);
      return commonArrayByte;
    }

    private static void readExact(BinaryReader reader, byte[] buffer, int count)
    {
      int offset = 0;
      while (offset < count)
      {
        // BinaryReader.Read may return fewer bytes than asked, so the loop retries; a return of 0
        // means the stream ended early.
        int n = reader.Read(buffer, offset, count - offset);
        if (n <= 0)
          throw new EndOfStreamException();
        offset += n;
      }
    }

    /// <summary>
    /// Yields section fractions, not absolute progress; the caller scales them by the section
    /// weight.
    /// </summary>
    private IEnumerable readArray(BinaryReader reader, ElementDelegate handler)
    {
      // The count is not passed to checkCount because element sizes vary.
      int count = reader.ReadInt32();
      var sw = new Stopwatch();
      sw.Start();

      int processed = 0;
      // A negative count reads nothing.
      for (int i = 0; i < count; i++)
      {
        if (ForceCancel)
          yield break;

        // Each handler must consume exactly one whole record, nested data included, or every later
        // element is misread.
        handler(reader, i);
        processed++;

        // Progress is reported about every 200 ms, not per element, to keep yields infrequent.
        if (sw.ElapsedMilliseconds > 200L)
        {
          sw.Reset();
          // Example: with count 1000, if 300 elements finish in the first 200 ms this yields 0.3,
          // and the counter restarts for the next interval.
          yield return (float)processed / (float)count;
          processed = 0;
          sw.Start();
        }
      }

      // Reports the remainder so the fractions for a finished section add up to 1. A cancelled
      // section yields less.
      if (processed > 0)
        yield return (float)processed / (float)count;
    }

    /// <summary>
    /// Dispatches on the type at runtime; any type not listed throws.
    /// </summary>
    private static T read<T>(BinaryReader reader)
    {
      Type type = typeof(T);
      if (type == typeof(int))
        return (T)(object)reader.ReadInt32();
      if (type == typeof(ulong))
        return (T)(object)reader.ReadUInt64();
      if (type == typeof(byte))
        return (T)(object)reader.ReadByte();
      // A char takes one or more bytes depending on the reader's encoding.
      if (type == typeof(char))
        return (T)(object)reader.ReadChar();
      // Booleans use four bytes, not the single byte BinaryReader.ReadBoolean reads.
      if (type == typeof(bool))
        return (T)(object)Convert.ToBoolean(reader.ReadInt32());
      if (type == typeof(float))
        return (T)(object)reader.ReadSingle();
      // Enums are read as four-byte ints whatever their underlying type.
      if (type.IsEnum)
        return (T)(object)reader.ReadInt32();
      if (type == typeof(Color))
        return (T)(object)readColor(reader);
      if (type == typeof(Vector2))
        return (T)(object)readVector2(reader);
      if (type == typeof(Vector3))
        return (T)(object)readVector3(reader);
      if (type == typeof(Vector4))
        return (T)(object)readVector4(reader);
      throw new Exception(string.Format("Can't read unsupported type: {0}", type));
    }

    /// <summary>
    /// Uses an int length prefix, not the 7-bit length that BinaryReader.ReadString expects.
    /// </summary>
    private static string read(BinaryReader reader)
    {
      int length = reader.ReadInt32();
      if (length <= 0)
        return string.Empty;

      checkCount(reader, length, 1);
      // ReadBytes returns a shorter array at end of stream instead of throwing, hence the length
      // check below.
      byte[] bytes = reader.ReadBytes(length);
      if (bytes.Length < length)
        throw new EndOfStreamException();
      // A trailing zero byte is dropped; a length of 0 or less yields an empty string.
      int count = bytes[length - 1] != 0 ? length : length - 1;
      // Example: a length of 6 for "scene" plus a zero byte decodes 5 bytes.
      return Utils.EncodingUTF8.GetString(bytes, 0, count);
    }

    /// <summary>
    /// id is the element's index within its section; some parsers replace it with an id from the
    /// stream.
    /// </summary>
    private delegate void ElementDelegate(BinaryReader reader, int id);

    public delegate void Handler();

    /// <summary>
    /// Receives each element once, as soon as its record is read.
    /// </summary>
    public delegate void Handler<T>(T value);
  }
}

using System;
namespace cytatec
{
  public class GridDef
  {
    public GridDef() {}
    public GridDef(string name)
    {
        this.name = name;
    }
    public Vector3 start;

    public Vector3 dir;

    private float _length;
    public float length
    {
      get { return _length; }
      set { _length = value; }
    }

    private string _name;
    public string name
    {
      get { return _name; }
      set { _name = value; }
    }

    public static GridDef Deserialize(System.IO.Stream stream)
    {
      GridDef instance = new GridDef();
      Deserialize(stream, instance);
      return instance;
    }

    public static GridDef DeserializeLengthDelimited(System.IO.Stream stream)
    {
      GridDef instance = new GridDef();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static GridDef DeserializeLength(System.IO.Stream stream, int length)
    {
      GridDef instance = new GridDef();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static GridDef Deserialize(byte[] buffer)
    {
      GridDef instance = new GridDef();
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static GridDef Deserialize(byte[] buffer, GridDef instance)
    {
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static GridDef Deserialize(System.IO.Stream stream, GridDef instance)
    {
      System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
      while (true)
      {
        int b = stream.ReadByte();
        if (b == -1)
          break;
        switch (b)
        {
          case 10:
            Vector3.DeserializeLengthDelimited(stream, ref instance.start);
            continue;
          case 18:
            Vector3.DeserializeLengthDelimited(stream, ref instance.dir);
            continue;
          case 29:
            instance.length = br.ReadSingle();
            continue;
          case 34:
            instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          default:
            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)b, stream);
            if (key.Field == 0)
              throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static GridDef DeserializeLengthDelimited(System.IO.Stream stream, GridDef instance)
    {
      System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
      long limit = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new System.InvalidOperationException("Read past max limit");
        }
        int b = stream.ReadByte();
        if (b == -1)
          throw new System.IO.EndOfStreamException();
        switch (b)
        {
          case 10:
            Vector3.DeserializeLengthDelimited(stream, ref instance.start);
            continue;
          case 18:
            Vector3.DeserializeLengthDelimited(stream, ref instance.dir);
            continue;
          case 29:
            instance.length = br.ReadSingle();
            continue;
          case 34:
            instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          default:
            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)b, stream);
            if (key.Field == 0)
              throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static GridDef DeserializeLength(System.IO.Stream stream, int length, GridDef instance)
    {
      System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
      long limit = stream.Position+length;
      while (true)
      {
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new System.InvalidOperationException("Read past max limit");
        }
        int b = stream.ReadByte();
        if (b == -1)
          throw new System.IO.EndOfStreamException();
        switch (b)
        {
          case 10:
            Vector3.DeserializeLengthDelimited(stream, ref instance.start);
            continue;
          case 18:
            Vector3.DeserializeLengthDelimited(stream, ref instance.dir);
            continue;
          case 29:
            instance.length = br.ReadSingle();
            continue;
          case 34:
            instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          default:
            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)b, stream);
            if (key.Field == 0)
              throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static void Serialize(System.IO.Stream stream, GridDef instance)
    {
      System.IO.BinaryWriter bw = new System.IO.BinaryWriter(stream);
      stream.WriteByte((byte)10);
      using (var ms = new System.IO.MemoryStream())
      {
        Vector3.Serialize(ms, instance.start);
        uint pbs1 = (uint)ms.Length;
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, pbs1);
        stream.Write(ms.GetBuffer(), 0, (int)pbs1);
      }
      stream.WriteByte((byte)18);
      using (var ms = new System.IO.MemoryStream())
      {
        Vector3.Serialize(ms, instance.dir);
        uint pbs2 = (uint)ms.Length;
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, pbs2);
        stream.Write(ms.GetBuffer(), 0, (int)pbs2);
      }
      stream.WriteByte((byte)29);
      bw.Write(instance.length);
      if(instance.name != null)
      {
        stream.WriteByte((byte)34);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.name));
      }
    }

    public static byte[] SerializeToBytes(GridDef instance)
    {
      using (var ms = new System.IO.MemoryStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }

  }

}

/*
 * Describes a sheet with its name, number, id, viewports, transparency, description data, outline,
 * owning source id, sheet type and tile description path, and converts it to and from the protocol
 * buffers wire format. The Deserialize overloads pass into three stream readers that differ only
 * in where they stop. The readers fill viewports, descriptions and outlines through those types'
 * own length-delimited readers. Serialize writes the fields in field-number order. The class also
 * keeps state that is not serialized, and GetDesc flattens the description entries into a
 * name-to-value map that is built once under a lock and then cached.
 */
namespace vim
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;
	using SilentOrbit.ProtocolBuffers;
	
	public class SSheet
	{
        public static readonly string SHEETS_DESC_FILE = "sheets";
        public static readonly string IMAGE_EXT = ".png";
        public static readonly string TILES_FOLDER = ".tiles";

        public string name { get; set; }
        public string number { get; set; }
		public int id { get; set; }
		public string guid { get; set; }
		public List<SViewPort> viewPorts { get; set; }
		public float transparency { get; set; }
		public ObjectDescripData desc { get; set; }
		public bool sendToViewer { get; set; }
		public BoundingBox2 outline { get; set; }
		public string owningSourceId { get; set; }
        public SheetType type { get; set; }
        /// <summary>
        /// Values follow declaration order: Tiles 0, Pdf 1, Dwf 2, UNKNOWN 3. These numbers are
        /// what go on the wire, so reordering the members changes how stored data reads back.
        /// </summary>
        public enum SheetType
        {
            Tiles,
            Pdf,
            Dwf,
            UNKNOWN
        }
        public string srcTileDescPath { get; set; }

		#region Serializer
		/// <summary>
		/// A parameterless call gives a null name and id 0. IsChecked starts true on every
		/// instance, including those created by the Deserialize overloads.
		/// </summary>
		public SSheet(string name = null, int id = default(int))
		{
			this.name = name;
			this.id = id;
            this.IsChecked = true;
		}

		// Deserialize the instance from a stream
		public static SSheet Deserialize(Stream stream)
		{
			var instance = new SSheet();
			Deserialize(stream, instance);
			return instance;
		}
		
		// Deserialize the instance from a stream (with length preceding)
		public static SSheet DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SSheet();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		// Deserialize the instance from a stream (with given length)
		public static SSheet DeserializeLength(Stream stream, int length)
		{
			var instance = new SSheet();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		// Read SSheet from the serialized form into the given instance
        public static SSheet Deserialize(byte[] buffer)
        {
            var instance = new SSheet();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        // Read SSheet from the serialized form into the given instance
        public static SSheet Deserialize(byte[] buffer, SSheet instance)
        {
            // Merging into an existing instance appends decoded viewports to its current list
            // instead of replacing them, and reuses its existing desc and outline objects.
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        // Read SSheet from the serialized form into the given instance
		public static SSheet Deserialize(Stream stream, SSheet instance)
		{
			BinaryReader br = new BinaryReader(stream);
			// The list is created only when it is missing, so a reused instance keeps its earlier
			// viewports and new ones are added after them.
			if (instance.viewPorts == null)
				instance.viewPorts = new List<SViewPort>();
			// sendToViewer is preset to true and type to Tiles before reading, so when either
			// field is absent from the data it takes these values.
			instance.sendToViewer = true;
			instance.type = SheetType.Tiles;
			while (true)
			{ 
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Key byte = (field << 3) | wire type. For example, 10 is field 1
					// length-delimited, 24 is field 3 varint and 53 is field 6 as a 4-byte float.
					// Every field is below 16, so each key is one byte.
					case 10:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.number = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						// The id is read as a 64-bit varint and truncated to int, which undoes the
						// widening in Serialize. For example, id -1 is written as
						// 0xFFFFFFFFFFFFFFFF and casts back to -1.
						instance.id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
					// Field 5 repeats: each occurrence is one length-prefixed viewport, added to
					// the list in stream order.
					case 42:
						instance.viewPorts.Add(SViewPort.DeserializeLengthDelimited(stream));
						continue;
					case 53:
						instance.transparency = br.ReadSingle();
						continue;
					// An existing desc is filled in place rather than replaced, so repeated
					// field-7 records merge into one object. Outline at key 74 is handled the same
					// way.
					case 58:
						if (instance.desc == null)
							instance.desc = ObjectDescripDataSerializer.DeserializeLengthDelimited(stream);
						else
							ObjectDescripDataSerializer.DeserializeLengthDelimited(stream, instance.desc);
						continue;
					case 64:
						instance.sendToViewer = ProtocolParser.ReadBool(stream);
						continue;
					case 74:
						if (instance.outline == null)
							instance.outline = BoundingBox2.DeserializeLengthDelimited(stream);
						else
							BoundingBox2.DeserializeLengthDelimited(stream, instance.outline);
						continue;
					case 82:
						instance.owningSourceId = ProtocolParser.ReadString(stream);
						continue;
					case 88:
						instance.type = (SheetType)ProtocolParser.ReadUInt64(stream);
						continue;
					case 98:
						instance.srcTileDescPath = ProtocolParser.ReadString(stream);
						continue;
					// Unknown keys are decoded in full and skipped by wire type. Field 0 cannot
					// occur in valid data and indicates that the reader has lost alignment.
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		
		// Read SSheet from stream with a preceding length (base 128 encoding)
		public static SSheet DeserializeLengthDelimited(Stream stream, SSheet instance)
		{
			BinaryReader br = new BinaryReader(stream);
			if (instance.viewPorts == null)
				instance.viewPorts = new List<SViewPort>();
			instance.sendToViewer = true;
			instance.type = SheetType.Tiles;
			// The varint prefix gives the message size, and adding Position turns it into an
			// absolute end. For example, a prefix of 60 read at Position 10 gives a limit of 70,
			// and the loop must land exactly on it.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.number = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						instance.id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.viewPorts.Add(SViewPort.DeserializeLengthDelimited(stream));
						continue;
					case 53:
						instance.transparency = br.ReadSingle();
						continue;
					case 58:
						if (instance.desc == null)
							instance.desc = ObjectDescripDataSerializer.DeserializeLengthDelimited(stream);
						else
							ObjectDescripDataSerializer.DeserializeLengthDelimited(stream, instance.desc);
						continue;
					case 64:
						instance.sendToViewer = ProtocolParser.ReadBool(stream);
						continue;
					case 74:
						if (instance.outline == null)
							instance.outline = BoundingBox2.DeserializeLengthDelimited(stream);
						else
							BoundingBox2.DeserializeLengthDelimited(stream, instance.outline);
						continue;
					case 82:
						instance.owningSourceId = ProtocolParser.ReadString(stream);
						continue;
					case 88:
						instance.type = (SheetType)ProtocolParser.ReadUInt64(stream);
						continue;
					case 98:
						instance.srcTileDescPath = ProtocolParser.ReadString(stream);
						continue;
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			return instance;
		}
		
		// Read SSheet from stream with given length
		public static SSheet DeserializeLength(Stream stream, int length, SSheet instance)
		{
			BinaryReader br = new BinaryReader(stream);
			if (instance.viewPorts == null)
				instance.viewPorts = new List<SViewPort>();
			instance.sendToViewer = true;
			instance.type = SheetType.Tiles;
			// The caller supplies the byte count, so no prefix is read; otherwise this behaves
			// like the length-prefixed reader.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.number = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						instance.id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.viewPorts.Add(SViewPort.DeserializeLengthDelimited(stream));
						continue;
					case 53:
						instance.transparency = br.ReadSingle();
						continue;
					case 58:
						if (instance.desc == null)
							instance.desc = ObjectDescripDataSerializer.DeserializeLengthDelimited(stream);
						else
							ObjectDescripDataSerializer.DeserializeLengthDelimited(stream, instance.desc);
						continue;
					case 64:
						instance.sendToViewer = ProtocolParser.ReadBool(stream);
						continue;
					case 74:
						if (instance.outline == null)
							instance.outline = BoundingBox2.DeserializeLengthDelimited(stream);
						else
							BoundingBox2.DeserializeLengthDelimited(stream, instance.outline);
						continue;
					case 82:
						instance.owningSourceId = ProtocolParser.ReadString(stream);
						continue;
					case 88:
						instance.type = (SheetType)ProtocolParser.ReadUInt64(stream);
						continue;
					case 98:
						instance.srcTileDescPath = ProtocolParser.ReadString(stream);
						continue;
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			return instance;
		}

		public static void Serialize(Stream stream, SSheet instance)
		{
			// Not disposed, since disposing it would close the target stream. It writes the float
			// field directly into that stream.
			BinaryWriter bw = new BinaryWriter(stream);
			// String fields are written only when non-null, as UTF-8 bytes that ReadString reads
			// back. A null string is simply absent from the data and stays null after reading.
			if (instance.name != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.name));
			}
			if (instance.number != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.number));
			}
			// id, transparency, sendToViewer and type are written every time, even at their
			// default values.
			stream.WriteByte(24);
			// A negative id widens to a large ulong and takes 10 varint bytes; the reader's int
			// cast restores the original value.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.id);
			if (instance.guid != null)
			{
				stream.WriteByte(34);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.guid));
			}
			if (instance.viewPorts != null)
			{
				// Each viewport becomes its own key-42 record. An empty list writes nothing and
				// reads back as an empty list.
				foreach (var element in instance.viewPorts)
				{
					stream.WriteByte(42);
					// The nested message is built in a scratch stream so that its length can be
					// written before it. Only ms.Length bytes of the internal buffer are copied.
					using (var ms = new MemoryStream())
					{
						SViewPort.Serialize(ms, element);
						var data = ms.GetBuffer();
						var length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(data, 0, (int)length);
					}
				}
			}
			stream.WriteByte(53);
			bw.Write(instance.transparency);
			if (instance.desc != null)
			{
				stream.WriteByte(58);
				using (var ms = new MemoryStream())
				{
					ObjectDescripDataSerializer.Serialize(ms, instance.desc);
					var data = ms.GetBuffer();
					var length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(data, 0, (int)length);
				}
			}
			stream.WriteByte(64);
			ProtocolParser.WriteBool(stream, instance.sendToViewer);
			if (instance.outline != null)
			{
				stream.WriteByte(74);
				using (var ms = new MemoryStream())
				{
					BoundingBox2.Serialize(ms, instance.outline);
					var data = ms.GetBuffer();
					var length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(data, 0, (int)length);
				}
			}
			if (instance.owningSourceId != null)
			{
				stream.WriteByte(82);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.owningSourceId));
			}
			stream.WriteByte(88);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
			if (instance.srcTileDescPath != null)
			{
				stream.WriteByte(98);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.srcTileDescPath));
			}
		}

		public static byte[] SerializeToBytes(SSheet instance)
		{
			using (var ms = new MemoryStream())
			{
				SSheet.Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		#endregion

		/// <summary>
		/// Joins number and name: for example, number A101 and name Plan give "A101 - Plan". A null
		/// part formats as an empty string.
		/// </summary>
		public string GetName()
		{
			return string.Format("{0} - {1}", number, name);
		}

        /// <summary>
        /// TempFilePath, document and IsChecked are not part of the serialized form.
        /// </summary>
        public string TempFilePath  { get; set; }
        public SheetDocument document;

        /// <summary>
        /// Guards the one-time build of descMap so that concurrent GetDesc calls build it only
        /// once.
        /// </summary>
        object desc_lock = new object();

        /// <summary>
        /// Null until the first GetDesc call. After that the same dictionary is returned, so later
        /// changes to desc do not show up in it.
        /// </summary>
        Dictionary<string, string> descMap;

        public Dictionary<string, string> GetDesc()
        {
            lock (desc_lock)
            {
                if (descMap != null) return descMap;

                descMap = new Dictionary<string, string>();

                if (desc != null)
                {
                    //Flatten subgroups that have unique keys
                    var groups = new Dictionary<string, List<EntryStringString>>();
                    foreach (var entry in desc.descriptions)
                    {
                        // Splits each key at the first group delimiter: the text after it becomes
                        // key0 and the text before it becomes group. For example, Dims, the
                        // delimiter, then Width gives group Dims and key0 Width. These values are
                        // written onto the entries of desc themselves.
                        var index = entry.key.IndexOf(ralveto.Utils.GROUP_DELIMETER);
                        if (index >= 0)
                        {
                            entry.key0 = entry.key.Substring(index + ralveto.Utils.GROUP_DELIMETER.Length);
                            entry.group = entry.key.Substring(0, index);
                        }
                        else
                        {
                            // Without a delimiter the whole key becomes key0, and group keeps
                            // whatever value the entry already had.
                            entry.key0 = entry.key;
                        }

                        List<EntryStringString> groupedEntries;
                        // Entries are bucketed by key0 so that the same short name used in several
                        // groups can be detected.
                        if (groups.TryGetValue(entry.key0, out groupedEntries))
                        {
                            groupedEntries.Add(entry);
                        }
                        else
                        {
                            groups.Add(entry.key0, new List<EntryStringString> { entry });
                        }
                    }

                    var sb = new StringBuilder();
                    foreach (var keyvalueSet in groups)
                    {
                        // A key0 held by only one entry keeps its short name; for example, a lone
                        // Dims/Width entry maps as "Width".
                        if (keyvalueSet.Value.Count == 1)
                        {
                            descMap.Add(keyvalueSet.Key, keyvalueSet.Value[0].value);
                        }
                        else
                        {
                            // When several entries share a key0, each is qualified as group.key0,
                            // such as Dims.Width and Frame.Width. An entry with a null group
                            // becomes ".Width". Two entries with the same group and key0 make Add
                            // throw ArgumentException.
                            foreach (var nestedEntry in keyvalueSet.Value)
                            {
                                // The builder is reused, and setting Length to 0 clears it before
                                // each name is built.
                                sb.Length = 0;
                                sb.Append(nestedEntry.group); sb.Append('.'); sb.Append(nestedEntry.key0);
                                descMap.Add(sb.ToString(), nestedEntry.value);
                            }
                        }
                    }


                }

                // Added last, with "n/a" when owningSourceId is null or empty. A flattened
                // description key equal to "Source model" would make this Add throw.
                descMap.Add("Source model", string.IsNullOrEmpty(owningSourceId)?"n/a":owningSourceId);

                return descMap;
            }
        }

        /// <summary>
        /// Is used by the UI to see if the sheet is checked by the user.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is checked; otherwise, <c>false</c>.
        /// </value>
        public bool IsChecked;
	}
}

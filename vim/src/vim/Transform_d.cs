/*
 * Holds an affine 3D transform as three basis vectors and an origin, and reads and writes it in
 * protocol-buffer wire format as four optional nested Vector3d messages in fields 1 to 4. The
 * deserialize overloads share one field switch and differ only in where they stop, and Serialize
 * writes each non-null vector behind a length prefix. TransformPoint applies the transform to a
 * point, RelToAbs composes a parent transform with a child one, and transformsEqual compares two
 * transforms. transformsEqual treats null as the identity that CreateIdentity builds;
 * CreateTranslation starts from that identity and sets only the origin.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class Transform_d
	{

		
		public Transform_d()
		{
		}
		
	
		/// <summary>
		/// Each basis vector is the image of one unit axis and acts as a column of the 3×3 linear
		/// part; Orig is the translation. Any of the four can be null after reading a message that
		/// lacks it, while the math methods below expect all four to be set.
		/// </summary>
		public Vector3d BasisX { get; set; }
		public Vector3d BasisY { get; set; }
		public Vector3d BasisZ { get; set; }
		public Vector3d Orig { get; set; }
	

		public static Transform_d Deserialize(Stream stream)
		{
			var instance = new Transform_d();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static Transform_d DeserializeLengthDelimited(Stream stream)
		{
			var instance = new Transform_d();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static Transform_d DeserializeLength(Stream stream, int length)
		{
			var instance = new Transform_d();
			DeserializeLength(stream, length, instance);
			return instance;
		}		
		
		public static Transform_d Deserialize(byte[] buffer)
		{
			var instance = new Transform_d();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills an existing instance: vectors already present are updated in place rather than
		/// replaced, and fields missing from buffer keep their old values.
		/// </summary>
		public static Transform_d Deserialize(byte[] buffer, Transform_d instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
				/// <summary>
				/// Reads until end of stream. The cases are single-byte protobuf keys (field
				/// &lt;&lt; 3) | 2, so 10, 18, 26 and 34 are length-delimited fields 1 to 4.
				/// </summary>
				public static Transform_d Deserialize(Stream stream, Transform_d instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte != -1)
				{
					switch (keyByte)
					{
						case 10:
                            // An existing vector object is reused and filled rather than replaced
                            // by a new allocation.
                            if (instance.BasisX == null)
                                instance.BasisX = Vector3d.DeserializeLengthDelimited(stream);
                            else
                                Vector3d.DeserializeLengthDelimited(stream, instance.BasisX);
							continue;
						case 18:
                            if (instance.BasisY == null)
                                instance.BasisY = Vector3d.DeserializeLengthDelimited(stream);
                            else
                                Vector3d.DeserializeLengthDelimited(stream, instance.BasisY);
							continue;
						case 26:
                            if (instance.BasisZ == null)
                                instance.BasisZ = Vector3d.DeserializeLengthDelimited(stream);
                            else
                                Vector3d.DeserializeLengthDelimited(stream, instance.BasisZ);
							continue;
						case 34:
                            if (instance.Orig == null)
                                instance.Orig = Vector3d.DeserializeLengthDelimited(stream);
                            else
                                Vector3d.DeserializeLengthDelimited(stream, instance.Orig);
							continue;
					}
					// Unknown keys are decoded in full and their payload skipped by wire type;
					// field 0 cannot occur in valid protobuf and means the stream is misaligned.
					var key = ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					ProtocolParser.SkipKey(stream, key);
					continue;
				}
				break;
			}
		
			return instance;
		}
	
        public static Transform_d DeserializeLengthDelimited(Stream stream, Transform_d instance)
        {
            // The varint prefix gives the message size: a prefix of 40 whose read ends at position
            // 100 gives limit 140. The stream's Position must be readable.
            long length = ProtocolParser.ReadUInt32(stream);
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte != -1)
                {
                    switch (keyByte)
                    {
						case 10:
                            if (instance.BasisX == null)
                                instance.BasisX = Vector3d.DeserializeLengthDelimited(stream);
                            else
                                Vector3d.DeserializeLengthDelimited(stream, instance.BasisX);
							continue;
						case 18:
                            if (instance.BasisY == null)
                                instance.BasisY = Vector3d.DeserializeLengthDelimited(stream);
                            else
                                Vector3d.DeserializeLengthDelimited(stream, instance.BasisY);
							continue;
						case 26:
                            if (instance.BasisZ == null)
                                instance.BasisZ = Vector3d.DeserializeLengthDelimited(stream);
                            else
                                Vector3d.DeserializeLengthDelimited(stream, instance.BasisZ);
							continue;
						case 34:
                            if (instance.Orig == null)
                                instance.Orig = Vector3d.DeserializeLengthDelimited(stream);
                            else
                                Vector3d.DeserializeLengthDelimited(stream, instance.Orig);
							continue;
                    }
                    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    if (key.Field == 0)
                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    ProtocolParser.SkipKey(stream, key);
                    continue;
                }
                // End of data before the limit means the length prefix promised more bytes than
                // the stream holds.
                throw new System.IO.EndOfStreamException();
            }
            // Ending past limit through a nested read or skip is a framing error, not a success.
            if (stream.Position == limit)
                return instance;
            throw new System.InvalidOperationException("Read past max limit");
        }
			
        public static Transform_d DeserializeLength(Stream stream, int length, Transform_d instance)
        {
            // The caller supplies the byte count instead of a varint prefix; otherwise this
            // matches the length-delimited reader.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte != -1)
                {
                    switch (keyByte)
                    {
						case 10:
                            if (instance.BasisX == null)
                                instance.BasisX = Vector3d.DeserializeLengthDelimited(stream);
                            else
                                Vector3d.DeserializeLengthDelimited(stream, instance.BasisX);
							continue;
						case 18:
                            if (instance.BasisY == null)
                                instance.BasisY = Vector3d.DeserializeLengthDelimited(stream);
                            else
                                Vector3d.DeserializeLengthDelimited(stream, instance.BasisY);
							continue;
						case 26:
                            if (instance.BasisZ == null)
                                instance.BasisZ = Vector3d.DeserializeLengthDelimited(stream);
                            else
                                Vector3d.DeserializeLengthDelimited(stream, instance.BasisZ);
							continue;
						case 34:
                            if (instance.Orig == null)
                                instance.Orig = Vector3d.DeserializeLengthDelimited(stream);
                            else
                                Vector3d.DeserializeLengthDelimited(stream, instance.Orig);
							continue;
                    }
                    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    if (key.Field == 0)
                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    ProtocolParser.SkipKey(stream, key);
                    continue;
                }
                throw new System.IO.EndOfStreamException();
            }
            if (stream.Position == limit)
                return instance;
            throw new System.InvalidOperationException("Read past max limit");
        }
	
		public static void Serialize(Stream stream, Transform_d instance)
		{

            // Each vector is written to a scratch stream first so its byte length can go before
            // it. Null vectors are left out entirely, and a reader sees them as absent fields.
            if (instance.BasisX != null)
            {
				stream.WriteByte((byte)10);
                using (var ms = new MemoryStream())
                {
                    Vector3d.Serialize(ms, instance.BasisX);
                    uint len = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, len);
                    // GetBuffer can return a larger array than was written, so only len bytes are
                    // copied.
                    stream.Write(ms.GetBuffer(), 0, (int)len);
                }
            }
            if (instance.BasisY != null)
            {
				stream.WriteByte((byte)18);
                using (var ms = new MemoryStream())
                {
                    Vector3d.Serialize(ms, instance.BasisY);
                    uint len = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, len);
                    stream.Write(ms.GetBuffer(), 0, (int)len);
                }
            }
            if (instance.BasisZ != null)
            {
				stream.WriteByte((byte)26);
                using (var ms = new MemoryStream())
                {
                    Vector3d.Serialize(ms, instance.BasisZ);
                    uint len = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, len);
                    stream.Write(ms.GetBuffer(), 0, (int)len);
                }
            }
            if (instance.Orig != null)
            {
				stream.WriteByte((byte)34);
                using (var ms = new MemoryStream())
                {
                    Vector3d.Serialize(ms, instance.Orig);
                    uint len = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, len);
                    stream.Write(ms.GetBuffer(), 0, (int)len);
                }
            }
        }

		public static byte[] SerializeToBytes(Transform_d instance)
		{
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        	}

        /// <summary>
        /// Compares the four vectors with Vector3d.Equals, so the result is exactly as strict as
        /// that method. Both this and other must have all four vectors set. This is an overload,
        /// not an override of object.Equals.
        /// </summary>
        public virtual bool Equals(Transform_d other)
        {
            return this.Orig.Equals(other.Orig)
                && this.BasisX.Equals(other.BasisX)
                && this.BasisY.Equals(other.BasisY)
                && this.BasisZ.Equals(other.BasisZ);
        }

        /// <summary>
        /// Multiplies the point by the basis columns and adds Orig: result = BasisX*x + BasisY*y +
        /// BasisZ*z + Orig. For example, BasisX (0,1,0), BasisY (-1,0,0), BasisZ (0,0,1) and Orig
        /// (10,0,0) map (1,2,3) to (0-2+0+10, 1+0+0+0, 0+0+3+0) = (8,1,3).
        /// </summary>
        public Vector3d TransformPoint(Vector3d src)
        {
            Vector3d ret;
            {
                Vector3d tmp_0;
                Vector3d tmp_1 = new Vector3d();
                tmp_1.x = this.BasisX.x * src.x + this.BasisY.x * src.y + this.BasisZ.x * src.z + this.Orig.x;
                tmp_1.y = this.BasisX.y * src.x + this.BasisY.y * src.y + this.BasisZ.y * src.z + this.Orig.y;
                tmp_1.z = this.BasisX.z * src.x + this.BasisY.z * src.y + this.BasisZ.z * src.z + this.Orig.z;
                tmp_0 = tmp_1;
                ret = tmp_0;
            }
            return ret;
        }

        /// <summary>
        /// The first check is reference equality, so the same object or two nulls return true at
        /// once. A single null is then replaced by a fresh identity, so null equals any identity
        /// transform.
        /// </summary>
        public static bool transformsEqual(Transform_d t1, Transform_d t2)
        {
            if (t1 == t2)
                return true;

            if (t1 == null)
                t1 = Transform_d.CreateIdentity();

            if (t2 == null)
                t2 = Transform_d.CreateIdentity();

            return t1.Equals(t2);
        }

        /// <summary>
        /// Builds new Vector3d objects on each call, so a caller can change the result without
        /// affecting any other identity.
        /// </summary>
        public static Transform_d CreateIdentity()
        {
            Transform_d ret;
            {
                Transform_d tmp_0 = new Transform_d();
                tmp_0.BasisX = new Vector3d(1, 0, 0);
                tmp_0.BasisY = new Vector3d(0, 1, 0);
                tmp_0.BasisZ = new Vector3d(0, 0, 1);
                tmp_0.Orig = new Vector3d(0, 0, 0);
                ret = tmp_0;
            }
            return ret;
        }

        /// <summary>
        /// Identity basis with Orig set to (x,y,z), so TransformPoint only adds the offset.
        /// </summary>
        public static Transform_d CreateTranslation(double x, double y, double z)
        {
            Transform_d ret;
            {
                Transform_d tmp_1 = Transform_d.CreateIdentity();
                tmp_1.Orig = new Vector3d(x, y, z);
                ret = tmp_1;
            }
            return ret;
        }
        /// <summary>
        /// Returns the transform equal to applying slave first and master second. Each result basis
        /// vector is slave's basis vector mapped through master's linear part only, with no
        /// translation, while Orig is slave's origin mapped through master in full. A null master
        /// returns slave itself, not a copy; otherwise slave must be non-null. Example: master =
        /// translation (5,0,0) and slave = translation (1,2,3) give an identity basis and Orig
        /// (6,2,3).
        /// </summary>
        public static Transform_d RelToAbs(Transform_d master, Transform_d slave)
        {
            if (master == null)
                return slave;

            return new Transform_d
            {
                BasisX = new Vector3d
                {
                    x = slave.BasisX.x * master.BasisX.x + slave.BasisX.y * master.BasisY.x + slave.BasisX.z * master.BasisZ.x,
                    y = slave.BasisX.x * master.BasisX.y + slave.BasisX.y * master.BasisY.y + slave.BasisX.z * master.BasisZ.y,
                    z = slave.BasisX.x * master.BasisX.z + slave.BasisX.y * master.BasisY.z + slave.BasisX.z * master.BasisZ.z,
                },
                BasisY = new Vector3d
                {
                    x = slave.BasisY.x * master.BasisX.x + slave.BasisY.y * master.BasisY.x + slave.BasisY.z * master.BasisZ.x,
                    y = slave.BasisY.x * master.BasisX.y + slave.BasisY.y * master.BasisY.y + slave.BasisY.z * master.BasisZ.y,
                    z = slave.BasisY.x * master.BasisX.z + slave.BasisY.y * master.BasisY.z + slave.BasisY.z * master.BasisZ.z,
                },
                BasisZ = new Vector3d
                {
                    x = slave.BasisZ.x * master.BasisX.x + slave.BasisZ.y * master.BasisY.x + slave.BasisZ.z * master.BasisZ.x,
                    y = slave.BasisZ.x * master.BasisX.y + slave.BasisZ.y * master.BasisY.y + slave.BasisZ.z * master.BasisZ.y,
                    z = slave.BasisZ.x * master.BasisX.z + slave.BasisZ.y * master.BasisY.z + slave.BasisZ.z * master.BasisZ.z,
                },
                Orig = master.TransformPoint(slave.Orig)
            };
        }

	}
}

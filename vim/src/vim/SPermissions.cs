/*
 * Holds the current user's permission for each marker operation and their e-mail, works out the
 * user's role toward a marker, and reads and writes both in protobuf wire form. Role builds a bit
 * set that IsEnable tests against the entry at the op's index, so ops must be stored in op order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>
	/// The current user's permissions in a project: one SPermission per Marker.OP (index = (int)op), and the user's e-mail
	/// that decides the role toward a marker. Protobuf: field 1 ops (repeated message), field 2 email.
	/// </summary>
	public class SPermissions
	{
		public List<SPermission> ops { get; set; }
		public string email { get; set; }

		/// <summary>
		/// The result always includes User. Author and Assigned are added when email matches the
		/// marker's fields case-insensitively, so one user can hold several roles; a null marker or
		/// empty email gives User only.
		/// </summary>
		public Marker.PermissionRole Role(SMarker sm)
		{
			Marker.PermissionRole role = Marker.PermissionRole.User;
			if (sm != null && !string.IsNullOrEmpty(email))
			{
				if (string.Equals(sm.author, email, StringComparison.OrdinalIgnoreCase))
					role |= Marker.PermissionRole.Author;
				if (string.Equals(sm.assigned, email, StringComparison.OrdinalIgnoreCase))
					role |= Marker.PermissionRole.Assigned;
			}
			return role;
		}

		public bool IsEnable(Marker.PermissionRole role, Marker.OP op)
		{
			int i = (int)op;
			// A missing list or an op beyond it denies the operation.
			if (ops == null || i < 0 || i >= ops.Count)
				return false;
			SPermission p = ops[i];
			// Any held role that the entry grants is enough: with Author|User, p.author false and
			// p.user true, this returns true.
			return ((role & Marker.PermissionRole.Author) != 0 && p.author)
				|| ((role & Marker.PermissionRole.Assigned) != 0 && p.assigned)
				|| ((role & Marker.PermissionRole.User) != 0 && p.user);
		}

		public static SPermissions Deserialize(Stream stream)
		{
			var instance = new SPermissions();
			// Starting with an empty list means a stream with no field 1 gives an empty list
			// rather than null.
			instance.ops = new List<SPermission>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				// 10 and 18 are fields 1 and 2 tagged length-delimited (1*8+2, 2*8+2); any other
				// key is parsed and its value skipped.
				switch (keyByte)
				{
					case 10:
						instance.ops.Add(SPermission.DeserializeLengthDelimited(stream));
						continue;
					case 18:
						instance.email = ProtocolParser.ReadString(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static SPermissions Deserialize(byte[] buffer)
		{
			using (var ms = new MemoryStream(buffer))
				return Deserialize(ms);
		}

		public static void Serialize(Stream stream, SPermissions instance)
		{
			if (instance.ops != null)
			{
				foreach (var op in instance.ops)
				{
					stream.WriteByte(10);
					byte[] b = SPermission.SerializeToBytes(op);
					ProtocolParser.WriteBytes(stream, b);
				}
			}
			if (instance.email != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, instance.email);
			}
		}

		public static byte[] SerializeToBytes(SPermissions instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}

using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class ProjectParams
	{
		public ProjectParams()
		{
		}

		#if DEBUG
		[global::System.ComponentModel.DefaultValue(-1)]
		#endif
		public int revision { get; set; }

		public string bucket_name { get; set; }

		public User author { get; set; }

		public string last_scene { get; set; }

		public string revit_file_path { get; set; }

		public string title { get; set; }

		public string campos { get; set; }

		#if DEBUG
		[global::System.ComponentModel.DefaultValue(-1)]
		#endif
		public int need_commit { get; set; }

		#if DEBUG
		[global::System.ComponentModel.DefaultValue(-1)]
		#endif
		public int need_bake { get; set; }

		public Tags tags { get; set; }

		public string file_name { get; set; }

		public ProjectParams.BelbevikStorage cloud_storage { get; set; }

		#if DEBUG
		[global::System.ComponentModel.DefaultValue(-1)]
		#endif
		public int no_sync_vimed { get; set; }

		public List<string> source_id_list { get; set; }

		public string main_scene_source_id { get; set; }

		public string settings_file { get; set; }

		public string skybox_file { get; set; }

		public string watermark_file { get; set; }

		public string settings_full_path { get; set; }

		public string skybox_full_path { get; set; }

		public string watermark_full_path { get; set; }

		public static ProjectParams Deserialize(Stream stream)
		{
			ProjectParams instance = new ProjectParams();
			Deserialize(stream, instance);
			return instance;
		}

		public static ProjectParams DeserializeLengthDelimited(Stream stream)
		{
			ProjectParams instance = new ProjectParams();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ProjectParams DeserializeLength(Stream stream, int length)
		{
			ProjectParams instance = new ProjectParams();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ProjectParams Deserialize(byte[] buffer)
		{
			ProjectParams instance = new ProjectParams();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ProjectParams Deserialize(byte[] buffer, ProjectParams instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ProjectParams Deserialize(Stream stream, ProjectParams instance)
		{
			instance.revision = -1;
			instance.need_commit = -1;
			instance.need_bake = -1;
			instance.no_sync_vimed = -1;
			if(instance.source_id_list == null)
				instance.source_id_list = new List<string>();
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 8:
					{
						instance.revision = (int)ProtocolParser.ReadUInt64(stream);

						continue;
					}
					case 18:
					{
						instance.bucket_name = ProtocolParser.ReadString(stream);

						continue;
					}
					case 26:
					{
						if(instance.author == null)
						{
							instance.author = vim.User.DeserializeLengthDelimited(stream);
						}
						else
						{
							vim.User.DeserializeLengthDelimited(stream, instance.author);
						}
						continue;
					}
					case 34:
					{
						instance.last_scene = ProtocolParser.ReadString(stream);

						continue;
					}
					case 42:
					{
						instance.revit_file_path = ProtocolParser.ReadString(stream);

						continue;
					}
					case 58:
					{
						instance.title = ProtocolParser.ReadString(stream);

						continue;
					}
					case 66:
					{
						instance.campos = ProtocolParser.ReadString(stream);

						continue;
					}
					case 72:
					{
						instance.need_commit = (int)ProtocolParser.ReadUInt64(stream);

						continue;
					}
					case 80:
					{
						instance.need_bake = (int)ProtocolParser.ReadUInt64(stream);

						continue;
					}
					case 90:
					{
						if(instance.tags == null)
						{
							instance.tags = vim.Tags.DeserializeLengthDelimited(stream);
						}
						else
						{
							vim.Tags.DeserializeLengthDelimited(stream, instance.tags);
						}
						continue;
					}
					case 98:
					{
						instance.file_name = ProtocolParser.ReadString(stream);

						continue;
					}
					case 106:
					{
						if(instance.cloud_storage == null)
						{
							instance.cloud_storage = vim.ProjectParams.BelbevikStorage.DeserializeLengthDelimited(stream);
						}
						else
						{
							vim.ProjectParams.BelbevikStorage.DeserializeLengthDelimited(stream, instance.cloud_storage);
						}
						continue;
					}
					case 112:
					{
						instance.no_sync_vimed = (int)ProtocolParser.ReadUInt64(stream);

						continue;
					}
					case 122:
					{
						instance.source_id_list.Add(ProtocolParser.ReadString(stream));

						continue;
					}
				}
				
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 0:
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream"); 
					case 16:
					{
						if(key.WireType != Wire.LengthDelimited)
							continue;
						instance.main_scene_source_id = ProtocolParser.ReadString(stream);
						continue;
					}
					case 17:
					{
						if(key.WireType != Wire.LengthDelimited)
							continue;
						instance.settings_file = ProtocolParser.ReadString(stream);
						continue;
					}
					case 18:
					{
						if(key.WireType != Wire.LengthDelimited)
							continue;
						instance.skybox_file = ProtocolParser.ReadString(stream);
						continue;
					}
					case 19:
					{
						if(key.WireType != Wire.LengthDelimited)
							continue;
						instance.watermark_file = ProtocolParser.ReadString(stream);
						continue;
					}
					case 20:
					{
						if(key.WireType != Wire.LengthDelimited)
							continue;
						instance.settings_full_path = ProtocolParser.ReadString(stream);
						continue;
					}
					case 21:
					{
						if(key.WireType != Wire.LengthDelimited)
							continue;
						instance.skybox_full_path = ProtocolParser.ReadString(stream);
						continue;
					}
					case 22:
					{
						if(key.WireType != Wire.LengthDelimited)
							continue;
						instance.watermark_full_path = ProtocolParser.ReadString(stream);
						continue;
					}
				}
				
				ProtocolParser.SkipKey(stream, key);
			}

			return instance;
		}

		public static ProjectParams DeserializeLengthDelimited(Stream stream, ProjectParams instance)
		{
			instance.revision = -1;
			instance.need_commit = -1;
			instance.need_bake = -1;
			instance.no_sync_vimed = -1;
			if(instance.source_id_list == null)
				instance.source_id_list = new List<string>();
			long limit = ProtocolParser.ReadUInt32(stream);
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
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					case 8:
					{
						instance.revision = (int)ProtocolParser.ReadUInt64(stream);

						continue;
					}
					case 18:
					{
						instance.bucket_name = ProtocolParser.ReadString(stream);

						continue;
					}
					case 26:
					{
						if(instance.author == null)
						{
							instance.author = vim.User.DeserializeLengthDelimited(stream);
						}
						else
						{
							vim.User.DeserializeLengthDelimited(stream, instance.author);
						}
						continue;
					}
					case 34:
					{
						instance.last_scene = ProtocolParser.ReadString(stream);

						continue;
					}
					case 42:
					{
						instance.revit_file_path = ProtocolParser.ReadString(stream);

						continue;
					}
					case 58:
					{
						instance.title = ProtocolParser.ReadString(stream);

						continue;
					}
					case 66:
					{
						instance.campos = ProtocolParser.ReadString(stream);

						continue;
					}
					case 72:
					{
						instance.need_commit = (int)ProtocolParser.ReadUInt64(stream);

						continue;
					}
					case 80:
					{
						instance.need_bake = (int)ProtocolParser.ReadUInt64(stream);

						continue;
					}
					case 90:
					{
						if(instance.tags == null)
						{
							instance.tags = vim.Tags.DeserializeLengthDelimited(stream);
						}
						else
						{
							vim.Tags.DeserializeLengthDelimited(stream, instance.tags);
						}
						continue;
					}
					case 98:
					{
						instance.file_name = ProtocolParser.ReadString(stream);

						continue;
					}
					case 106:
					{
						if(instance.cloud_storage == null)
						{
							instance.cloud_storage = vim.ProjectParams.BelbevikStorage.DeserializeLengthDelimited(stream);
						}
						else
						{
							vim.ProjectParams.BelbevikStorage.DeserializeLengthDelimited(stream, instance.cloud_storage);
						}
						continue;
					}
					case 112:
					{
						instance.no_sync_vimed = (int)ProtocolParser.ReadUInt64(stream);

						continue;
					}
					case 122:
					{
						instance.source_id_list.Add(ProtocolParser.ReadString(stream));

						continue;
					}
				}
				
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 0:
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream"); 
					case 16:
					{
						if(key.WireType != Wire.LengthDelimited)
							continue;
						instance.main_scene_source_id = ProtocolParser.ReadString(stream);
						continue;
					}
					case 17:
					{
						if(key.WireType != Wire.LengthDelimited)
							continue;
						instance.settings_file = ProtocolParser.ReadString(stream);
						continue;
					}
					case 18:
					{
						if(key.WireType != Wire.LengthDelimited)
							continue;
						instance.skybox_file = ProtocolParser.ReadString(stream);
						continue;
					}
					case 19:
					{
						if(key.WireType != Wire.LengthDelimited)
							continue;
						instance.watermark_file = ProtocolParser.ReadString(stream);
						continue;
					}
					case 20:
					{
						if(key.WireType != Wire.LengthDelimited)
							continue;
						instance.settings_full_path = ProtocolParser.ReadString(stream);
						continue;
					}
					case 21:
					{
						if(key.WireType != Wire.LengthDelimited)
							continue;
						instance.skybox_full_path = ProtocolParser.ReadString(stream);
						continue;
					}
					case 22:
					{
						if(key.WireType != Wire.LengthDelimited)
							continue;
						instance.watermark_full_path = ProtocolParser.ReadString(stream);
						continue;
					}
				}
				
				ProtocolParser.SkipKey(stream, key);
			}

			return instance;
		}

		public static ProjectParams DeserializeLength(Stream stream, int length, ProjectParams instance)
		{
			instance.revision = -1;
			instance.need_commit = -1;
			instance.need_bake = -1;
			instance.no_sync_vimed = -1;
			if(instance.source_id_list == null)
				instance.source_id_list = new List<string>();
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					case 8:
					{
						instance.revision = (int)ProtocolParser.ReadUInt64(stream);

						continue;
					}
					case 18:
					{
						instance.bucket_name = ProtocolParser.ReadString(stream);

						continue;
					}
					case 26:
					{
						if(instance.author == null)
						{
							instance.author = vim.User.DeserializeLengthDelimited(stream);
						}
						else
						{
							vim.User.DeserializeLengthDelimited(stream, instance.author);
						}
						continue;
					}
					case 34:
					{
						instance.last_scene = ProtocolParser.ReadString(stream);

						continue;
					}
					case 42:
					{
						instance.revit_file_path = ProtocolParser.ReadString(stream);

						continue;
					}
					case 58:
					{
						instance.title = ProtocolParser.ReadString(stream);

						continue;
					}
					case 66:
					{
						instance.campos = ProtocolParser.ReadString(stream);

						continue;
					}
					case 72:
					{
						instance.need_commit = (int)ProtocolParser.ReadUInt64(stream);

						continue;
					}
					case 80:
					{
						instance.need_bake = (int)ProtocolParser.ReadUInt64(stream);

						continue;
					}
					case 90:
					{
						if(instance.tags == null)
						{
							instance.tags = vim.Tags.DeserializeLengthDelimited(stream);
						}
						else
						{
							vim.Tags.DeserializeLengthDelimited(stream, instance.tags);
						}
						continue;
					}
					case 98:
					{
						instance.file_name = ProtocolParser.ReadString(stream);

						continue;
					}
					case 106:
					{
						if(instance.cloud_storage == null)
						{
							instance.cloud_storage = vim.ProjectParams.BelbevikStorage.DeserializeLengthDelimited(stream);
						}
						else
						{
							vim.ProjectParams.BelbevikStorage.DeserializeLengthDelimited(stream, instance.cloud_storage);
						}
						continue;
					}
					case 112:
					{
						instance.no_sync_vimed = (int)ProtocolParser.ReadUInt64(stream);

						continue;
					}
					case 122:
					{
						instance.source_id_list.Add(ProtocolParser.ReadString(stream));

						continue;
					}
				}
				
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 0:
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream"); 
					case 16:
					{
						if(key.WireType != Wire.LengthDelimited)
							continue;
						instance.main_scene_source_id = ProtocolParser.ReadString(stream);
						continue;
					}
					case 17:
					{
						if(key.WireType != Wire.LengthDelimited)
							continue;
						instance.settings_file = ProtocolParser.ReadString(stream);
						continue;
					}
					case 18:
					{
						if(key.WireType != Wire.LengthDelimited)
							continue;
						instance.skybox_file = ProtocolParser.ReadString(stream);
						continue;
					}
					case 19:
					{
						if(key.WireType != Wire.LengthDelimited)
							continue;
						instance.watermark_file = ProtocolParser.ReadString(stream);
						continue;
					}
					case 20:
					{
						if(key.WireType != Wire.LengthDelimited)
							continue;
						instance.settings_full_path = ProtocolParser.ReadString(stream);
						continue;
					}
					case 21:
					{
						if(key.WireType != Wire.LengthDelimited)
							continue;
						instance.skybox_full_path = ProtocolParser.ReadString(stream);
						continue;
					}
					case 22:
					{
						if(key.WireType != Wire.LengthDelimited)
							continue;
						instance.watermark_full_path = ProtocolParser.ReadString(stream);
						continue;
					}
				}
				
				ProtocolParser.SkipKey(stream, key);
			}

			return instance;
		}


		public static void Serialize(Stream stream, ProjectParams instance)
		{
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.revision);

			if(instance.bucket_name != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.bucket_name));
			}
			if(instance.author != null)
			{
				stream.WriteByte(26);
				using (var ms = new MemoryStream())
				{
					vim.User.Serialize(ms, instance.author);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}

			}
			if(instance.last_scene != null)
			{
				stream.WriteByte(34);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.last_scene));
			}
			if(instance.revit_file_path != null)
			{
				stream.WriteByte(42);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.revit_file_path));
			}
			if(instance.title != null)
			{
				stream.WriteByte(58);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.title));
			}
			if(instance.campos != null)
			{
				stream.WriteByte(66);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.campos));
			}
			stream.WriteByte(72);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.need_commit);

			stream.WriteByte(80);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.need_bake);

			if(instance.tags != null)
			{
				stream.WriteByte(90);
				using (var ms = new MemoryStream())
				{
					vim.Tags.Serialize(ms, instance.tags);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}

			}
			if(instance.file_name != null)
			{
				stream.WriteByte(98);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.file_name));
			}
			if(instance.cloud_storage != null)
			{
				stream.WriteByte(106);
				using (var ms = new MemoryStream())
				{
					vim.ProjectParams.BelbevikStorage.Serialize(ms, instance.cloud_storage);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}

			}
			stream.WriteByte(112);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.no_sync_vimed);

			if(instance.source_id_list != null)
			{
				foreach(string elementValue in instance.source_id_list)
				{
					stream.WriteByte(122);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(elementValue));
				}
			}
			if(instance.main_scene_source_id != null)
			{
				stream.Write(new byte[]{130,1}, 0, 2);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.main_scene_source_id));
			}
			if(instance.settings_file != null)
			{
				stream.Write(new byte[]{138,1}, 0, 2);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.settings_file));
			}
			if(instance.skybox_file != null)
			{
				stream.Write(new byte[]{146,1}, 0, 2);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.skybox_file));
			}
			if(instance.watermark_file != null)
			{
				stream.Write(new byte[]{154,1}, 0, 2);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.watermark_file));
			}
			if(instance.settings_full_path != null)
			{
				stream.Write(new byte[]{162,1}, 0, 2);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.settings_full_path));
			}
			if(instance.skybox_full_path != null)
			{
				stream.Write(new byte[]{170,1}, 0, 2);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.skybox_full_path));
			}
			if(instance.watermark_full_path != null)
			{
				stream.Write(new byte[]{178,1}, 0, 2);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.watermark_full_path));
			}
		}

		public static byte[] SerializeToBytes(ProjectParams instance)
		{
			using (var ms = new MemoryStream())
			{
				ProjectParams.Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		public class BelbevikStorage
		{
			public BelbevikStorage()
			{
			}

			public string api { get; set; }

			public string local_dir { get; set; }

			public bool inited { get; set; }

			public static ProjectParams.BelbevikStorage Deserialize(Stream stream)
			{
				ProjectParams.BelbevikStorage instance = new ProjectParams.BelbevikStorage();
				Deserialize(stream, instance);
				return instance;
			}

			public static ProjectParams.BelbevikStorage DeserializeLengthDelimited(Stream stream)
			{
				ProjectParams.BelbevikStorage instance = new ProjectParams.BelbevikStorage();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static ProjectParams.BelbevikStorage DeserializeLength(Stream stream, int length)
			{
				ProjectParams.BelbevikStorage instance = new ProjectParams.BelbevikStorage();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static ProjectParams.BelbevikStorage Deserialize(byte[] buffer)
			{
				ProjectParams.BelbevikStorage instance = new ProjectParams.BelbevikStorage();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static ProjectParams.BelbevikStorage Deserialize(byte[] buffer, ProjectParams.BelbevikStorage instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static ProjectParams.BelbevikStorage Deserialize(Stream stream, ProjectParams.BelbevikStorage instance)
			{
				while(true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					switch (keyByte)
					{
						case 10:
						{
							instance.api = ProtocolParser.ReadString(stream);

							continue;
						}
						case 18:
						{
							instance.local_dir = ProtocolParser.ReadString(stream);

							continue;
						}
						case 24:
						{
							instance.inited = ProtocolParser.ReadBool(stream);

							continue;
						}
					}
					
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						case 0:
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream"); 
					}
					
					ProtocolParser.SkipKey(stream, key);
				}

				return instance;
			}

			public static ProjectParams.BelbevikStorage DeserializeLengthDelimited(Stream stream, ProjectParams.BelbevikStorage instance)
			{
				long limit = ProtocolParser.ReadUInt32(stream);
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
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch(keyByte)
					{
						case 10:
						{
							instance.api = ProtocolParser.ReadString(stream);

							continue;
						}
						case 18:
						{
							instance.local_dir = ProtocolParser.ReadString(stream);

							continue;
						}
						case 24:
						{
							instance.inited = ProtocolParser.ReadBool(stream);

							continue;
						}
					}
					
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						case 0:
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream"); 
					}
					
					ProtocolParser.SkipKey(stream, key);
				}

				return instance;
			}

			public static ProjectParams.BelbevikStorage DeserializeLength(Stream stream, int length, ProjectParams.BelbevikStorage instance)
			{
				long limit = stream.Position + length;
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch(keyByte)
					{
						case 10:
						{
							instance.api = ProtocolParser.ReadString(stream);

							continue;
						}
						case 18:
						{
							instance.local_dir = ProtocolParser.ReadString(stream);

							continue;
						}
						case 24:
						{
							instance.inited = ProtocolParser.ReadBool(stream);

							continue;
						}
					}
					
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						case 0:
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream"); 
					}
					
					ProtocolParser.SkipKey(stream, key);
				}

				return instance;
			}


			public static void Serialize(Stream stream, ProjectParams.BelbevikStorage instance)
			{
				if(instance.api != null)
				{
					stream.WriteByte(10);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.api));
				}
				if(instance.local_dir != null)
				{
					stream.WriteByte(18);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.local_dir));
				}
				stream.WriteByte(24);
				ProtocolParser.WriteBool(stream, instance.inited);

			}

			public static byte[] SerializeToBytes(ProjectParams.BelbevikStorage instance)
			{
				using (var ms = new MemoryStream())
				{
					ProjectParams.BelbevikStorage.Serialize(ms, instance);
					return ms.ToArray();
				}
			}

		}
	}
}

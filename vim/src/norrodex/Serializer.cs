/*
 * Writes a scene to a binary export file in a fixed section order: signature and version,
 * environment, textures, materials, meshes, levels, object families and objects, light families
 * and light objects, then a group section for version 15 or later. Textures, materials and meshes
 * are first gathered into static Guid-keyed tables. Later sections refer to them only by those
 * Guids, so each table must be filled before any section that looks it up. Numbers go out through
 * BinaryWriter in its little-endian form, and variable-length data is preceded by an int count.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using ralveto;

using ralveto.scene;

namespace norrodex
{
	/// <summary>
	/// Архиватор экспорта на DX
	/// </summary>
	public class Serializer
	{
        /// <summary>
        /// Holds the format constants that WriteHeader emits; the version also decides whether the
        /// group section is written.
        /// </summary>
        public class Header
        {
            /// <summary>
            /// Сигнатура формата сериализации
            /// </summary>
            public static readonly char[] Signature = { 'V', 'E', 'X', 'P' };

            /// <summary>
            /// Версия последней ревизии формата
            /// </summary>
            public static int CurrentVersion = 17;
        }

        private Header header = new Header();

        public Serializer()
        {
        }

        public static bool useConns = false;

        /// <summary>
        /// UTF-8 without a byte order mark, used both by the BinaryWriter (so each signature char
        /// takes one byte) and by WriteUT8String.
        /// </summary>
        private static readonly UTF8Encoding EncodingUTF8 = new UTF8Encoding(false);
        /// <summary>
        /// Points at the file being written while Write runs.
        /// </summary>
        private static Stream stream = null;
        /// <summary>
        /// The Update...GUID methods fill these tables at the start of their sections, and the
        /// Get...Guide lookups read them; they stay filled after Write returns until the next call
        /// clears them.
        /// </summary>
        private static Dictionary<Guid, Texture> m_textures = new Dictionary<Guid, Texture>();
        private static Dictionary<Guid, Material> m_materials = new Dictionary<Guid, Material>();
        private static Dictionary<Guid, Mesh> m_meshes = new Dictionary<Guid, Mesh>();

        private static string __parentGroupKey = "__parentGroup";

        /// <summary>
        /// Returns true once every section is written; any exception from file access or scene data
        /// is rethrown to the caller, and the partly written file stays on disk.
        /// </summary>
        public static bool Write(norrodex.scene.Scene scene, string file)
        {
            try
            {
                // An existing file is removed first; FileMode.Create would also truncate it.
                if (File.Exists(file))
                    File.Delete(file);

                using (FileStream fileStream = File.Open(file, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    stream = fileStream;
                    BinaryWriter writer = new BinaryWriter(stream, EncodingUTF8);

                    // The call order is both the file layout and the dependency order: materials
                    // look up texture Guids, meshes look up material Guids, and objects and lights
                    // look up mesh Guids.
                    WriteHeader(writer);
                    WriteEnv(scene.Environment, writer);
                    WriteTextures(scene, writer);
                    WriteMaterials(scene, writer);
                    WriteMeshes(scene, writer);
                    WriteLevels(scene, writer);
                    WriteObjects(scene, writer);
                    WriteLights(scene, writer);
                    // The group section exists only from version 15 on; with CurrentVersion at 17
                    // it is written.
                    if (Header.CurrentVersion >= 15) WriteGroups(scene, writer);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return true;
        }

        private static void WriteHeader(BinaryWriter writer)
        {
            // Writes the four signature chars as four bytes through the writer's UTF-8 encoding,
            // then the version as a 4-byte int.
            writer.Write(Header.Signature);
            writer.Write(Header.CurrentVersion);
        }

        private static void WriteVector3(Vector3 value, BinaryWriter writer)
        {
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
        }

        private static void WriteVector4(Vector4 value, BinaryWriter writer)
        {
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
            writer.Write(value.w);
        }

        private static void WriteVector2(Vector2 value, BinaryWriter writer)
        {
            writer.Write(value.x);
            writer.Write(value.y);
        }

        private static void WriteGuide(Guid guid, BinaryWriter writer)
        {
            // Writes the 16 bytes of Guid.ToByteArray with no length prefix.
            byte[] guidbuf = guid.ToByteArray();
            writer.Write(guidbuf);
        }

        /// <summary>
        /// Row-major order, _11 through _33, nine values with no prefix.
        /// </summary>
        private static void WriteMatrix3x3(Matrix3x3 value, BinaryWriter writer)
        {
            writer.Write(value._11);
            writer.Write(value._12);
            writer.Write(value._13);
            writer.Write(value._21);
            writer.Write(value._22);
            writer.Write(value._23);
            writer.Write(value._31);
            writer.Write(value._32);
            writer.Write(value._33);
        }

        private static void WriteVector4List(IList<Vector4> array, BinaryWriter writer)
        {
            // The prefix counts scalar components, not vectors: 10 vectors write 40 here, 10
            // Vector3 write 30 and 10 Vector2 write 20.
            writer.Write(array.Count * 4);
            foreach (Vector4 v in array)
                WriteVector4(v, writer);
        }

	    private static void WriteVector3List(IList<Vector3> array, BinaryWriter writer)
        {
            writer.Write(array.Count * 3);
            foreach (Vector3 v in array)
                WriteVector3(v, writer);
        }

        private static void WriteVector2List(IList<Vector2> array, BinaryWriter writer)
        {
            writer.Write(array.Count * 2);
            foreach (Vector2 v in array)
                WriteVector2(v, writer);
        }

        /// <summary>
        /// Writes the ints with no prefix; WriteMeshes writes the total index count beforehand.
        /// </summary>
        private static void WriteListIntWithoutCount(IList<int> array, BinaryWriter writer)
        {
            foreach (int v in array)
                writer.Write(v);
        }

        private static void WriteEnv(ralveto.scene.Environment value, BinaryWriter writer)
        {
            // The field order here is the file layout, so a reader must consume the fields in
            // exactly this order.
            WriteGuide(value.Id, writer);
            writer.Write(value.Month);
            writer.Write(value.Day);
            writer.Write(value.Hour);
            writer.Write(value.Minutes);
            writer.Write(value.Latitude);
            writer.Write(value.Rotation);
            WriteVector3(value.CameraPos, writer);
            WriteVector3(value.CameraForward, writer);
            WriteVector3(value.CameraUp, writer);
            writer.Write(value.EastWest);
            writer.Write(value.NorthSouth);
            writer.Write(value.Angle);
            writer.Write(value.Elevation);
        }

        private static void WriteUT8String(string str, BinaryWriter writer)
        {
            if (str == null)
                str = string.Empty;

            // The prefix is the UTF-8 byte length, not the char count: "é" gives 2. A null string
            // is written as length 0, the same as an empty one.
            byte[] buf = EncodingUTF8.GetBytes(str);
            writer.Write(buf.Length);
            writer.Write(buf);
        }

        private static void WriteTextures(norrodex.scene.Scene scene, BinaryWriter writer)
        {
            // Rebuilds the texture table; the materials written next find their maps through it.
            UpdateTexturesGUID(scene);

            // The count is taken after duplicates have been dropped.
            writer.Write(m_textures.Count);
            foreach (KeyValuePair<Guid, Texture> pair in m_textures)
            {
                WriteGuide(pair.Key, writer);
                // WriteTextures ignores the result; a missing file still leaves its Guid followed
                // by a single int 0.
                TryWriteTexture(pair.Value.FileName, writer);
            }
        }

        /// <summary>
        /// The Guid holds the 4 bytes of the file name's hash code, least significant byte first,
        /// and the other 12 bytes are zero. String.GetHashCode is not stable across processes or
        /// platforms. Textures whose names give the same hash collapse into the first one seen.
        /// </summary>
        private static void UpdateTexturesGUID(norrodex.scene.Scene scene)
        {
            m_textures.Clear();
            foreach (Texture texture in scene.Textures)
            {
                int hashcode = texture.FileName.GetHashCode();
                byte[] guidbuf = new byte[16];
                // For a hash of 0x12345678 the loop fills bytes 0 to 3 with 78, 56, 34, 12; each
                // cast keeps only the low 8 bits, so the sign bits of a negative hash never reach
                // the Guid.
                for (int i = 0; i < sizeof(Int32); ++i)
                {
                    guidbuf[i] = (byte)hashcode;
                    hashcode >>= 8;
                }

                Guid guid = new Guid(guidbuf);
                if (m_textures.ContainsKey(guid)) continue;
                m_textures.Add(guid, texture);
            }
        }

        private static void UpdateMaterialsGUID(norrodex.scene.Scene scene)
        {
            m_materials.Clear();
            foreach (Material material in scene.Materials)
            {
                Guid materialGUID = Id_To_GUID(material);

                if (m_materials.ContainsKey(materialGUID)) continue;

                m_materials.Add(materialGUID, material);
            }
        }
        /// <summary>
        /// Uses the same hash-to-Guid scheme as textures, applied to the material name. A material
        /// whose name hashes like an earlier, differently named one is not stored, and
        /// GetMaterialGuide then gives Guid.Empty for it.
        /// </summary>
        private static Guid Id_To_GUID(Material material)
        {
            int hashcode = material.Name.GetHashCode();
            byte[] guidbuf = new byte[16];
            for (int i = 0; i < sizeof(Int32); ++i)
            {
                guidbuf[i] = (byte)hashcode;
                hashcode >>= 8;
            }

            return new Guid(guidbuf);
        }

        private static void UpdateMeshesGUID(norrodex.scene.Scene scene)
        {
            m_meshes.Clear();            
            
            foreach (Mesh mesh in scene.Meshes) 
            {
                // Only meshes whose first LOD has vertices get an entry, each under a new random
                // Guid, so mesh Guids differ on every export; Lods[0] must exist.
                if (mesh.Lods[0].Vertices.Count > 0)
                    m_meshes.Add(Guid.NewGuid(), mesh);
            }
        }


        /// <summary>
        /// Compares all nine elements exactly, with no tolerance.
        /// </summary>
        public static bool CMP_Matrix(ralveto.Matrix3x3 m1, ralveto.Matrix3x3 m2)
        {
            if ((m1._11 == m2._11) &&
                (m1._12 == m2._12) &&
                (m1._13 == m2._13) &&
                (m1._21 == m2._21) &&
                (m1._22 == m2._22) &&
                (m1._23 == m2._23) &&
                (m1._31 == m2._31) &&
                (m1._32 == m2._32) &&
                (m1._33 == m2._33)
                )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Texture lookup uses reference equality, then the file name, so textures that share a
        /// file name point to the single stored entry. A texture that is null or not registered
        /// gives Guid.Empty, which marks "no map".
        /// </summary>
        private static Guid GetTextureGuide(ralveto.scene.Texture texture)
        {
            foreach (KeyValuePair<Guid, Texture> kvp in m_textures)
                if (kvp.Value == texture || (texture != null && kvp.Value.FileName == texture.FileName))
                    return kvp.Key;
            return Guid.Empty;
        }

        /// <summary>
        /// Matches by name, so materials with equal names share one Guid; the result is Guid.Empty
        /// when the name is not in the table.
        /// </summary>
        private static Guid GetMaterialGuide(ralveto.scene.Material material)
        {
            foreach (KeyValuePair<Guid, Material> kvp in m_materials)
                if (kvp.Value.Name == material.Name)
                    return kvp.Key;
            return Guid.Empty;
        }

        private static Guid GetMeshGuide(Mesh mesh)
        {
            // Mirrors the filter in UpdateMeshesGUID, so an empty mesh gives Guid.Empty without a
            // scan.
            if (mesh.Lods[0].Vertices.Count == 0) return Guid.Empty;

            // Uses reference equality: a mesh that is not one of scene.Meshes gives Guid.Empty
            // even if its data is identical.
            foreach (KeyValuePair<Guid, Mesh> kvp in m_meshes)
                if (kvp.Value == mesh)
                    return kvp.Key;
            return Guid.Empty;
        }

        /// <summary>
		/// Собственно упаковка Текстур. Текстуры упаковываются без сжатия
        /// (ибо большинство форматов сами по себе сжаты, перепаковка архива zip выдает случайные плоды)
		/// </summary>
		/// <param name="file">Имя файла текктуры</param>
		/// <param name="writer">Поток вывода</param>
        private static bool TryWriteTexture(string file, BinaryWriter writer)
        {
            FileStream stream = null;
            // An empty or missing path is written as a single int 0 and nothing else.
            if (file.Length == 0 || !File.Exists(file))
            {
                writer.Write(Convert.ToInt32(0));
                return false;
            }

            // Only the file name is stored; the directory is dropped.
            string foldername = Path.GetFileName(file);
            WriteUT8String(foldername, writer);
            
            using (stream = File.OpenRead(file))
            {
                byte[] arrayByte = new byte[stream.Length];
                // Convert.ToInt32 throws OverflowException for a file longer than int.MaxValue
                // bytes.
                stream.Read(arrayByte, 0, Convert.ToInt32(stream.Length));
                // The raw file bytes follow an int length prefix, with no compression.
                writer.Write(arrayByte.Length);
                writer.Write(arrayByte);
            }

            return true;
        }

        private static void WriteMaterials(norrodex.scene.Scene scene, BinaryWriter writer)
        {
            UpdateMaterialsGUID(scene);

            writer.Write(m_materials.Count);
            foreach (KeyValuePair<Guid, Material> pair in m_materials)
            {
                WriteGuide(pair.Key, writer);
                writer.Write((int)pair.Value.Type);
                WriteUT8String(pair.Value.Name, writer);
                WriteUT8String(pair.Value.AuthorName, writer);
                // Only bit 0 of Flags is kept, written as an int 1 or 0; BackfaceCulling is
                // likewise written as an int.
                writer.Write(((int)pair.Value.Flags & 1) > 0 ? 1 : 0);
                writer.Write((bool)pair.Value.BackfaceCulling ? 1 : 0);
                writer.Write((int)pair.Value.NormalMapTypeValue);
                WriteVector3(pair.Value.Diffuse, writer);
                WriteVector3(pair.Value.Specular, writer);
                writer.Write(pair.Value.Glossness);
                writer.Write(pair.Value.Transparency);
                writer.Write(pair.Value.AlphaTestValue);
                writer.Write(pair.Value.BumpAmount);
                writer.Write(pair.Value.Roughness);
                // Each map slot is a texture Guid, Guid.Empty when the material has no such map.
                WriteGuide(GetTextureGuide(pair.Value.DiffuseMap), writer);
                WriteGuide(GetTextureGuide(pair.Value.NormalMap), writer);
                WriteGuide(GetTextureGuide(pair.Value.SpecularMap), writer);
                writer.Write(pair.Value.Angle);
                WriteVector2(pair.Value.Offset, writer);
                WriteVector2(pair.Value.Scale, writer);
            }
        }

        private static void WriteMeshes(norrodex.scene.Scene scene, BinaryWriter writer)
        {
            UpdateMeshesGUID(scene);

            writer.Write(m_meshes.Count);
            foreach (KeyValuePair<Guid, Mesh> pair in m_meshes)
            {
                WriteGuide(pair.Key, writer);
                // Only the first LOD is exported.
                IList<Surface> surfaces = pair.Value.Lods[0].Surfaces;
                writer.Write(surfaces.Count);
                // Running triangle total: each surface writes its starting triangle offset and its
                // triangle count. For surfaces of 6 and 9 indices this gives (0, 2), then (2, 3),
                // and 15 for the total written below.
                int indicesCount = 0;
                foreach (Surface surface in surfaces)
                {
                    WriteGuide(GetMaterialGuide(surface.Material), writer);
                    writer.Write(indicesCount);
                    writer.Write(surface.Indices.Count / 3);
                    indicesCount += (surface.Indices.Count / 3);
                }

                writer.Write(indicesCount * 3);
                foreach (Surface surface in surfaces)
                    WriteListIntWithoutCount(surface.Indices, writer);

                // Each attribute list carries its own component-count prefix, so the lists may
                // differ in length; an empty list writes just 0.
                WriteVector3List(pair.Value.Lods[0].Vertices, writer);
                WriteVector3List(pair.Value.Lods[0].Colors, writer);
                WriteVector2List(pair.Value.Lods[0].Uvs, writer);
                WriteVector2List(pair.Value.Lods[0].Uv2s, writer);
                WriteVector3List(pair.Value.Lods[0].Normals, writer);
                WriteVector4List(pair.Value.Lods[0].Tangents, writer);
            }
        }

        /// <summary>
        /// Starts from a random Guid and replaces its first four bytes with elementId, low byte
        /// first: Id 258 gives 02 01 00 00 followed by twelve random bytes.
        /// </summary>
        private static Guid objectGuid(int elementId)
        {
            Guid guid = Guid.NewGuid();
            byte[] guidbuf = guid.ToByteArray();
            for (int i = 0; i < sizeof(Int32); ++i)
            {
                guidbuf[i] = (byte)elementId;
                elementId >>= 8;
            }

            guid = new Guid(guidbuf);
            return guid;
        }

        private static void writeDescriptor(IDictionary<string, string> descriptor, BinaryWriter writer)
        {
            // Writes the count, then key and value strings pairwise in the dictionary's
            // enumeration order.
            writer.Write(descriptor.Count);
            foreach (KeyValuePair<string, string> di in descriptor)
            {
                WriteUT8String(di.Key, writer);
                WriteUT8String(di.Value, writer);
            }
        }

        private static void WriteObjects(norrodex.scene.Scene scene, BinaryWriter writer)
        {
            writer.Write(scene.m_objFamilies.Count);
            foreach (var objFamily in scene.m_objFamilies)
            {
                WriteGuide(objFamily.Key, writer);
                WriteGuide(GetMeshGuide(objFamily.Value.mesh), writer);
                writer.Write((int)objFamily.Value.ObjectType);
                writeDescriptor(objFamily.Value.Descriptor, writer);
            }

            writer.Write(scene.Objects.Count);
            foreach (norrodex.scene.Object o in scene.Objects)
            {
                // The generated Guid is stored back on the object, so later exports of the same
                // object reuse it.
                if (o.guid == Guid.Empty)
                    o.guid = objectGuid(o.Id);
                WriteGuide(o.guid, writer);
                // The family reference is written as the Id of the object cast to ObjFamily.
                WriteGuide((o.family as norrodex.scene.ObjFamily).Id, writer);
                WriteMatrix3x3(o.Rotation, writer);
                WriteVector3(o.Position, writer);
                WriteVector3(o.Scale, writer);
                writeDescriptor(o.Descriptor2, writer);
            }
        }

        private static void WriteLevels(norrodex.scene.Scene scene, BinaryWriter writer)
        {
            writer.Write(scene.Levels.Count);
            foreach (norrodex.scene.Level level in scene.Levels)
            {
                WriteGuide(level.Id, writer);
                WriteUT8String(level.Name, writer);
                // Both elevations are narrowed to float.
                writer.Write((float)level.elevation);
                writer.Write((float)level.projectElevation);
            }
        }

        private static void WriteGroups(norrodex.scene.Scene scene, BinaryWriter writer)
        {
            // Writes a group count of zero, so the section holds no entries.
            writer.Write(0);
        }

        private static void WriteLights(norrodex.scene.Scene scene, BinaryWriter writer)
        {
            writer.Write(scene.m_LightFamilies.Count);
            foreach (var lightFamily in scene.m_LightFamilies)
            {
                WriteGuide(lightFamily.Key, writer);
                WriteGuide(GetMeshGuide(lightFamily.Value.mesh), writer);
                writer.Write((int)lightFamily.Value.LightType);
                writer.Write(lightFamily.Value.Color.r);
                writer.Write(lightFamily.Value.Color.g);
                writer.Write(lightFamily.Value.Color.b);
                writer.Write(lightFamily.Value.Intensity);
                writer.Write(lightFamily.Value.Range);
                writer.Write(lightFamily.Value.SpotAngle);
                WriteMatrix3x3(lightFamily.Value.rotation, writer);
                WriteVector3(lightFamily.Value.Position, writer);
                writeDescriptor(lightFamily.Value.Descriptor, writer);
            }

            writer.Write(scene.LightObjects.Count);
            foreach (norrodex.scene.Object o in scene.LightObjects)
            {
                // Light objects get a new random Guid on every export, unlike scene objects, which
                // keep theirs.
                WriteGuide(Guid.NewGuid(), writer);
                WriteGuide((o.family as norrodex.scene.LightFamily).Id, writer);
                // Writes a fixed state value of 1 for every light object.
                writer.Write(1); //state
                norrodex.scene.Object _o = o as norrodex.scene.Object;
                WriteMatrix3x3(_o.Rotation, writer);
                WriteVector3(_o.Position, writer);
                WriteVector3(_o.Scale, writer);
                writeDescriptor(_o.Descriptor2, writer);
            }
        }
    }
}

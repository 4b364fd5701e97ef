/*
 * Records a texture in the scene definition and writes the image file's bytes straight into the
 * output stream. Save appends the descriptor to sceneDef.textures and stamps it with the stream
 * offset where its bytes begin. It then writes a 32-bit length followed by the whole file. If a
 * .jpg with the same base name sits beside the texture, that file is written instead and path is
 * switched to it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace vim.Cytatec2
{
    public class SceneTexture : IVIMEXP_Object
    {
        public cytatec.TextureDesc data = new cytatec.TextureDesc();

        #region IVIMEXP Object
        public CYTATEC_TYPE CYTATEC_object_type
        {
            get
            {
                return CYTATEC_TYPE.TEXTURE;
            }
        }
        public ushort CYTATEC_object_version
        {
            get
            {
                return 1;
            }
        }
        #endregion

        public Guid Id
        {
            get {return this.data.id.ToGuid(); }
            set { this.data.id = value; }
        }

        public string path
        {
            get { return this.data.file_name; }
            set { data.file_name = value; }
        }

        #region IVIMEXP Object
        public bool Save(BinaryWriter writer, cytatec.SceneDef sceneDef)
        {
            try
            {
                if (sceneDef.textures == null) sceneDef.textures = new List<cytatec.TextureDesc>();
                sceneDef.textures.Add(this.data);
                // The offset is taken before the length prefix is written, so it points at the int
                // length, not at the first image byte.
                this.data.storage = new cytatec.StorageDef() { offset = writer.BaseStream.Position };
                // Write texture data
                FileStream fs = null;

                // Prior to saving we're going to check to see if there are any JPEG's with the same file name as the current
                // texture.  If so, we choose the JPEG over the texture.
                string jpegImage = Path.GetDirectoryName(path) + "\\" + Path.GetFileNameWithoutExtension(path) + ".jpg";
                if (File.Exists(jpegImage))
                {
                    // Because path writes through to data.file_name, the stored file name also
                    // becomes the .jpg path.
                    path = jpegImage;
                }

                // Any failure below, such as a missing file, reaches the outer catch, which takes
                // the descriptor back out of sceneDef.textures and returns false. The finally
                // block closes the stream before that happens.
                try
                {
                    fs = File.OpenRead(path);
                    byte[] buf = new byte[fs.Length];
                    fs.Read(buf, 0, Convert.ToInt32(fs.Length));
                    writer.Write((int)buf.Length);
                    writer.Write(buf);
                }
                finally
                {
                    if (fs != null)
                    {
                        fs.Close();
                        fs.Dispose();
                    }
                }
            }
            catch (Exception) { sceneDef.textures.Remove(this.data); return false; }
            return true;
        }
        #endregion
    }
}

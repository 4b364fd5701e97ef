namespace vim
{
	// BoundingBoxXYZ.AddPoint for the Cytatec2 export, moved here from vim/BoundingBoxXYZ.cs: it is built with vim.Cytatec2.
	public partial class BoundingBoxXYZ
	{
		/// <summary>
		/// A null pos adds nothing and returns the default value. With a mesh, the mesh box's
		/// center is moved by the absolute transform; without one, only the transform's position is
		/// added.
		/// </summary>
		public cytatec.Vector3d AddPoint(Cytatec2.vMesh mesh, Cytatec2.vPos_component pos)
		{
			if (pos == null)
				return default(cytatec.Vector3d);
			
			var p = mesh != null ? pos.AbsTransform().MultVector3d(mesh.bbox.GetCenter()) : pos.AbsTransform().data_position;
			AddPoint(p.x, p.y, p.z);
			return p;
		}
	}
}

using System;

namespace vim
{
	/// <summary>
	/// Converts marker coordinates between world and the project's local system: local = rotate(-Angle) of (world - offset),
	/// offset = (EastWest, NorthSouth, Elevation), Angle in radians about z (as in MarkerAPI.convertToWorld). Planes are n.x = dist.
	/// </summary>
	public class ProjectLocation
	{
		public double EastWest { get; private set; }
		public double NorthSouth { get; private set; }
		public double Angle { get; private set; }
		public double Elevation { get; private set; }

		public ProjectLocation(double eastWest, double northSouth, double angle, double elevation)
		{
			EastWest = eastWest;
			NorthSouth = northSouth;
			Angle = angle;
			Elevation = elevation;
		}

		private static SMarker.Vector3 rotate(SMarker.Vector3 v, double a)
		{
			double s = Math.Sin(a), c = Math.Cos(a);
			return new SMarker.Vector3 { x = (float)(v.x * c - v.y * s), y = (float)(v.x * s + v.y * c), z = v.z };
		}

		public SMarker.Vector3 VectorConvert(SMarker.Vector3 v, bool toLocal)
		{
			return rotate(v, toLocal ? -Angle : Angle);
		}

		public SMarker.Vector3 PointConvert(SMarker.Vector3 p, bool toLocal)
		{
			if (toLocal)
				return rotate(new SMarker.Vector3 { x = (float)(p.x - EastWest), y = (float)(p.y - NorthSouth), z = (float)(p.z - Elevation) }, -Angle);
			var r = rotate(p, Angle);
			return new SMarker.Vector3 { x = (float)(r.x + EastWest), y = (float)(r.y + NorthSouth), z = (float)(r.z + Elevation) };
		}

		public SMarker.Plane PlaneConvert(SMarker.Plane p, bool toLocal)
		{
			var n = VectorConvert(p.normal, toLocal);
			// n_world . offset: the world normal is the input going to local, the output going to world
			var nw = toLocal ? p.normal : n;
			double shift = nw.x * EastWest + nw.y * NorthSouth + nw.z * Elevation;
			var r = new SMarker.Plane();
			r.normal = n;
			r.dist = (float)(toLocal ? p.dist - shift : p.dist + shift);
			return r;
		}
	}
}

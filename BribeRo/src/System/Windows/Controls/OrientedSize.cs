/*
 * A size stated relative to a layout orientation: Direct is the length along the orientation and
 * Indirect the length across it, and Width and Height map onto one or the other. For Horizontal,
 * width 100 and height 20 give Direct 100 and Indirect 20; for Vertical they give Direct 20 and
 * Indirect 100.
 */
namespace System.Windows.Controls
{
	internal struct OrientedSize
	{
		private Orientation _orientation;

		private double _direct;

		private double _indirect;

		public Orientation Orientation => _orientation;

		public double Direct
		{
			get
			{
				return _direct;
			}
			set
			{
				_direct = value;
			}
		}

		public double Indirect
		{
			get
			{
				return _indirect;
			}
			set
			{
				_indirect = value;
			}
		}

		public double Width
		{
			get
			{
				if (Orientation != Orientation.Horizontal)
				{
					return Indirect;
				}
				return Direct;
			}
			set
			{
				if (Orientation == Orientation.Horizontal)
				{
					Direct = value;
				}
				else
				{
					Indirect = value;
				}
			}
		}

		public double Height
		{
			get
			{
				if (Orientation != Orientation.Horizontal)
				{
					return Direct;
				}
				return Indirect;
			}
			set
			{
				if (Orientation == Orientation.Horizontal)
				{
					Indirect = value;
				}
				else
				{
					Direct = value;
				}
			}
		}

		public OrientedSize(Orientation orientation)
			: this(orientation, 0.0, 0.0)
		{
		}

		public OrientedSize(Orientation orientation, double width, double height)
		{
			_orientation = orientation;
			// Both fields must be assigned before the struct may call its own Width and Height
			// setters.
			_direct = 0.0;
			_indirect = 0.0;
			Width = width;
			Height = height;
		}
	}
}

/*
 * Tracks a role name as edited in the UI against the name in the server's role header, raising
 * OnWasChanged on edits and reverts.
 */
using System;

namespace project.settings
{
	public class RightLevelDescriptor : IRightLevelDescriptor, IChangeable, System.IEquatable<IRightLevelDescriptor>
	{
		public RightLevelDescriptor(string Name)
		{
			name = Name;
		}

		public RightLevelDescriptor(amazon.lib.RevisionControl.EdAccessRoleHeader ed)
		{
			this.ed = ed;
			name = ed.Name;
		}

		/// <summary>
		/// Id and Name come from the role header and fall back to 0 and empty when none is
		/// attached; ModifieredName is the local edit.
		/// </summary>
		public int Id { get { return (ed == null) ? 0 : ed.Id; } }
		public string Name { get { return (ed == null) ? string.Empty : ed.Name; } }
		public string ModifieredName { get { return name; } set { name = value; checkChanged();} }

		public bool Equals(IRightLevelDescriptor other)
		{
			if (this == other) {
				return true;
			}
			// Equality requires a RightLevelDescriptor with a matching Id, server Name and edited
			// name.
			if (!(other is RightLevelDescriptor)) {
				return false;
			}
			if (Id != other.Id) { return false; }
			if (Name != other.Name) { return false; }
			if (ModifieredName != other.ModifieredName) { return false; }

			return true;
		}

		public amazon.lib.RevisionControl.EdAccessRoleHeader ed { get; private set; }
		/// <summary>
		/// Without a role header, the name is never reported as changed.
		/// </summary>
		public bool IsChanged
		{
			get
			{
				if (ed == null) {
					return false;
				}
				return (string.Compare(name, ed.Name) != 0);
			}
		}

		public void set(amazon.lib.RevisionControl.EdAccessRoleHeader ed)
		{
			this.ed = ed;
		}

		public event System.Action  OnWasChanged;
		void onWasChanged()
		{
			if (OnWasChanged != null) {
				OnWasChanged ();
			}
		}

		void checkChanged()
		{
			onWasChanged ();
		}

		/// <summary>
		/// Sends no request and reports Ok in every case.
		/// </summary>
		public threading.IAsyncProcess  ApplyChanges()
		{
			if (!IsChanged) {
				return new AsyncProcessRight().setResult(amazon.lib.ResultInfo.Ok);
			}
			return new AsyncProcessRight().setResult(amazon.lib.ResultInfo.Ok);
		}
		public void  Revert()
		{
			if (!IsChanged) {
				return;
			}
			name = ed.Name;
			onWasChanged ();
		}

		private string  name;
	}
}

/*
 * Attribute that carries a single AutoCreate flag, fixed when it is constructed.
 */
using System;
using UnityEngine;

namespace aux
{
	class AutoCreateGameObjectAttribute : Attribute {

		private bool autoCreate = false;

		public AutoCreateGameObjectAttribute(bool autoCreateObject) {
			autoCreate = autoCreateObject;
		}

		public bool AutoCreate {
			get { return autoCreate; }
		}
	}
}

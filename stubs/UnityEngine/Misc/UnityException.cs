// Stand-in for the game engine's API: UnityException, the engine's exception type.
using System;

namespace UnityEngine {
	[Serializable]
	public class UnityException : SystemException {
		public UnityException() : base("A Unity Runtime error occurred!") {
		}

		public UnityException(string message) : base(message) {
		}

		public UnityException(string message, Exception innerException) : base(message, innerException) {
		}
	}
}

/*
 * Chooses one room-label implementation in Awake (RoomsInScene5 when VR is forced, RoomsInScene
 * otherwise) and forwards Show and Hide to it.
 */
using System;

using iGUI;

using aux;
using ui;
using layers;
using common;
using vim;

using UnityEngine;

public class RoomsManager : MonoBehaviour
{
		[NonSerialized]
		private SceneRoomsBase current;

		void Awake ()
		{
				if (VRManager.VRForced) {
						current = Singleton<RoomsInScene5>.Instance;
				} else {
						current = Singleton<RoomsInScene>.Instance;
				}
		}

		public void Hide ()
		{
				if (current != null) {
						current.Hide ();
				}
		}

		public void Show ()
		{
				if (current != null) {
						current.Show ();
				}
		}
}

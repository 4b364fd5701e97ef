/*
 * Reports camera elevation as the interactive camera's world Y plus the main camera's local Y.
 * Each frame it raises OnCameraElevationChanged when that sum has moved more than 0.01 from the
 * last reported value.
 */
using UnityEngine;
using aux;
using System;

public class CameraPositionProvider : MonoBehaviour
{
		[SerializeField]
		Transform mainCameraTransform;
		[SerializeField]
		Transform InteractiveCamera;

		/// <summary>
		/// Starts at 0, so the first Update reports any elevation that is not within 0.01 of zero.
		/// </summary>
		private float currentElevation;

		public Action<float> OnCameraElevationChanged = delegate(float obj) {};

		public float GetCurrentCameraElevation ()
		{
				var elev = InteractiveCamera.position;
				return elev.y + mainCameraTransform.localPosition.y;
		}

		void Update ()
		{
				var newValue = GetCurrentCameraElevation ();
				if (Math.Abs (currentElevation - newValue) > 0.01f) {
						currentElevation = newValue;
						OnCameraElevationChanged (currentElevation);
				}
		}
}

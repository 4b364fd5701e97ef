/*
 * Computes light directions and lighting levels from Declin, a month/day date, a clock time and a
 * rotation. The constructor converts the time to fractional hours and runs SetAstronomic once.
 * That method gets the sun direction, derives the moon's place in a 29.53-day cycle to get the
 * moon direction, then picks sun or moon as the light and derives brightness, ambient, diffuse,
 * specular and colour. All vectors are finally remapped into Unity's axes.
 */
using System;
using UnityEngine;

namespace weather
{
	public class Sun
	{
		public Vector3 ToLight; // points to sun during day and moon during night

		public Vector3 ToSun; // points to sun regardless
		public Vector3 ToMoon;
		public Vector3 FromSun;

		public Color Color;

		public Sun(int Declin, int Month, int Day, int Hours, int Minutes, int Rotation)
		{
			// For example, 14 h 30 m becomes 14.5 hours.
			this.SetAstronomic(Declin, Month, Day, Hours + Minutes / 60f, Rotation);
		}

		public float Ambient { get; private set; }

		public float Diffuze { get; private set; }

		public float Specular { get; private set; }

		public float Bright { get; private set; }

		static Vector3 CalculateDirection(float cos_alpha, float sin_alpha, int month, int day, float tm, float rotation)
		{
			const float ecl = 0.3926991f; // 22.5 gradus

			const float to_rad = Mathf.Deg2Rad;

			// Months are taken as 30 days. Month 3, day 21 gives 90 + 21 − 80 = 31, whose sine
			// scales the ecl tilt.
			var d = (month * 30 + day - 80) * to_rad; // -81 --- 365 - 81

			var st = Mathf.Sin(tm); // time
			var ct = Mathf.Cos(tm);

			var snl = Mathf.Sin(ecl * Mathf.Sin(d));

			var r = new Vector3
			{
				x = st,
				y = -(ct * cos_alpha + snl * sin_alpha),
				z = +snl * cos_alpha - ct * sin_alpha
			};

			rotation *= -to_rad;

			var cosr = Mathf.Cos(rotation);
			var sinr = Mathf.Sin(rotation);

			st = r.x;
			ct = r.y;

			// Turns x and y by the rotation, given in degrees, with its sign flipped.
			r.x = st * cosr - ct * sinr;
			r.y = st * sinr + ct * cosr;

			r.Normalize();

			return r;
		}

		void SetAstronomic(int Declin, int Month, int Day, float TimeOfDay, float Rotation)
		{
			const float to_rad = Mathf.Deg2Rad;

			var tmp = (90 - Declin) * to_rad; // Magnetic

			var cos_alpha = Mathf.Cos(tmp);
			var sin_alpha = Mathf.Sin(tmp);

			// 2pi day
			// pi day
			// pi/2 dawn
			var tm = Mathf.PI * 2 * TimeOfDay / 24;

			ToSun = CalculateDirection(cos_alpha, sin_alpha, Month, Day, tm, Rotation);
			FromSun = -ToSun;

			// For example, month 6, day 15 gives 195 / 29.53 ≈ 6.6, so lun ≈ 0.6 and the moon lags
			// the sun by 0.6 of a day.
			var day = (Month * 30 + Day) / 29.53f;
			var lun = day - Mathf.Floor(day);

			tm = 2 * Mathf.PI * (-lun + TimeOfDay / 24);

			ToMoon = CalculateDirection(cos_alpha, sin_alpha, Month, Day, tm, Rotation);

			var light_on_day = true;

			// Phase is 0 at lun 0 or 1 and peaks at 1 when lun is 0.5; lun 0.6 gives 0.8.
			var phase = 1.0f - 2.0f * Mathf.Abs(lun - 0.5f);
			var mlun = (ToMoon.z - 0.1f) * 7;

			if (mlun < 0) mlun = 0;
			if (mlun > 1.0f) mlun = 1.0f;

			var bmin = -1 + 0.15f * (phase - 0.2f) * mlun;
			// A sun height of z ≥ 0.14 gives full brightness, and the lower bound is bmin. The
			// result is then mapped from [-1, 1] to [0, 1]; z = 0 gives 0.44, then 0.72.
			Bright = (ToSun.z + 0.11f) * 4.0f;

			if (Bright >= 1.0f) {
				Bright = 1.0f;
			} else {
				if (Bright <= bmin)
				{
					// The moon becomes the light when it is above z 0.1 with a phase over 0.2.
					if (ToMoon.z > 0.1f && phase > 0.2f)
						light_on_day = false;

					Bright = bmin;
				}
			}

			Bright = Bright * 0.5f + 0.5f;

			// For Bright 0.72: amb is 1.1, Diffuze is 0.734, Specular is 0.832 and Ambient is
			// 0.366.
			var amb = 0.2f + Bright * 1.25f;
			Diffuze = 0.05f + Bright * 0.95f;
			Specular = 0.4f + Bright * 0.6f;

			Ambient = amb - Diffuze;

			if (light_on_day)
			{
				Color = Color.white;

				// Light reddens when the sun's height is under 0.25; z = 0.1 gives 0.6, so green
				// loses 0.36 and blue loses 0.42.
				var dawn_light = 1.0f - Mathf.Abs(ToSun.z) * 4;

				if (dawn_light > 0)
				{
					Color.g -= 0.6f * dawn_light;
					Color.b -= 0.7f * dawn_light;
				}

				ToLight = ToSun;

				// Below the horizon the sunlight is flattened to horizontal.
				if (ToSun.z < 0)
				{
					ToLight.z = 0;
					ToLight.Normalize();
				}
			}
			else
			{
				Color.r = 0.7f * phase;
				Color.g = Color.b = phase;

				ToLight = ToMoon;
			}

			Color *= Diffuze;

			// swap Y and Z to compensate Unity's coordinate system

			ToSun = Correct(ToSun);
			ToMoon = Correct(ToMoon);
			FromSun = Correct(FromSun);
			ToLight = Correct(ToLight);
		}

		static Vector3 Correct(Vector3 value)
		{
			// Besides the swap, x is negated.
			return new Vector3(-value.x, value.z, value.y);
		}
	}
}

/*
 * Cycles an Element's normal background through a texture array at a set frame rate taken from
 * Time.time. It runs only while Active and while the holder is visible and active. Play and Stop
 * reset currentIndex to 0. Update writes a texture only when the time-based index differs from
 * currentIndex.
 */
using UnityEngine;
using System;
using System.ComponentModel;

namespace ui.common
{
    [RequireComponent(typeof(Element))]
	public class TextureAnimation : MonoBehaviour
	{
		[SerializeField]
        protected Texture2D[] textures;
		[SerializeField]
		protected float framesPerSecond = 24.0f;
		[SerializeField]
		protected int currentIndex;
		
		[SerializeField]
		protected bool autoStart;

        [DefaultValue(false)]
		public bool Active { get; private set; }

		Element holder;

        public void Play()
        {
            currentIndex = 0;
            Active = true;
        }

        public void Stop()
        {
            Active = false;
            currentIndex = 0;
        }

		protected virtual void Awake()
		{
			holder = GetComponent<Element>();
		}
		
		protected virtual void Start()
		{
			if (autoStart)
			{
				Play();
			}
		}
		
		protected virtual void Update()
		{
			if (!Active || !holder.IsVisible() || !holder.Active)
			{
				return;
			}
			// The frame comes from global time, not from the moment Play was called. Example: 24
			// fps, 4 textures, time 1.1 gives 26.4, which wraps to 2.4, so frame 2.
			var frame = Index;
			if (currentIndex != frame)
			{
				currentIndex = frame;
				setTexture(currentIndex);
			}
		}
		
		void setTexture(int index)
		{
			// Any index at or beyond the array length is ignored.
			if (index < textures.Length)
			{
				holder.Style.normal.background = textures[index];
			}
		}
		
		protected virtual int Index
		{
			get
			{
				// The range is Length, so every texture gets an equal share of time. Example: with 4
				// textures, indices run from 0 to 3.
				return Mathf.FloorToInt(Mathf.Repeat(Time.time * framesPerSecond, textures.Length));
			}
		}
	}
}

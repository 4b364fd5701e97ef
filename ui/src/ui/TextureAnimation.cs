/*
 * Cycles a button's normal background through a list of textures while playing, as long as the
 * attached iGUIButtonExtended is enabled, not passive and not blocked. Play and Stop only flip the
 * Active flag and reset the index, and Update works out the frame from the global clock and swaps
 * the texture only when that frame changes.
 */
namespace ui
{
    using System;
    using System.ComponentModel;

    using UnityEngine;

    [RequireComponent(typeof(iGUIButtonExtended))]
    public class TextureAnimation : MonoBehaviour
    {
        public Texture2D[] textures;

        [DefaultValue(false)]
        public bool Active { get; private set; }

        private iGUIButtonExtended holder;

        private int currentIndex = -1;

        public float framesPerSecond = 0.5f;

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

        private void Awake()
        {
            holder = GetComponent<iGUIButtonExtended>();
            currentIndex = 0;
        }

        private void Update()
        {
            if (!Active || !holder.enabled || holder.Passive || holder.Blocked)
            {
                return;
            }

            // Repeat over Length gives every texture an equal share of time. At 0.5 fps each frame
            // lasts two seconds.
            var index = Mathf.FloorToInt(Mathf.Repeat(Time.time * framesPerSecond, textures.Length));
            // The frame comes from Time.time, not from the time since Play, so playback can resume
            // mid-cycle; comparing with currentIndex avoids reassigning the same texture every
            // frame.
            if (currentIndex != index)
            {
                currentIndex = index;
                this.setTexture(currentIndex);
            }
        }

        private void setTexture(int index)
        {
            if (index < textures.Length)
            {
                holder.style.normal.background = textures[index];
            }
        }
    }
}

/*
 * Gallery view for a video track that adds a duration label, cleared on Reset and filled by
 * Refresh.
 */
using System;

using UnityEngine;

namespace ui.screens.gallery.mvc
{
    public class VideoTrackElementView : ImageElementView
    {
        [SerializeField]
        private ui.common.Element durationElement;

        public override void Reset()
        {
            base.Reset();
            this.durationElement.Title = string.Empty;
        }

        public void Refresh(int duration)
        {
            // Milliseconds are truncated to whole seconds before formatting, so 90500 ms shows as
            // "00:01:30".
            var span = TimeSpan.FromSeconds((int) (0.001*duration));
            this.durationElement.Title = string.Format("{0}", span);
        }
    }
}

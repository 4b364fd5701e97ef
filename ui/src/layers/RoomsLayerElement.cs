/*
 * A room entry in the layer list that writes its title into a title element. It shows the room's
 * elevation as text with two decimals (3.456 becomes "3.46"), doing nothing when no height label
 * is assigned.
 */
using vim;
using UnityEngine;

namespace layers
{
    public class RoomsLayerElement : LayerElement
    {
        [SerializeField]
        private ui.common.Element heightLabel;
        [SerializeField]
        private ui.common.Element title;
        private string heightFormat = "0.00";

        public void SetElevation(float height)
        {
            if (heightLabel != null)
            {
                heightLabel.Title = height.ToString(heightFormat);
            }
        }

        protected override void SetTitle(string title)
        {
            this.title.Title = title;
        }
    }
}

/*
 * Builds a dropdown list of video resolutions from the resolution enum, and converts between enum
 * values and their display labels. BuildList makes one item per enum value except None, labels it
 * through videoResolutionEnum2string and passes it to the caller's action;
 * string2videoResolutionEnum reads such a label back.
 */
using settings;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DropDownList {
	public class ResolutionListBuilder : ListBuilder {

        public ResolutionListBuilder() : base() {

        }

		/// <summary>
		/// As an iterator, the body runs only when the caller advances the returned enumerator;
		/// every item is produced on that first step, and then the enumeration ends. A null action
		/// yields no items.
		/// </summary>
		public override IEnumerator BuildList<iGUIListItem>( Action<iGUIListItem> actionOnTheItem ) {
			if( actionOnTheItem != null ) {
				var id = 0;
				// Enum.GetValues returns values sorted by their numeric value, so the items appear
				// in that order.
				foreach( Paramerters.VideoResolutionEnum i in Enum.GetValues(typeof(Paramerters.VideoResolutionEnum))) {					
					var value = i;
                    if (value == Paramerters.VideoResolutionEnum.None) {
                        continue;
                    }
                    var item = CreateItem<iGUIListItem>();
                    // The check uses Unity's object test, so a destroyed item is
                    // skipped as well as a null one.
                    if (item != null) {
                        var name = ResolutionListBuilder.videoResolutionEnum2string(value);
                        // Ids start at 1 and advance only for items that were created, so a
                        // skipped item leaves no gap in the numbering.
                        item.Initialize(name, ++id);
                        actionOnTheItem(item);
                    }
				}
			}
            yield break;
		}

        public static string videoResolutionEnum2string(Paramerters.VideoResolutionEnum value) {
            switch( value ) {

                case Paramerters.VideoResolutionEnum.P480:
                    return "854x480 (480p)";

                case Paramerters.VideoResolutionEnum.P540:
                    return "960x540 (540p)";

                case Paramerters.VideoResolutionEnum.P720:
                    return "1280x720 (720p)";

                case Paramerters.VideoResolutionEnum.P1080:
                    return "1920x1080 (1080p)";

                case Paramerters.VideoResolutionEnum.P360:
                // None and any unlisted value also land here, so None yields the 360p label, which
                // string2videoResolutionEnum reads back as P360 rather than None.
                default:
                    return "640x360 (360p)";

            }
        }

        /// <summary>
        /// Matching ignores case; null, empty or unknown text gives None.
        /// </summary>
        public static Paramerters.VideoResolutionEnum string2videoResolutionEnum(string id) {
            if (string.IsNullOrEmpty(id)) {
                return Paramerters.VideoResolutionEnum.None;
            }
            if (id.Equals("854x480 (480p)", StringComparison.OrdinalIgnoreCase)) {
                return Paramerters.VideoResolutionEnum.P480;
            } else if (id.Equals("960x540 (540p)", StringComparison.OrdinalIgnoreCase)) {
                return Paramerters.VideoResolutionEnum.P540;
            } else if (id.Equals("1280x720 (720p)", StringComparison.OrdinalIgnoreCase)) {
                return Paramerters.VideoResolutionEnum.P720;
            } else if (id.Equals("1920x1080 (1080p)", StringComparison.OrdinalIgnoreCase)) {
                return Paramerters.VideoResolutionEnum.P1080;
            } else if (id.Equals("640x360 (360p)", StringComparison.OrdinalIgnoreCase)) {
                return Paramerters.VideoResolutionEnum.P360;
            }
            return Paramerters.VideoResolutionEnum.None;
        }

	}
}

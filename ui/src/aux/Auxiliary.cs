/*
 * Extension and reflection helpers grouped in TypeHelper, plus two IDisposable adapters. The
 * helpers convert vectors, planes and colours between Unity and vim marker types, and give
 * null-safe access to marker titles, tags, watchers and comments. Reflection helpers list, read,
 * write and classify a type's public declared members, honouring NonSerialized,
 * NonSerializedProperty and PlayerPerfsKey attributes. Time helpers work against a local-time Unix
 * epoch computed once in the static constructor. Delivery and offline checks combine whether the
 * loaded project is local with the last known connection state. The ActionDisposer classes run a
 * callback on Dispose, so a using block can trigger it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using settings;
using UnityEngine;
using vim;
using Vector3 = UnityEngine.Vector3;
using AttachmentComment = vim.Marker.AttachmentComment;
using BaseAttachmentComment = vim.Marker.BaseAttachmentComment;
using Comment = vim.Marker.Comment;
using Vector2 = UnityEngine.Vector2;


namespace aux
{
    public static class TypeHelper
    {
        /// <summary>
        /// The epoch has Kind Unspecified, which ToLocalTime treats as UTC, so origin is the epoch
        /// midnight shifted by the local offset, for example two hours later at UTC+2.
        /// </summary>
        static TypeHelper()
        {
            DateTime datetime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            origin = datetime.ToLocalTime();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsNullOrWhiteSpace(this string value)
        {
            // Trim removes all whitespace, so "   " becomes "" and counts as blank.
            return string.IsNullOrEmpty(value) || string.IsNullOrEmpty((value).Trim());
        }

        public static int Compare(Type type1, Type type2)
        {
            // Compares the short Name only, with culture-sensitive rules, so same-named types from
            // different namespaces compare as 0.
            return string.Compare(type1.Name, type2.Name);
        }

        /// <summary>
        /// Check attachment MimeType, for Post with type BaseAttachmentComment
        /// </summary>
        public static bool IsTypeOf(this AttachmentComment attach, BaseAttachmentComment.MimeEnum type)
        {
            if (attach.MimeType == null)
                return false;
            // The Mime table is indexed by the enum's integer value, and the match ignores case.
            return attach.MimeType.Equals(BaseAttachmentComment.Mime[(int)type],
                                           StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// return marker deadline converted to local time
        /// </summary>
        public static DateTime DeadlineLocal(this Marker marker)
        {
            return marker.Deadline.ToLocalTime();
        }

        /// <summary>
        /// Return true, whether deadline equals to 'None' value
        /// </summary>
        public static bool IsDeadlineNone(this DateTime deadline)
        {
            // The second test catches a MinValue that ToLocalTime shifted forward, as
            // DeadlineLocal does in zones east of UTC, because converting it back to UTC lands on
            // MinValue again.
            return deadline == DateTime.MinValue ||
                   deadline.ToUniversalTime() == DateTime.MinValue;
        }

        public static MemberInfo[] GetFields(Type type)
        {
            List<MemberInfo> list = new List<MemberInfo>();
            // Only public instance members declared on the type itself are returned, not inherited
            // ones, and all fields come before all properties.
            foreach (FieldInfo fieldInfo in type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                list.Add(fieldInfo);
            }
            foreach (PropertyInfo propertyInfo in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                list.Add(propertyInfo);
            }
            return list.ToArray();
        }

        public static Type GetTypeFromPtr(Type type)
        {
            // Returns the single generic argument, for example int for List<int>, and null for
            // non-generic types or types with two or more arguments, such as Dictionary<K,V>.
            if (!type.IsGenericType || type.GetGenericArguments().Length != 1)
            {
                return null;
            }
            return type.GetGenericArguments()[0];
        }

        /// <summary>
        /// Indicate whether the user's full name is null, empty or a single space.
        /// </summary>
        /// <returns>true if the full name is null, an empty string ("") or " "; </returns>
        public static bool IsFullNameEmpty(this ralveto.Project.TeamUser user)
        {
            var fullname = user.FullName;
            // Only an exact single space counts as empty, so a name of two spaces is returned
            // as-is by FullNameOrEmail.
            return string.IsNullOrEmpty(fullname) ||
                   fullname == " ";
        }

        /// <summary>
        /// Return whether the user's fullname or email
        /// </summary>
        public static string FullNameOrEmail(this ralveto.Project.TeamUser user)
        {
            if (user.IsFullNameEmpty())
                return user.EMail;
            return user.FullName;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object GetFieldValue(MemberInfo field, object instance)
        {
            // Members that are neither fields nor properties yield null, and properties are read
            // with no index arguments.
            FieldInfo fieldInfo = field as FieldInfo;
            if (fieldInfo != null)
            {
                return fieldInfo.GetValue(instance);
            }
            PropertyInfo propertyInfo = field as PropertyInfo;
            if (propertyInfo != null)
            {
                return propertyInfo.GetValue(instance, null);
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetFieldValue(MemberInfo field, object instance, object value)
        {
            FieldInfo fieldInfo = field as FieldInfo;
            if (fieldInfo != null)
            {
                fieldInfo.SetValue(instance, value);
                return;
            }
            // Members of any other kind are silently left unchanged.
            PropertyInfo propertyInfo = field as PropertyInfo;
            if (propertyInfo != null)
            {
                propertyInfo.SetValue(instance, value, null);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Type GetFieldType(MemberInfo field)
        {
            FieldInfo fieldInfo = field as FieldInfo;
            if (fieldInfo != null)
            {
                return fieldInfo.FieldType;
            }
            PropertyInfo propertyInfo = field as PropertyInfo;
            if (propertyInfo != null)
            {
                return propertyInfo.PropertyType;
            }
            return null;
        }
        public static object CreateInstance(Type type)
        {
            // Strings are special-cased because string has no parameterless constructor; for any
            // other type without one, GetConstructor returns null and the Invoke call throws.
            if (type == typeof(string))
            {
                return string.Empty;
            }
            return type.GetConstructor(new Type[0]).Invoke(new object[0]);
        }
        public static string GetRoomName(SceneBuilder2.ObjectColliderMem room)
        {
            var roomDef = room.GetColliderDef();
            // A room with a null name yields an empty string.
            return roomDef.name != null ? roomDef.name : string.Empty;
        }

        public static bool IsPrimitive(Type type)
        {
            // A type with no public declared instance fields or properties counts as primitive
            // too, so an empty class qualifies; string needs its own test because its public
            // Length property makes the first test fail.
            return GetFields(type).Length == 0 || type.IsPrimitive || type == typeof(string);
        }

        public static bool Serializable(MemberInfo field)
        {
            // Attributes are searched with inherit set to true, and either marker attribute
            // excludes the member.
            var attributes = field.GetCustomAttributes(typeof(NonSerializedAttribute), true);

            if (attributes != null && attributes.Length > 0)
                return false;

            attributes = field.GetCustomAttributes(typeof(NonSerializedPropertyAttribute), true);

            if (attributes != null && attributes.Length > 0)
                return false;

            return true;
        }

        public static string GetPlayerPrefKey(MemberInfo field)
        {
            // Falls back to the member name when the attribute is absent.
            var attributes = field.GetCustomAttributes(typeof(PlayerPerfsKeyAttribute), true);

            if (attributes != null && attributes.Length > 0)
                return (attributes[0] as PlayerPerfsKeyAttribute).Key;

            return field.Name;
        }

        private static DateTime origin;
        /// <summary>
        /// Convert double timestamp (unix time in seconds) to DateTime
        /// </summary>
        public static DateTime TimeStamp2DateTime(double value)
        {
            // The cast truncates before scaling, so 90.9 becomes 90 seconds, and the result is
            // origin plus 1 minute 30 seconds in local time.
            TimeSpan ts = new TimeSpan((long)value * TimeSpan.TicksPerSecond);
            return origin + ts;
        }

        public static vim.Marker.Plane toMarkerPlane(this UnityEngine.Plane plane)
        {
            return new vim.Marker.Plane { normal = plane.normal.ToMrkrV3(), dist = plane.distance}; 
        }

        public static vim.Marker.Plane toMinusMarkerPlane(this UnityEngine.Plane plane)
        {
            // Negating both the normal and the distance describes the same plane with its facing
            // reversed.
            return new vim.Marker.Plane { normal = (-plane.normal).ToMrkrV3(), dist = -plane.distance };
        }

        public static UnityEngine.Plane toUnityPlane(this vim.Marker.Plane plane)
        {
            return new UnityEngine.Plane{ normal = plane.normal.ToV3(), distance = plane.dist };
        }

        public static UnityEngine.Plane toMinusUnityPlane(this vim.Marker.Plane plane)
        {
            return new UnityEngine.Plane { normal = -plane.normal.ToV3(), distance = -plane.dist };
        }

        public static bool IsPublic(this Marker m)
        {
            // Only VisibilityEnum.All counts as public.
            return m.Visibility == Marker.VisibilityEnum.All;
        }

        public static string notNullTitle(this Marker m)
        {
            return m.Title != null ? m.Title : string.Empty;
        }

        public static List<string> notNullTags(this Marker m)
        {
            // The fallback list is new and is not stored on the marker, so adding to it leaves the
            // marker unchanged; the same holds for watchers and comments below.
            return m.Tags != null ? m.Tags : new List<string>();
        }

        public static List<string> notNullWatchers(this Marker m)
        {
            return m.Watchers != null ? m.Watchers : new List<string>();
        }

        public static List<Marker.Comment> notNullComments(this Marker m)
        {
            return m.Comments != null ? m.Comments : new List<Comment>();
        }

        public static List<AttachmentComment> GetAttachments(this List<Comment> comments)
        {
            // Returns a new list holding the same comment objects, keeping only those whose
            // runtime type is AttachmentComment or derives from it.
            return comments.FindAll(
                delegate(Comment cmt)
                {
                    return cmt as AttachmentComment != null;
                }
                ).ConvertAll<AttachmentComment>(delegate(Comment cmt2)
                {
                    return cmt2 as AttachmentComment;
                });
        }

        public static bool ShowNotification(this Marker m)
        {
            // Closed markers never notify; otherwise the current user must be a watcher or the
            // assignee, as reported by Markers2.Instance.
            return m.Status != Marker.StatusEnum.Closed &&
                    (Markers2.Instance.UserIsWatcher(m) || Markers2.Instance.UserIsAssignee(m));
        }

        static bool IsOpenedLocalProject()
        {
            var project = LoadedProject.Instance;
            // With no project loaded this returns false, so the connection checks below still
            // apply.
            if (project != null && !project.GetProjectReference().IsCloudProject())
                return true;
            return false;
        }

        public static bool IsDelivering(this Comment m)
        {
            if (IsOpenedLocalProject())
                return false;
            // Delivering means the last known state was connected but the comment is not posted
            // yet; items in local projects are never delivering or offline.
            return amazon.lib.Web.LastConnected && !m.isPosted;
        }

        public static bool IsOffline(this Comment m)
        {
            if (IsOpenedLocalProject())
                return false;
            // Offline is the counterpart: an unposted item while the last known state was
            // disconnected.
            return !amazon.lib.Web.LastConnected && !m.isPosted;
        }

        public static bool IsOffline(this Marker m)
        {
            if (IsOpenedLocalProject())
                return false;
            return !amazon.lib.Web.LastConnected && !m.isPosted;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int ToIntRGBA(this UnityEngine.Color color)
        {
            int intColor = 0;
            // Packs R into the high byte and A into the low byte, rounding up, so 0.5 becomes 128;
            // opaque red gives 0xFF0000FF, which is -16776961 as an int, and components outside 0
            // to 1 spill into neighbouring bytes.
            intColor += Mathf.CeilToInt(color[3] * 255f);
            intColor += Mathf.CeilToInt(color[2] * 255f) << 8;
            intColor += Mathf.CeilToInt(color[1] * 255f) << 16;
            intColor += Mathf.CeilToInt(color[0] * 255f) << 24;
            return intColor;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static UnityEngine.Color RGBAToColor(this int intCol)
        {
            // Masking with 0xff strips the ones that the arithmetic shift copies in from a
            // negative value; 128 decodes to 128/255, about 0.502, so round trips are not exact.
            int r = (intCol >> 24) & 0xff;
            int g = (intCol >> 16) & 0xff;
            int b = (intCol >> 8) & 0xff;
            int a = intCol & 0xff;

            return new UnityEngine.Color(r / 255f, g / 255f, b / 255f, a / 255f);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int ToIntBGRA(this UnityEngine.Color color)
        {
            int intColor = 0;
            // Places A in the high byte, then R, G and B, so opaque red gives 0xFFFF0000 and the
            // little-endian byte order in memory is B, G, R, A.
            intColor += Mathf.CeilToInt(color[0] * 255f) << 16;
            intColor += Mathf.CeilToInt(color[1] * 255f) << 8;
            intColor += Mathf.CeilToInt(color[2] * 255f) << 0;
            intColor += Mathf.CeilToInt(color[3] * 255f) << 24;
            return intColor;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static vim.Marker.Vector3 ToMrkrV3(this UnityEngine.Vector3 v)
        {
            return new vim.Marker.Vector3 { x = v.x, y = v.y, z = v.z };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static vim.Marker.Vector2 ToMrkrV2(this UnityEngine.Vector2 v)
        {
            return new vim.Marker.Vector2 { x = v.x, y = v.y };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static vim.Vector3 ToVimVector3 (this Vector3 v) {
            return new vim.Vector3 {
                x = v.x,
                y = v.y,
                z = v.z
            };
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static vim.Vector3d ToVimVector3d (this Vector3 v) {
            return new vim.Vector3d {
                x = v.x,
                y = v.y,
                z = v.z
            };
        }
        public static UnityEngine.Vector3 ToVector3 (this vim.Vector3d v) {
            // Narrowing from double to float loses precision on large or very fine coordinates;
            // ToVector2 below does the same.
            return new Vector3{
                x = (float)v.x,
                y = (float)v.y,
                z = (float)v.z
            };
        }

        public static vim.Vector2d ToVimVector2d (this Vector2 v) {
            return new vim.Vector2d{
                x = v.x,
                y = v.y
            };
        }
        public static UnityEngine.Vector2 ToVector2 (this vim.Vector2d v) {
            return new Vector2{
                x = (float)v.x,
                y = (float)v.y
            };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static UnityEngine.Vector2 ToV2(this vim.Marker.Vector2 v)
        {
            return new UnityEngine.Vector2(v.x, v.y);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static UnityEngine.Vector3 ToV3(this vim.Marker.Vector3 v)
        {
            return new UnityEngine.Vector3(v.x, v.y, v.z);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static UnityEngine.Vector3 ToV3(this vim.SMarker.Vector3 v)
        {
            return new UnityEngine.Vector3(v.x, v.y, v.z);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static UnityEngine.Vector3 ToV3(this vim.Vector3 v)
        {
            return new UnityEngine.Vector3(v.x, v.y, v.z);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string Escape(string value)
        {
            // Null, empty and already well-formed absolute URIs are returned unchanged; anything
            // else goes through EscapeUriString, so "my file.png" becomes "my%20file.png", while
            // characters such as '/' and '?' are kept.
            return !string.IsNullOrEmpty(value) && !Uri.IsWellFormedUriString(value, UriKind.Absolute) ? Uri.EscapeUriString(value) : value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string UnEscape(string value)
        {
            // Decodes every percent sequence, so it also undoes escapes that Escape did not add.
            return !string.IsNullOrEmpty(value) ? Uri.UnescapeDataString(value) : value;
        }

        public static string FormString(List<string> list)
        {
            // Null and empty lists both give an empty string; otherwise items are joined with ",
            // ", so ["a","b"] gives "a, b".
            if (list == null)
                return string.Empty;
            var sb = new StringBuilder(string.Empty);
            if (list.Any())
            {
                sb.Append(list[0]);
                for (int i = 1; i < list.Count; i++)
                {
                    sb.Append(", ");
                    sb.Append(list[i]);
                }
            }
            return sb.ToString();
        }

        public static string FormatDuration(double seconds) {
            var duration  = TimeSpan.FromSeconds(seconds);
            // With an hour or more the result is hours:minutes, otherwise minutes:seconds; 3725 s
            // gives "01:02" and 125 s gives "02:05", and whole days are not shown.
            var mins  =  duration.Hours > 0 ? duration.Hours : duration.Minutes;
            var secs  =  duration.Hours > 0 ? duration.Minutes : duration.Seconds;
            var minus = seconds < 0 ? "-" : string.Empty;
            return string.Format("{2}{0:00}:{1:00}", mins, secs, minus);
        }

        public static string ToJson(this vim.ServerNode region) {
            try
            {
                // A null region gives an empty string, and a serialization failure is logged and
                // also gives an empty string.
                return (region == null)
                    ? string.Empty
                    : LitJson.JsonMapper.ToJson(region);
            }
            catch(Exception exc)
            {
                Debug.LogException(exc);
                return string.Empty;
            }
        }

        public static ICollection<PropertyInfo> GetProperties(Component component) {
            var toRemove = new List<string>();
            var ret = new List<PropertyInfo>();
            // Exclusion is by name, so a derived property that hides a Component property of the
            // same name is dropped as well; both public instance and public static properties are
            // considered.
            foreach(var m in typeof(Component).GetProperties())
                toRemove.Add(m.Name);
            foreach(var m in component.GetType().GetProperties()) {
                if(toRemove.Contains(m.Name))
                    continue;
                ret.Add(m);
            }
            return ret;
        }
    }

    public class ActionDisposer : IDisposable {
        private readonly Action action;
        public ActionDisposer(Action _action) {
            this.action = _action;
        }
        /// <summary>
        /// Every Dispose call runs the action again, and a null action makes Dispose do nothing.
        /// </summary>
        public void Dispose() {
            if(action != null)
                action();
        }
    }

    public class ActionDisposer<T> : IDisposable {
        private readonly Action<T> action;
        public ActionDisposer(Action<T> _action) {
            this.action = _action;
        }
        public void Dispose() {
            // The callback always receives default(T), for example null for reference types or 0
            // for int.
            if(action != null)
                action(default(T));
        }
    }
}

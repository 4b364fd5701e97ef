/*
 * Extension helpers. Two of them copy a Unity Vector2 with one axis replaced. The other two work
 * on VisGroup trees: one renders a tree as indented text, and one compares two trees recursively
 * by name, type, flags and child order.
 */
using System;
using System.Linq;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace aux
{
	public static class Helper
	{
        public static Vector2 SetX(this Vector2 v, float x)
        {
            return new Vector2(x, v.y);
        }

        public static Vector2 SetY(this Vector2 v, float y)
        {
            return new Vector2(v.x, y);
        }

        /// <summary>
        /// Builds the text depth-first, one line per node, indented by the given number of spaces,
        /// with children two spaces deeper. A root node is forced to indent 2, so a root with one
        /// child gives lines indented 2 and 4.
        /// </summary>
        public static string ToString2(this VisGroup item, int indent = 0)
        {
            if (item == null)
                return "visibility: empty";

            var s = string.Empty;

            if (item.type == VisGroup.GroupType.Root)
            {
                s = "visibility:\n";
                indent = 2;
            }
            
            s = string.Format("{0}{1} ({2}): {3}, number of chilren - {4}\n", new string(' ', indent), item.name,
                            item.type, item.flags, item.childs == null ? 0 : item.childs.Count);

            if (item.childs == null)
                return s;

            foreach (var t in item.childs)
            {
                s += ToString2(t, indent + 2);
            }

            return s;
        }

        /// <summary>
        /// Structural equality where a null child list and an empty one count as equal, so a leaf
        /// with childs null matches a leaf with an empty list.
        /// </summary>
        public static bool Compare(VisGroup x, VisGroup y)
        {
            if (ReferenceEquals(x, y))
                return true;

            if (x == null || y == null)
                return false;

            if (x.name != y.name || x.type != y.type || x.flags != y.flags)
                return false;

            if (x.childs == null && y.childs == null)
                return true;

            if (x.childs != null && x.childs.Count == 0 && y.childs == null)
                return true;

            if (y.childs != null && y.childs.Count == 0 && x.childs == null)
                return true;

            if (x.childs == null || y.childs == null)
                return false;

            if (x.childs.Count != y.childs.Count)
                return false;

            for(var i = 0; i < x.childs.Count; i++)
                if (!Compare(x.childs[i], y.childs[i]))
                    return false;

            return true;
        }
    }
}

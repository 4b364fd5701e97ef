using UnityEngine;

/// <summary>
/// The shape geometry the markup shapes share: the saved position of a shape (for undo) and the
/// closed polygon of its outline.
/// </summary>
public abstract partial class MarkupShape
{
    /// <summary>
    /// A snapshot of a shape's position; each shape defines its own.
    /// </summary>
    public interface IPositionData
    {
    }

    /// <summary>
    /// Closed polygon: edges[i] runs from vertices[i] to the next vertex, the last one back to the
    /// first.
    /// </summary>
    public class Polygon
    {
        public readonly Vector2[] vertices;
        public readonly Edge[] edges;

        public Polygon(Vector2[] vertices)
        {
            this.vertices = vertices;
            edges = new Edge[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
                edges[i] = new Edge(vertices[i], vertices[(i + 1) % vertices.Length]);
        }

        public int vcount
        {
            get { return vertices.Length; }
        }

        /// <summary>
        /// Even-odd rule: a ray from the point crosses the outline an odd number of times.
        /// </summary>
        public bool IsPointInside(Vector2 point)
        {
            bool inside = false;
            for (int i = 0, j = vertices.Length - 1; i < vertices.Length; j = i++)
            {
                Vector2 a = vertices[i];
                Vector2 b = vertices[j];
                if ((a.y > point.y) != (b.y > point.y)
                    && point.x < (b.x - a.x) * (point.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            return inside;
        }
    }
}

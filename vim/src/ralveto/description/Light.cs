
/*
 * Plain data record for one light, with no behavior: placement, on state, color, strength, range
 * and cone settings.
 */
namespace ralveto.description
{
    public class Light
    {
        public int id;
        public Vector3 direction;
        public Vector3 position;
        public bool isOn;
        public Color color;
        public float intensity;
        /// <summary>
        /// Kept as a raw int, not an enum.
        /// </summary>
        public int lightType;
        public float range;
        public float spotAngle;
        public float titl;
    }
}

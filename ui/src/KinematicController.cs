/*
 * Moves a character by a motion vector against triangles gathered from SceneBuilder2 and returns
 * CollisionFlags. Move splits the motion into substeps between beginCollectTriangles and
 * endCollectTriangles. moveStep refines each target by settling it on the ground, lifting it over
 * steps or pushing it out of the nearest triangle. The last contact is reported to a
 * CharacterMotorAdvanced on the same object. FeaturesHlp decides whether collisions are checked
 * and whether fly mode skips ground handling.
 */
using UnityEngine;
using aux;
using Vector3 = UnityEngine.Vector3;

public class KinematicController : MonoBehaviour
{
    /// <summary>
    /// Tuning values in world units. center is subtracted from the position during Move and added
    /// back afterwards, and height is raised to at least 2 * radius.
    /// </summary>
    public float slopeLimit;
    public float stepOffset;
    public float skinWidth;
    public Vector3 center;
    public float radius;
    public float height;

    private CharacterMotorAdvanced characterMotorAdvanced;

    public class ColliderHit
    {
        // The game object that we collided with. (Read Only)
        public SceneBuilder2.Obj collider { get; set; }
        // The controller that hit the collider  (Read Only)
        public KinematicController controller { get; set; }
        // The direction the character is moving in.
        public Vector3 moveDirection { get; set; }
        // How far the character has travelled until it hit the collider.
        public float moveLength { get; set; }
        // The normal of the surface we collided with in world space.
        public Vector3 normal { get; set; }
        // The impact point in world space
        public Vector3 point { get; set; }
    }

    public void Awake()
    {
        characterMotorAdvanced = GetComponent<CharacterMotorAdvanced>();
    }

    public CollisionFlags Move(UnityEngine.Vector3 motion)
    {
        // With detection off, or with no collision geometry (see FeaturesHlp), the motion is
        // applied directly.
        if (!Singleton<FeaturesHlp>.Instance.CollisionsDetector)
        {
            transform.position += motion;
            return CollisionFlags.None;
        }

        var flyMode = Singleton<FeaturesHlp>.Instance.FlyMode;
        if (SceneBuilder2.Instance == null || !SceneBuilder2.Instance.IsOpened)
            return CollisionFlags.None;

        float motionDist = motion.magnitude;
        if (motionDist <= UnityEngine.Mathf.Epsilon)
            return CollisionFlags.None;

        CollisionFlags collisionFlags = CollisionFlags.None;
        Vector3 collideNormal = new Vector3();
        Vector3 collidePoint = new Vector3();
        SceneBuilder2.Obj collideObj = null;

        // Substeps are at most radius + skinWidth long so that one cannot cross a thin wall.
        // Length 1 with radius 0.3 and skinWidth 0.05 gives 2.86, truncated to 2, plus 1, so 3
        // steps of about 0.33.
        int nStep = (int) (motionDist/(radius + skinWidth)) + 1;
        Vector3 prevPos = transform.position;
        Vector3 pos = prevPos - center;
        float realHeight = height;
        if(realHeight < 2 * radius)
            realHeight = 2 * radius;

        // Triangles are collected once per move, in a cylinder of radius 1.5 * radius + skinWidth
        // whose two centres lie above and below pos; moveStep queries only this set.
        var cylinderRadius = radius + radius / 2 + skinWidth;
        var cylinderHeight = realHeight / 2.0f + stepOffset;
        var cylinderNeighborHeight = cylinderHeight - cylinderRadius;
        if (cylinderNeighborHeight < 0) cylinderNeighborHeight = 0;

        var cylinderCenter = pos;
        var cylinderTrianglesCenter = pos;
        cylinderCenter.y += cylinderNeighborHeight;
        cylinderTrianglesCenter.y -= cylinderNeighborHeight;

        // If collection returns false, the character stays where it is.
        if (!SceneBuilder2.Instance.beginCollectTriangles(cylinderCenter, cylinderTrianglesCenter, cylinderRadius, motion, 0xFFFFEFF))
            return CollisionFlags.None;

        var iIter = 0;
        try
        {
            Vector3 step = motion/nStep;
            // A substep that moves less than about 0.35 of its length (squared length times 0.125)
            // counts as blocked and ends the loop; a step of 0.33 gives a limit of about 0.118.
            float mSqrMag025th = step.sqrMagnitude*0.25f*0.5f;
            for (int I = 0; I < nStep; ++I)
            {
                Vector3 posSxv = pos;
                moveStep(flyMode, ref pos, realHeight, step, ref iIter, ref collisionFlags, ref collideNormal, ref collidePoint, ref collideObj);

                var _diff = pos - posSxv;
                if (_diff.sqrMagnitude < mSqrMag025th)
                {
                    break;
                }

            }
        }
        finally
        {
            SceneBuilder2.Instance.endCollectTriangles();
        }

        pos += center;
        transform.position = pos;

        // Flags, point and object are whatever the last substep that set them left. The normal is
        // normalized here because moveStep stores raw offsets.
        if (collisionFlags != CollisionFlags.None)
        {
            collideNormal.Normalize();
            var colliderHit = new ColliderHit()
            {
                collider = collideObj,
                normal = collideNormal,
                point = collidePoint,
                controller = this,
                moveDirection = pos - prevPos,
                moveLength = (pos - prevPos).magnitude
            };
            // When the character barely moved, the requested motion is used as the direction so
            // that it can still be normalized.
            if (colliderHit.moveLength <= UnityEngine.Mathf.Epsilon)
                colliderHit.moveDirection = motion;
            colliderHit.moveDirection = colliderHit.moveDirection.normalized;
            if (characterMotorAdvanced != null)
                characterMotorAdvanced.OnKinematicColliderHit(colliderHit);
        }

        return collisionFlags;
    }

    /// <summary>
    /// Refines the target pos + motion in up to 10 passes, each retrying after a lift, a halving or
    /// a push. A pass with no nearby triangle, or only a skin-deep overlap, accepts the target. res
    /// and the contact outputs persist across substeps. Several branches set a normal only while
    /// res is None, so the first kind of contact keeps its normal.
    /// </summary>
    private void moveStep(bool flyMode, ref Vector3 pos, float h, Vector3 motion, ref int iteration, ref CollisionFlags res, ref Vector3 collideNormal, ref Vector3 collidePoint, ref SceneBuilder2.Obj collideObj)
    {
        Vector3 posSrc = pos;
        Vector3 posDst = pos + motion;

        float cylinderHeight = (h / 2);
        var threshold = cylinderHeight - this.radius;

        for (int I = 0; I < 10; ++I)
        {
            ++iteration;

            float neighborDist = -1;
            #region neighbor_check
            // Outside fly mode a downward ray finds the floor. neighborDist is the gap between the
            // bottom, half the height below the target, and the floor, and is negative when sunk
            // in. Half height 0.9 and a hit at 0.8 give -0.1, so the target rises 0.1 and the gap
            // becomes 0.
            if (!flyMode)
            {
                var ray = new Ray(posDst, new Vector3(0, -1, 0));
                SceneBuilder2.RaycastHitObj castHit;
                if (SceneBuilder2.Instance.Raycast(ray, out castHit, 1e18f, 0xFFFFEFF, false))
                {
                    if (castHit.distance <= cylinderHeight + stepOffset)
                    {
                        neighborDist = castHit.distance - cylinderHeight;
                        if (neighborDist <= 0)
                        {
                            posDst.y -= neighborDist;
                            motion = posDst - posSrc;
                            res = CollisionFlags.Below;
                            collidePoint = castHit.point;
                            collideNormal = Vector3.up;
                            neighborDist = 0;
                        }
                    }
                }
                else
                {
                    // With nothing below at all, downward motion is dropped so the character does
                    // not fall.
                    if (motion.y < 0)
                    {
                        motion.y = 0;
                        posDst = pos + motion;
                        res = CollisionFlags.Below;
                        collidePoint = posDst;
                        collidePoint.y -= cylinderHeight;
                        collideNormal = Vector3.up;
                    }
                }
            }
            Vector3 ne;
            #endregion

            if (SceneBuilder2.Instance.NearestPointInTrianglesCollected(posDst, radius + skinWidth,
                                                  h + 2*skinWidth, out ne, out collideObj))
            {
                collidePoint = ne;
                var translatedPos = posSrc;
				var translatedDst = posDst;

                // Contacts above the top hemisphere centre or below the bottom one are measured
                // from that centre, others from the contact's own height. Each case thus becomes a
                // sphere of the controller's radius around translatedDst.
                if (ne.y > posDst.y + threshold)
                {
                    translatedPos.y += threshold;
                    translatedDst.y += threshold;

                    if (res == CollisionFlags.None)
                    {
                        res = CollisionFlags.Above;
                        collideNormal = translatedDst - ne;
                    }
                }
                else if (ne.y < posDst.y - threshold)
                {
                    translatedPos.y -= threshold;
                    translatedDst.y -= threshold;

                    if (res == CollisionFlags.None)
                    {
                        res = CollisionFlags.Below;
                        collideNormal = translatedDst - ne;
                    }
                    else if (res == CollisionFlags.Below)
                    {
                        if (ne.y < translatedDst.y - skinWidth)//this could override most of the correct normals !!!
                            collideNormal = translatedDst - ne;
                    }
                }
                else
                {
                    var ff = ne - posDst;
                    ff.y = 0;
                    // A contact nearly on the vertical axis gives no horizontal push, so the
                    // motion is halved and retried.
                    if(ff.sqrMagnitude < skinWidth*skinWidth)
                    {
                        motion *= 0.5f;
                        posDst = posSrc + motion;
                        continue;
                    }

                    translatedPos.y += (ne.y - posDst.y);
                    translatedDst.y += (ne.y - posDst.y);

                    if (res == CollisionFlags.None)
                    {
                        res = CollisionFlags.Sides;
                        collideNormal = translatedDst - ne;
                        collideNormal.y = 0;
                    }
                }

                Vector3 movePath = (ne - translatedPos);// ignore y as we snap the characteor in/out of continuigity of the surface
                // A contact no farther from the start than the move length could be skipped over,
                // so the motion is halved and retried.
                if (movePath.sqrMagnitude <= (posDst - posSrc).sqrMagnitude)
                {
                    motion *= 0.5f;
                    posDst = posSrc + motion;
                    continue;
                }

                var normal = translatedDst - ne;
                // Overlap depth: radius 0.3 with the contact 0.2 from the centre gives 0.1, and
                // the final push moves the target 0.1 along the normal. Overlaps within skinWidth
                // are accepted.
                var dist = Mathf.Max(0, radius - normal.magnitude);
                if (dist <= skinWidth + Mathf.Epsilon) break;
                normal.Normalize();

                if (res != CollisionFlags.Above)
                {
                    if (flyMode)
                    {
                        float dy = (ne.y - (posDst.y - cylinderHeight));
                        // Fly-mode step-up: a contact between half the radius and stepOffset above
                        // the bottom, and ahead of the motion, is climbed when a horizontal ray
                        // hits nothing. That ray starts stepOffset above the start's bottom and is
                        // 1.5 * radius + skinWidth long.
                        if (dy <= stepOffset && dy > radius * 0.5f)
                        {
                            if (Vector3.Angle(motion, ne - posDst) < 90.0f)
                            {
                                SceneBuilder2.RaycastHitObj castHit;
                                var _posSrc = posSrc;
                                _posSrc.y -= (cylinderHeight - stepOffset);
                                var _normal = ne - posDst;
                                _normal.y = 0;
                                _normal.Normalize();
                                if (_normal.sqrMagnitude > 0.2f)
                                {
                                    var ray = new Ray(_posSrc, _normal);
                                    if (
                                        !SceneBuilder2.Instance.RaycastCollected(ray, out castHit,
                                                                       radius + radius / 2 + skinWidth))
                                    {
                                        posDst += new Vector3(0, dy, 0);
                                        motion = posDst - posSrc;
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Ground step-up needs a floor within reach. The ray runs at stepOffset
                        // above that floor, and the step is taken only if the contact height plus
                        // the floor gap is within stepOffset.
                        if (neighborDist >= 0)
                        {
                            if (Vector3.Angle(motion, ne - posDst) < 90.0f)
                            {
                                SceneBuilder2.RaycastHitObj castHit;
                                var _normal = ne - posDst;
                                _normal.y = 0;
                                _normal.Normalize();
                                if (_normal.sqrMagnitude > 0.2f)
                                {
                                    var _posDst = posDst;
                                    _posDst.y -= (cylinderHeight + neighborDist - stepOffset);

                                    var ray = new Ray(_posDst, _normal);
                                    if (!SceneBuilder2.Instance.RaycastCollected(ray, out castHit, radius + radius / 2 + skinWidth))
                                    {
                                        var posY = posDst.y - cylinderHeight;
                                        var dy = ne.y - posY;
                                        if (dy + neighborDist <= stepOffset)
                                        {
                                            if (neighborDist > 0)
                                                collideNormal.Set(0, 1, 0);

                                            var nd = ne - posDst;
                                            nd.y = 0;
                                            // rr is how far the lower hemisphere rises above its
                                            // bottom at the contact's horizontal offset, so the
                                            // target lifts until the sphere rests on the contact.
                                            // Radius 0.3 and offset 0.18 give sqrt(0.09 - 0.0324)
                                            // = 0.24 and rr = 0.06.
                                            var rr = radius - Mathf.Sqrt(radius * radius - nd.sqrMagnitude);
                                            posDst.y += ne.y - posY - rr;

                                            motion = posDst - posSrc;
                                            continue;
                                        }
                                    }
                                }
                            }
                        }
                    }

                }

                posDst += normal * dist;

                motion = posDst - posSrc;
                continue;
            }
            else
            {
                break;
            }
        }

        pos = posDst;
    }
}

/*
 * Models a ring-shaped wave spreading out from start on the horizontal plane, ignoring height. It
 * answers whether a point lies within the wave's outer, center or inner edge, using the base
 * class's currentDistance and effectWidth.
 */
using UnityEngine;

namespace ValheimMod
{
    internal class RadialProgressiveAlteration : ProgressiveAlteration
    {
        public RadialProgressiveAlteration(Vector3 start, float speed, float effectWidth) : base(start, speed, effectWidth)
        {

        }

        public override bool isPointInsideOuterEdge(Vector3 pos)
        {
            return insideRange(pos, currentDistance + effectWidth / 2);
        }

        public override bool isPointInsideCenterEdge(Vector3 pos)
        {
            return insideRange(pos, currentDistance);
        }

        public override bool isPointInsideInnerEdge(Vector3 pos)
        {
            // This radius is negative while currentDistance is below effectWidth / 2, and then no
            // point is inside it.
            return insideRange(pos, currentDistance - effectWidth / 2);
        }

        public override float getDistanceToCenterEdge(Vector3 pos)
        {
            Vector2 position = new Vector2(pos.x, pos.z);
            // The result is negative inside the center edge and positive outside it: with
            // currentDistance 10, a point 7 units away gives -3.
            return (position - start).magnitude - currentDistance;
        }

        public override float getFractionOfWaveCrossed(Vector3 pos)
        {
            Vector2 position = new Vector2(pos.x, pos.z);
            float dist = (position - start).magnitude;
            return MathUtils.InverseLerpUnclamped(currentDistance + effectWidth / 2, currentDistance - effectWidth / 2, dist);
        }

        private bool insideRange(Vector3 pos, float distance)
        {
            Vector2 position = new Vector2(pos.x, pos.z);
            return (position - start).magnitude <= distance;
        }
    }
}

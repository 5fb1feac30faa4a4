/*
 * Models a front that moves across the horizontal plane, ignoring height. update advances
 * currentDistance by speed per second, and the wave occupies a band effectWidth wide centred on
 * it. The linear version measures each point's progress as its projection onto a fixed direction
 * from the start point. It then compares that progress with the band's outer, centre and inner
 * edges.
 */
using ValheimMod.Monobehaviours;
using ValheimMod.Patches;
using HarmonyLib;
using UnityEngine;

namespace ValheimMod {
    abstract class ProgressiveAlteration {
        protected Vector2 start;
        public float speed;
        public float currentDistance { get; set; }
        public float effectWidth;

        public ProgressiveAlteration(Vector3 start, float speed, float effectWidth) {
            this.start = new Vector2(start.x, start.z);
            this.speed = speed;
            this.effectWidth = effectWidth;
            // Starting at minus half the width puts the outer edge exactly at the start point.
            currentDistance = -effectWidth / 2f;
        }

        public void update(float deltaTime) {
            currentDistance += speed * deltaTime;
        }

        public abstract bool isPointInsideOuterEdge(Vector3 pos);
        public abstract bool isPointInsideCenterEdge(Vector3 pos);
        public abstract bool isPointInsideInnerEdge(Vector3 pos);
        public abstract float getDistanceToCenterEdge(Vector3 pos);
        public abstract float getFractionOfWaveCrossed(Vector3 pos);
    }

    class LinearProgressiveAlteration : ProgressiveAlteration {
        private Vector2 direction;

        public LinearProgressiveAlteration(Vector3 start, float speed, float effectWidth, Vector2 direction) : base(start, speed, effectWidth) {
            // Normalized so the dot products below give distances in world units.
            this.direction = direction.normalized;
        }

        public override bool isPointInsideOuterEdge(Vector3 pos) {
            return insideRange(pos, currentDistance + effectWidth / 2f);
        }

        public override bool isPointInsideCenterEdge(Vector3 pos) {
            return insideRange(pos, currentDistance);
        }

        public override bool isPointInsideInnerEdge(Vector3 pos) {
            return insideRange(pos, currentDistance - effectWidth / 2f);
        }

        public override float getDistanceToCenterEdge(Vector3 pos) {
            var pos2D = new Vector2(pos.x, pos.z);
            var dirToPos = pos2D - start;
            float dot = Vector2.Dot(dirToPos, direction);
            return dot - currentDistance;
        }

        public override float getFractionOfWaveCrossed(Vector3 pos) {
            var pos2D = new Vector2(pos.x, pos.z);
            var dirToPos = pos2D - start;
            float dot = Vector2.Dot(dirToPos, direction);
            // Gives 0 at the outer edge and 1 at the inner edge, unclamped: width 4 and
            // currentDistance 10 put the edges at 12 and 8, so a point projected at 11 gives 0.25.
            return MathUtils.InverseLerpUnclamped(currentDistance + effectWidth / 2f, currentDistance - effectWidth / 2f, dot);
        }

        private bool insideRange(Vector3 pos, float distance) {
            var pos2D = new Vector2(pos.x, pos.z);
            var dirToPos = pos2D - start;
            float dot = Vector2.Dot(dirToPos, direction);
            // Strictly less, so a point exactly on an edge counts as outside; points behind the
            // start project negative and count as inside.
            return dot < distance;
        }
    }
}

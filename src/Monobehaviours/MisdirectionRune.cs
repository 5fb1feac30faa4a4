/*
 * Keeps a registry of live misdirection runes and sets the game's debug environment to "Misty"
 * while at least one exists, clearing it when the last one is destroyed. It also has a helper that
 * averages directions weighted sharply toward those closest in horizontal angle to a base
 * direction.
 */
using ValheimMod.Setup;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace ValheimMod.Monobehaviours
{
    class MisdirectionRune : MonoBehaviour
    {
        public static List<MisdirectionRune> allInstances = new List<MisdirectionRune>();

        void Awake()
        {
            allInstances.Add(this);
            EnvMan.instance.m_debugEnv = "Misty";
        }

        void OnDestroy()
        {
            allInstances.Remove(this);
            if(allInstances.Count() == 0)
            {
                EnvMan.instance.m_debugEnv = "";
            }
        }

        /// <summary>
        /// Vertical components are dropped, so the result is the signed angle in degrees around the
        /// up axis.
        /// </summary>
        private static float horizontalAngleBetween(Vector3 from, Vector3 to)
        {
            var horizFrom = new Vector3(from.x, 0, from.z);
            var horizTo = new Vector3(to.x, 0, to.z);
            return Vector3.SignedAngle(horizFrom, horizTo, Vector3.up);
        }

        static Vector3 getWeightedDir(Vector3 baseDir, IEnumerable<Vector3> otherDirs)
        {
            Vector3 output = new Vector3();
            float weightSum = 0;

            foreach(var dir in otherDirs)
            {
                var angle = horizontalAngleBetween(baseDir, dir);
                // Any angle below 1, which includes every negative signed angle, gets weight 1.
                // Others get (1/angle)^5, so 2 degrees weighs 1/32 and 10 degrees 0.00001.
                var weight = angle < 1 ? 1 : 1 / angle;
                weight = Mathf.Pow(weight, 5);
                output += dir * weight;
                weightSum += weight;
            }
            // With no directions the sum stays zero, and the zero vector is returned instead of
            // dividing by it.
            if(weightSum == 0)
            {
                return output;
            }
            return output / weightSum;
        }
    }
}

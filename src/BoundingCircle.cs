using System.Collections.Generic;
using UnityEngine;

namespace ValheimMod
{
    /// <summary>
    /// The smallest circle that holds every given point, found with Welzl's algorithm.
    /// </summary>
    public class BoundingCircle
    {
        public Vector2 center;
        public float radius;

        public BoundingCircle(Vector2 center, float radius)
        {
            this.center = center;
            this.radius = radius;
        }

        public bool contains(Vector2 point)
        {
            // A small tolerance keeps rounding from pushing boundary points out.
            return Vector2.Distance(center, point) <= radius + 1e-4f;
        }

        /// <summary>
        /// An empty list gives a zero circle at the origin. The points are shuffled first, which
        /// keeps the expected time linear.
        /// </summary>
        public static BoundingCircle minimumCircle(List<Vector2> points)
        {
            List<Vector2> shuffled = new List<Vector2>(points);
            for (int i = shuffled.Count - 1; i > 0; i--)
            {
                int j = Random.Range(0, i + 1);
                Vector2 temp = shuffled[i];
                shuffled[i] = shuffled[j];
                shuffled[j] = temp;
            }

            BoundingCircle circle = new BoundingCircle(Vector2.zero, 0);
            for (int i = 0; i < shuffled.Count; i++)
            {
                if (i == 0 || !circle.contains(shuffled[i]))
                {
                    circle = circleWithPoint(shuffled, i);
                }
            }
            return circle;
        }

        // The smallest circle around the first `count` points that has point `count` on its edge.
        private static BoundingCircle circleWithPoint(List<Vector2> points, int count)
        {
            Vector2 p = points[count];
            BoundingCircle circle = new BoundingCircle(p, 0);
            for (int i = 0; i < count; i++)
            {
                if (!circle.contains(points[i]))
                {
                    circle = circleWithTwoPoints(points, i, p);
                }
            }
            return circle;
        }

        // The smallest circle around the first `count` points that has q and point `count` on its edge.
        private static BoundingCircle circleWithTwoPoints(List<Vector2> points, int count, Vector2 q)
        {
            Vector2 p = points[count];
            BoundingCircle circle = new BoundingCircle((p + q) / 2, Vector2.Distance(p, q) / 2);
            for (int i = 0; i < count; i++)
            {
                if (!circle.contains(points[i]))
                {
                    circle = circumcircle(p, q, points[i]);
                }
            }
            return circle;
        }

        private static BoundingCircle circumcircle(Vector2 a, Vector2 b, Vector2 c)
        {
            float d = 2 * (a.x * (b.y - c.y) + b.x * (c.y - a.y) + c.x * (a.y - b.y));
            if (Mathf.Abs(d) < 1e-9f)
            {
                // Collinear points: the circle over the two that are farthest apart.
                BoundingCircle ab = new BoundingCircle((a + b) / 2, Vector2.Distance(a, b) / 2);
                BoundingCircle ac = new BoundingCircle((a + c) / 2, Vector2.Distance(a, c) / 2);
                BoundingCircle bc = new BoundingCircle((b + c) / 2, Vector2.Distance(b, c) / 2);
                BoundingCircle widest = ab.radius > ac.radius ? ab : ac;
                return widest.radius > bc.radius ? widest : bc;
            }
            float aa = a.sqrMagnitude, bb = b.sqrMagnitude, cc = c.sqrMagnitude;
            Vector2 center = new Vector2(
                (aa * (b.y - c.y) + bb * (c.y - a.y) + cc * (a.y - b.y)) / d,
                (aa * (c.x - b.x) + bb * (a.x - c.x) + cc * (b.x - a.x)) / d);
            return new BoundingCircle(center, Vector2.Distance(center, a));
        }
    }
}

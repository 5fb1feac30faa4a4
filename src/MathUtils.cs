/*
 * Provides small float helpers (unclamped and bilinear interpolation, sphere volumes) and a ray
 * test against the triangles of Unity meshes. findRayMeshIntersection moves the ray into each
 * mesh's local space and pushes a copy of the vertices outward along their normals. It then tests
 * every triangle with IntersectRayTriangle, keeping the nearest and farthest hits in world units.
 */
using System;
using UnityEngine;

namespace ValheimMod {
    public class MathUtils {
        // https://github.com/Unity-Technologies/UnityCsReference/blob/master/Runtime/Export/Math/Mathfs.cs
        public static float InverseLerpUnclamped(float a, float b, float value) {
            // Returns 0 for a zero-width range instead of dividing by zero; otherwise values
            // outside a..b give results outside 0..1, e.g. a=2, b=4, value=5 gives 1.5.
            return (a != b) ? (value - a) / (b - a) : 0.0f;
        }

        public static float LerpUnclamped(float a, float b, float t) {
            return a * (1f - t) + b * t;
        }

        /// <summary>
        /// Bilinear blend of four corner values; Mathf.Lerp clamps both t values to 0..1, so
        /// tX=tY=0.5 returns the mean of the four corners.
        /// </summary>
        public static float quadLerp(float minXminY, float maxXminY, float minXmaxY, float maxXmaxY, float tX, float tY) {
            float minY = Mathf.Lerp(minXminY, maxXminY, tX);
            float maxY = Mathf.Lerp(minXmaxY, maxXmaxY, tX);
            return Mathf.Lerp(minY, maxY, tY);
        }

        public static float hemisphereVolume(float radius) {
            // Example: radius 3 gives a sphere of 36π ≈ 113.1 and a hemisphere of about 56.5.
            return sphereVolume(radius) / 2;
        }

        public static float sphereVolume(float radius) {
            return (4f / 3f) * Mathf.PI * Mathf.Pow(radius, 3);
        }

        public class MeshRaycastHit {
            /// <summary>
            /// closest and farthest carry meaningful data only when hit is true.
            /// </summary>
            public bool hit;
            public RaycastHit closest;
            public RaycastHit farthest;
        }

        public static MeshRaycastHit findRayMeshIntersection(Ray raycast, MeshFilter[] filters) {
            MeshRaycastHit result = new MeshRaycastHit();
            // Sentinels: any hit with a world distance below float.MaxValue replaces closest, and
            // any hit beyond 0 replaces farthest.
            result.farthest.distance = 0;
            result.closest.distance = float.MaxValue;

            foreach (var filter in filters) {
                var mesh = filter.sharedMesh;
                // Meshes without CPU read access cannot give their vertex data and are skipped.
                if (!mesh.isReadable) {
                    continue;
                }

                // mesh.vertices returns a copy, so the outward offset below does not change the
                // shared mesh.
                var vertices = mesh.vertices;
                var normals = mesh.normals;
                var indices = mesh.triangles;

                // Make our intersection target slightly larger than the target mesh, since we want to find the surroudning cell
                for (int i = 0; i < vertices.Length; i++) {
                    vertices[i] += normals[i] * 0.1f;
                }

                // InverseTransformVector includes the transform's scale, and the Ray constructor
                // normalizes the direction, so hit distances come out in local units.
                var localRay = new Ray(filter.transform.InverseTransformPoint(raycast.origin), filter.transform.InverseTransformVector(raycast.direction));

                for (int i = 0; i < indices.Length; i += 3) {
                    // Indices are read three at a time, one triangle each; passing bidirectional
                    // as true also accepts hits behind the ray origin.
                    if (IntersectRayTriangle(localRay, vertices[indices[i]], vertices[indices[i + 1]], vertices[indices[i + 2]], true, out var hitInfo)) {
                        // Since mesh is disproprtionately scaled we need to convert these back to world units so we can compare distance correctly
                        float localizedDistance = filter.transform.TransformVector(localRay.direction).magnitude * hitInfo.distance;

                        // Example: if one local unit along the ray spans 2 world units and the
                        // local hit distance is 3, localizedDistance is 6.
                        if (localizedDistance < result.closest.distance) {
                            result.closest = hitInfo;
                            result.closest.point = filter.transform.TransformPoint(hitInfo.point);
                            result.closest.distance = localizedDistance;
                            result.hit = true;
                        }

                        if (localizedDistance > result.farthest.distance) {
                            result.farthest = hitInfo;
                            result.farthest.point = filter.transform.TransformPoint(hitInfo.point);
                            result.farthest.distance = localizedDistance;
                            result.hit = true;
                        }
                    }
                }
            }

            return result;
        }

        // https://answers.unity.com/questions/861719/a-fast-triangle-triangle-intersection-algorithm-fo.html
        public static bool IntersectRayTriangle(Ray ray, Vector3 v0, Vector3 v1, Vector3 v2, bool bidirectional, out RaycastHit hit) {
            // Solves origin + t·dir = v0 + u·e1 + v·e2 by Cramer's rule, keeping t, u and v scaled
            // by det until all range checks pass, then dividing once.
            hit = new RaycastHit();

            Vector3 e1 = v1 - v0;
            Vector3 e2 = v2 - v0;

            Vector3 n = Vector3.Cross(e1, e2);
            float det = Vector3.Dot(-ray.direction, n);

            // det is positive only when the winding normal e1×e2 points back against the ray, so
            // triangles facing away, edge-on or degenerate are rejected.
            if (det <= 0) {
                return false;
            }

            Vector3 ao = ray.origin - v0;
            float distance = Vector3.Dot(ao, n);
            if (distance < 0.0f && !bidirectional) {
                return false;
            }

            Vector3 dao = Vector3.Cross(-ray.direction, ao);

            float u = Vector3.Dot(e2, dao);
            // Scaled barycentric limits: u and v must each lie in 0..det and u+v must not exceed
            // det, which places the point inside the triangle.
            if (u < 0.0f || u > det) {
                return false;
            }

            float v = -Vector3.Dot(e1, dao);
            if (v < 0.0f || u + v > det) {
                return false;
            }

            float invDet = 1 / det;

            distance *= invDet;
            u *= invDet;
            v *= invDet;
            // Example: v0=(0,0,0), v1=(1,0,0), v2=(0,1,0) and a ray from (0.25,0.25,1) along
            // (0,0,-1) give det=1, distance=1, u=v=0.25, w=0.5 and point (0.25,0.25,0).
            float w = 1 - u - v;


            hit.point = ray.origin + distance * ray.direction;
            hit.distance = distance;
            // Weights are ordered for v0, v1 and v2.
            hit.barycentricCoordinate = new Vector3(w, u, v);
            hit.normal = Vector3.Normalize(n);

            return true;
        }
    }
}

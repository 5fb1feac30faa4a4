/*
 * Draws, in the editor, the smallest circle on the world XZ plane that encloses every vertex of
 * every child mesh, inactive children included. Each vertex is projected to 2D, marked with a
 * small green sphere at this object's height, and passed to BoundingCircle.minimumCircle. The
 * resulting circle is drawn in blue at the same height.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMod.Monobehaviours
{
	class BoundingCircleGizmo : MonoBehaviour
	{
	    void Awake()
	    {
	        
	    }

	    void OnDrawGizmos()
	    {
			MeshFilter[] filters = GetComponentsInChildren<MeshFilter>(true);
			List<Vector2> points = new List<Vector2>();
			foreach(MeshFilter filter in filters)
	        {
				foreach(Vector3 vert in filter.sharedMesh.vertices)
	            {
					Vector3 worldSpaceVert = filter.transform.TransformPoint(vert);
					// The world Y is dropped; world X and Z become the point's x and y.
					points.Add(new Vector2(worldSpaceVert.x, worldSpaceVert.z));
	            }
			}

			foreach (Vector2 point in points)
	        {
				Gizmos.color = Color.green;
				Gizmos.DrawWireSphere(new Vector3(point.x, this.transform.position.y, point.y), 0.1f);
	        }

			BoundingCircle circle = BoundingCircle.minimumCircle(points);
			// The circle's 2D center maps back to world X and Z at this object's height.
			Vector3 worldSpaceCircleCenter = new Vector3(circle.center.x, this.transform.position.y, circle.center.y);
			Gizmos.color = Color.blue;
			Gizmos.DrawWireSphere(worldSpaceCircleCenter, circle.radius);
		}
	}
}

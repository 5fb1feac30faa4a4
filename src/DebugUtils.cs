/*
 * Debug helpers that write to the Unity log and draw temporary visuals. The hierarchy printers
 * walk a GameObject tree depth-first, indenting each level and handing each object to a detail
 * printer. printCompleteGameObject first climbs to the top ancestor before printing, and
 * getDebugObjectDetails feeds the object hit by a ray from the local player into that path.
 * DrawLine and DrawRay draw only when the DEV_MODE flag is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using UnityEngine;

namespace ValheimMod
{
	public class DebugUtils
	{
		/// <summary>
		/// Squared distances are compared so no square root is needed: with the default distance of
		/// 10, content is logged only when the local player is within 100 squared units of pos,
		/// which is 10 units. Before a local player exists, nothing is logged.
		/// </summary>
		public static void LogIfNearPlayer(string content, Vector3 pos, float distance = 10f)
		{
			if (Player.m_localPlayer == null)
			{
				return;
			}
			if (Utils.DistanceSqr(Player.m_localPlayer.transform.position, pos) <= distance * distance)
			{
				Debug.Log(content);
			}
		}

		/// <summary>
		/// Casts from the local player and prints the whole object tree of the hit collider. When
		/// nothing is hit, or the hit has no collider, it logs which of the two happened instead.
		/// </summary>
		private static void getDebugObjectDetails()
		{
			PlayerRaycast playerRaycast = new PlayerRaycast(Player.m_localPlayer, -1);
			if (playerRaycast.hit)
			{
				if (playerRaycast.hitInfo.collider != null)
				{
					GameObject gameObject = playerRaycast.hitInfo.collider.gameObject;
					DebugUtils.printCompleteGameObject(gameObject);
					return;
				}
				Debug.Log("Raycast returned true, but no hit");
				return;
			}
			else
			{
				Debug.Log("Raycast returned false");
				return;
			}
		}

		public static void printCompleteGameObject(GameObject obj)
		{
			// Climbs parents until reaching the scene root or an object whose parent is
			// _NetSceneRoot, so the printout starts at the top-level object under that container.
			while (obj.transform.parent != null && !obj.transform.parent.gameObject.name.Equals("_NetSceneRoot"))
			{
				obj = obj.transform.parent.gameObject;
			}
			DebugUtils.printGameObjectDebugInfoHierarchy(obj, 0);
		}

		/// <summary>
		/// Depth-first printout in which each level adds six spaces of indent, so a grandchild at
		/// level 2 gets twelve. An object with 100 or more children is reported by its child count
		/// only, and its subtree is skipped.
		/// </summary>
		public static void printGameObjectDebugInfoHierarchy(GameObject obj, int level)
		{
			string prefix = new string(' ', level * 6);
			if (obj == null)
			{
				Debug.Log(prefix + "Gameobject is null");
				return;
			}
			DebugUtils.printGameObjectDebugInfo(prefix, obj);
			if (obj.transform.childCount < 100)
			{
				foreach (Transform child in obj.transform)
				{
					DebugUtils.printGameObjectDebugInfoHierarchy(child.gameObject, level + 1);
				}
				return;
			}
			Debug.Log(string.Format("Too many children: {0}", obj.transform.childCount));
		}

		public static void printGameObjectDebugInfo(string prefix, GameObject obj)
		{
			Debug.Log(string.Format("{0}Gameobject: {1}, active {2}, localPos {3}, worldPos {4}", new object[]
			{
				prefix,
				obj.name,
				obj.activeInHierarchy,
				obj.transform.localPosition,
				obj.transform.position
			}));
			Debug.Log(string.Format("{0}Layer: {1}, name: {2}", prefix, obj.layer, LayerMask.LayerToName(obj.layer)));
			// Transforms are left out because position is already logged above. Every other
			// component is listed, and renderers also list each material with its shader.
			UnityEngine.Component[] components = obj.GetComponents(typeof(UnityEngine.Component));
			foreach (UnityEngine.Component component in components)
			{
				if (!component.ToString().Contains("(UnityEngine.Transform)"))
				{
					Debug.Log(prefix + " Attached component: " + component.ToString());
					Renderer renderer = component as Renderer;
					if (renderer != null)
					{
						foreach (Material material in renderer.materials)
						{
							Debug.Log(string.Concat(new string[]
							{
								prefix,
								"Material ",
								material.name,
								" Shader: ",
								material.shader.name
							}));
						}
					}
				}
			}
		}

		/// <summary>
		/// Uses the same walk, six-space indent and 100-child cutoff as
		/// printGameObjectDebugInfoHierarchy, but prints particle details.
		/// </summary>
		public static void printParticleSystemDebugInfoHierarchy(GameObject obj, int level = 0)
		{
			string prefix = new string(' ', level * 6);
			if (obj == null)
			{
				Debug.Log(prefix + "Gameobject is null");
				return;
			}
			DebugUtils.printParticleSystemDebugInfo(prefix, obj);
			if (obj.transform.childCount < 100)
			{
				foreach (Transform child in obj.transform)
				{
					DebugUtils.printParticleSystemDebugInfoHierarchy(child.gameObject, level + 1);
				}
				return;
			}
			Debug.Log(string.Format("Too many children: {0}", obj.transform.childCount));
		}

		public static void printParticleSystemDebugInfo(string prefix, GameObject obj)
		{
			Debug.Log(string.Format("{0}Gameobject: {1}, active {2}, activeSelf {3}", new object[]
			{
				prefix,
				obj.name,
				obj.activeInHierarchy,
				obj.activeSelf
			}));
			Debug.Log(string.Format("{0}   localPos {1}, worldPos {2}", prefix, obj.transform.localPosition, obj.transform.position));
			Debug.Log(string.Format("{0}   localRot {1}, worldRot {2}", prefix, obj.transform.localEulerAngles, obj.transform.eulerAngles));
			// Only particle systems on this object itself are read; children are handled by the
			// recursive caller.
			foreach (ParticleSystem particleSystem in obj.GetComponents<ParticleSystem>())
			{
				Debug.Log(string.Format("{0}   playing {1}, paused {2}, stopped {3}, emitting {4}, alive {5}", new object[]
				{
					prefix,
					particleSystem.isPlaying,
					particleSystem.isPaused,
					particleSystem.isStopped,
					particleSystem.isEmitting,
					particleSystem.IsAlive()
				}));
				ParticleSystem.MainModule main = particleSystem.main;
				ParticleSystem.EmissionModule emission = particleSystem.emission;
				Debug.Log(string.Format("{0}   maxParticles {1}, current# {2}, emission {3}", new object[]
				{
					prefix,
					main.maxParticles,
					particleSystem.particleCount,
					emission.rateOverTime.constant
				}));
				Debug.Log(string.Format("{0}   culling {1} emissionEnabled {2}", prefix, main.cullingMode, emission.enabled));
			}
		}

		/// <summary>
		/// Reads the TypeDescriptor properties of each object and logs each one as name: valueOfA |
		/// valueOfB. The second pass logs only properties found on b but not on a, so a shared
		/// property is printed once.
		/// </summary>
		public static void deepObjectComparison(object a, object b)
		{
			List<string> namesOfA = new List<string>();
			foreach (PropertyDescriptor propertyDescriptor in TypeDescriptor.GetProperties(a))
			{
				string name = propertyDescriptor.Name;
				namesOfA.Add(name);
				object valueOfA = propertyDescriptor.GetValue(a);
				object valueOfB = propertyDescriptor.GetValue(b);
				Debug.Log(string.Format("{0}: {1} | {2}", name, valueOfA, valueOfB));
			}
			foreach (PropertyDescriptor propertyDescriptor in TypeDescriptor.GetProperties(b))
			{
				string name = propertyDescriptor.Name;
				if (!namesOfA.Contains(name))
				{
					object valueOfA = propertyDescriptor.GetValue(a);
					object valueOfB = propertyDescriptor.GetValue(b);
					Debug.Log(string.Format("{0}: {1} | {2}", name, valueOfA, valueOfB));
				}
			}
		}

		/// <summary>
		/// Draws a straight segment 0.1 wide from start to end in the given color for duration
		/// seconds.
		/// </summary>
		public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 5f)
		{
			if (!ValheimMod.DEV_MODE)
			{
				return;
			}
			GameObject gameObject = new GameObject();
			gameObject.transform.position = start;
			LineRenderer lineRenderer = gameObject.AddComponent<LineRenderer>();
			// Each call creates a new GameObject and Material; the Destroy calls below remove both
			// after duration seconds.
			lineRenderer.material = new Material(Shader.Find("Legacy Shaders/Particles/Alpha Blended Premultiply"));
			lineRenderer.startColor = color;
			lineRenderer.endColor = color;
			lineRenderer.startWidth = 0.1f;
			lineRenderer.endWidth = 0.1f;
			lineRenderer.SetPosition(0, start);
			lineRenderer.SetPosition(1, end);
			UnityEngine.Object.Destroy(lineRenderer.material, duration);
			UnityEngine.Object.Destroy(gameObject, duration);
		}

		public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 5f)
		{
			if (!ValheimMod.DEV_MODE)
			{
				return;
			}
			// dir is an offset rather than a unit direction, so its length is the length of the
			// drawn segment; for example, (0, 2, 0) draws a line two units straight up.
			DebugUtils.DrawLine(start, start + dir, color, duration);
		}

		/// <summary>
		/// Spawns the vfx_DebugLocator prefab at position with no rotation. The returned instance
		/// is not destroyed here, so the caller must remove it.
		/// </summary>
		public static GameObject addDebugLocatorVFX(Vector3 position)
		{
			GameObject prefabFromAssetBundle = AssetLoader.GetPrefabFromAssetBundle("vfx_DebugLocator");
			return UnityEngine.Object.Instantiate<GameObject>(prefabFromAssetBundle, position, Quaternion.identity);
		}
	}
}

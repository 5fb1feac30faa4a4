/*
 * Defines a decal volume as a unit cube in the transform's space and draws it as a translucent
 * gizmo that is brighter when selected. Just before a camera renders the object, the camera is
 * registered with DecalManager and its command buffer is cleared. While the object is active and
 * enabled, the decal type is looked up from the material's shader name. A copy of GBuffer2 into a
 * temporary render texture is then queued on that buffer.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace ValheimMod.Monobehaviours
{
	public class Decal : MonoBehaviour
	{   
		public enum DecalType
		{
			DiffuseOnly,
			NormalsOnly,
			Both
		}

		public Material m_Material;
		public Mesh renderVolume;

		/// <summary>
		/// Keys are exact shader names. A material using any other shader makes the lookup below
		/// throw KeyNotFoundException.
		/// </summary>
		private Dictionary<string, DecalType> shaderMap = new Dictionary<string, DecalType>
			{
				{"Decal/DecalShader", DecalType.DiffuseOnly},
				{"Decal/DecalShader Normals", DecalType.NormalsOnly},
				{"Decal/DecalShader Diffuse+Normals", DecalType.Both}
			};

		private void DrawGizmo(bool selected)
		{
			var color = new Color(0f, 0.7f, 1f, 1f);
			// Only the alpha changes with selection: 0.3 against 0.1 for the filled cube, and 0.5
			// against 0.2 for the outline.
			color.a = selected ? 0.3f : 0.1f;

			Gizmos.color = color;
			// With the transform's matrix applied, the unit cube at the origin covers the decal's
			// scaled and rotated volume.
			Gizmos.matrix = transform.localToWorldMatrix;

			Gizmos.DrawCube(Vector3.zero, Vector3.one);

			color.a = selected ? 0.5f : 0.2f;
			Gizmos.color = color;
			Gizmos.DrawWireCube(Vector3.zero, Vector3.one);
		}

		public void OnDrawGizmos()
		{
			DrawGizmo(false);
		}

		public void OnDrawGizmosSelected()
		{
			DrawGizmo(true);
		}

		Dictionary<Camera, CommandBuffer> m_Cameras = new Dictionary<Camera, CommandBuffer>();

		void OnDisable()
		{
		}

		public void OnWillRenderObject()
		{
			var cam = Camera.current;
			if (!cam)
				return;

			DecalManager.registerCamera(cam);
			var buf = DecalManager.getBuffer(cam);
			// The buffer is cleared on each call, so it only holds commands queued during this
			// call.
			buf.Clear();

			var act = gameObject.activeInHierarchy && enabled;

			if(!act)
	        {
				// A disabled or inactive decal leaves the camera's buffer empty.
				return;
	        }

			var decalType = shaderMap[m_Material.shader.name];

			int normalsCopy = Shader.PropertyToID("_NormalsCopy");
			// Width and height of -1 make the temporary texture match the camera's pixel size.
			buf.GetTemporaryRT(normalsCopy, -1, -1);
			
			// In Unity's deferred path, GBuffer2 holds the world-space normals.
			buf.Blit(BuiltinRenderTextureType.GBuffer2, normalsCopy);
			buf.ReleaseTemporaryRT(normalsCopy);
		}
	}
}

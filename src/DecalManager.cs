/*
 * Keeps one command buffer per camera, run after all of that camera's rendering. registerCamera
 * must come first, since getBuffer throws KeyNotFoundException for an unregistered camera.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimMod
{
	internal class DecalManager
	{
		public static void registerCamera(Camera cam)
		{
			// A repeat call keeps the existing buffer.
			if (DecalManager.bufferMap.ContainsKey(cam))
			{
				return;
			}
			CommandBuffer commandBuffer = new CommandBuffer();
			commandBuffer.name = "Deferred decals";
			DecalManager.bufferMap[cam] = commandBuffer;
			cam.AddCommandBuffer(CameraEvent.AfterEverything, commandBuffer);
		}

		public static CommandBuffer getBuffer(Camera cam)
		{
			return DecalManager.bufferMap[cam];
		}

		private static Dictionary<Camera, CommandBuffer> bufferMap = new Dictionary<Camera, CommandBuffer>();
	}
}

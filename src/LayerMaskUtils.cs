/*
 * Maps layer names to indices case-insensitively through a cached table and combines names into a
 * bit mask; for example, layers 0 and 8 give 257.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMod
{
	internal class LayerMaskUtils
	{
		public static int NameToLayer(string name)
		{
			name = name.ToLower();
			// The cache is rebuilt from all 32 layers only on a miss, and a name still absent
			// after that throws KeyNotFoundException.
			if (!LayerMaskUtils.layerMap.ContainsKey(name))
			{
				for (int i = 0; i < 32; i++)
				{
					LayerMaskUtils.layerMap[LayerMask.LayerToName(i).ToLower()] = i;
				}
			}
			return LayerMaskUtils.layerMap[name];
		}

		public static string LayerToName(int layerNum)
		{
			return LayerMask.LayerToName(layerNum);
		}

		public static int GetMask(params string[] layerNames)
		{
			int mask = 0;
			foreach (string name in layerNames)
			{
				int layer = LayerMaskUtils.NameToLayer(name);
				mask |= 1 << layer;
			}
			return mask;
		}

		private static Dictionary<string, int> layerMap = new Dictionary<string, int>();
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace ValheimMod
{
	/// <summary>
	/// Helpers that remap gradient key times and fold a material's colour mode into a gradient.
	/// </summary>
	public class GradientUtils
	{
		/// <summary>
		/// Maps alpha key times from 0..1 into minBound..maxBound; with bounds 0.2 and 0.6, time
		/// 0.5 becomes 0.4.
		/// </summary>
		public static void rescaleAlphaTimes(Gradient grad, float minBound, float maxBound)
		{
			GradientAlphaKey[] alphaKeys = grad.alphaKeys;
			GradientAlphaKey[] array = new GradientAlphaKey[alphaKeys.Length];
			for (int i = 0; i < alphaKeys.Length; i++)
			{
				array[i] = new GradientAlphaKey(alphaKeys[i].alpha, Mathf.Lerp(minBound, maxBound, alphaKeys[i].time));
			}
			grad.SetKeys(grad.colorKeys, array);
		}

		/// <summary>
		/// Builds a gradient that bakes baseColor into the colour keys according to the material's
		/// colour mode, with black stretches turned into transparent alpha.
		/// </summary>
		public static Gradient getNormalizedGradient(Material mat, Gradient grad, Color baseColor)
		{
			GradientColorKey[] colorKeys = grad.colorKeys;
			GradientAlphaKey[] alphaKeys = grad.alphaKeys;
			List<GradientColorKey> list = new List<GradientColorKey>();
			List<GradientAlphaKey> list2 = new List<GradientAlphaKey>();
			// With no material, Multiply is used.
			StandardShaderUtils.ParticleColorMode particleColorMode = (mat != null) ? StandardShaderUtils.getColorMode(mat) : StandardShaderUtils.ParticleColorMode.Multiply;
			foreach (GradientColorKey gradientColorKey in colorKeys)
			{
				Color color = gradientColorKey.color;
				if (particleColorMode == StandardShaderUtils.ParticleColorMode.Multiply)
				{
					color.r *= baseColor.r;
					color.g *= baseColor.g;
					color.b *= baseColor.b;
				}
				else if (particleColorMode == StandardShaderUtils.ParticleColorMode.Additive)
				{
					color.r += baseColor.r;
					color.g += baseColor.g;
					color.b += baseColor.b;
				}
				else if (particleColorMode == StandardShaderUtils.ParticleColorMode.Subtractive)
				{
					// Subtractive example: base 0.8 and key 0.3 give 1 - 0.5 = 0.5.
					color.r = 1f - (baseColor.r - color.r);
					color.g = 1f - (baseColor.g - color.g);
					color.b = 1f - (baseColor.b - color.b);
				}
				list.Add(new GradientColorKey(color, gradientColorKey.time));
			}
			foreach (GradientAlphaKey gradientAlphaKey in alphaKeys)
			{
				list2.Add(new GradientAlphaKey(gradientAlphaKey.alpha * baseColor.a, gradientAlphaKey.time));
			}
			List<GradientAlphaKey> list3 = new List<GradientAlphaKey>();
			float num = 0.0001f;
			if (list.Count > 1)
			{
				for (int j = 0; j < list.Count; j++)
				{
					GradientColorKey gradientColorKey2 = list[j];
					// A black key is given a neighbouring non-black colour and an alpha of 0, so
					// it fades out instead of tinting toward black.
					if (gradientColorKey2.color != Color.black)
					{
						list3.Add(new GradientAlphaKey(1f, gradientColorKey2.time));
					}
					else if (j == 0)
					{
						list.Remove(gradientColorKey2);
						list.Insert(0, new GradientColorKey(GradientUtils.getNonblackAfter(list, gradientColorKey2.time).color, gradientColorKey2.time));
						list3.Insert(0, new GradientAlphaKey(0f, gradientColorKey2.time));
					}
					else if (j == list.Count - 1)
					{
						list.Remove(gradientColorKey2);
						list.Insert(j, new GradientColorKey(GradientUtils.getNonblackBefore(list, gradientColorKey2.time).color, gradientColorKey2.time));
						list3.Add(new GradientAlphaKey(0f, gradientColorKey2.time));
					}
					else
					{
						list.Remove(gradientColorKey2);
						// An inner black key is split into two keys 0.0001 apart, so the colours
						// on each side meet with no blend through black.
						GradientColorKey item = new GradientColorKey(GradientUtils.getNonblackBefore(list, gradientColorKey2.time).color, Mathf.Max(0f, gradientColorKey2.time - num));
						GradientColorKey item2 = new GradientColorKey(GradientUtils.getNonblackAfter(list, gradientColorKey2.time).color, Mathf.Min(1f, gradientColorKey2.time + num));
						list.Add(item);
						list.Add(item2);
						list3.Add(new GradientAlphaKey(0f, Mathf.Max(0f, gradientColorKey2.time - num)));
						list3.Add(new GradientAlphaKey(0f, Mathf.Min(1f, gradientColorKey2.time + num)));
						list.Sort((GradientColorKey x, GradientColorKey y) => x.time.CompareTo(y.time));
						// Skips the second inserted key so it is not processed again.
						j++;
					}
				}
			}
			list2 = GradientUtils.combineAlphas(list2, list3);
			list.Sort((GradientColorKey x, GradientColorKey y) => x.time.CompareTo(y.time));
			list2.Sort((GradientAlphaKey x, GradientAlphaKey y) => x.time.CompareTo(y.time));
			Gradient gradient = new Gradient();
			gradient.SetKeys(list.ToArray(), list2.ToArray());
			HashSet<float> hashSet = new HashSet<float>();
			hashSet.Add(0f);
			hashSet.Add(1f);
			foreach (GradientColorKey gradientColorKey3 in list)
			{
				hashSet.Add(gradientColorKey3.time);
			}
			foreach (GradientAlphaKey gradientAlphaKey2 in list2)
			{
				hashSet.Add(gradientAlphaKey2.time);
			}
			List<float> list4 = new List<float>(hashSet);
			list4.Sort();
			List<GradientColorKey> list5 = new List<GradientColorKey>();
			List<GradientAlphaKey> list6 = new List<GradientAlphaKey>();
			foreach (float num2 in list4)
			{
				Color color2 = gradient.Evaluate(num2);
				// Alpha is premultiplied into the colour, and the largest channel becomes the new
				// alpha while the colour is scaled so that channel is 1. Example: (0.5,0.25,0) at
				// alpha 0.8 gives alpha 0.4 and colour (1,0.5,0).
				Color color3 = new Color(color2.r * color2.a, color2.g * color2.a, color2.b * color2.a);
				float num3 = Mathf.Max(new float[]
				{
					color3.r,
					color3.g,
					color3.b
				});
				float num4 = num3;
				// When the premultiplied colour is black, the raw colour keeps its hue and the
				// alpha becomes 0.
				if (num4 == 0f)
				{
					num3 = Mathf.Max(new float[]
					{
						color2.r,
						color2.g,
						color2.b
					});
					// A pure black sample keeps black, since there is no hue to scale up.
					if (num3 == 0f)
					{
						num3 = 1f;
					}
					list5.Add(new GradientColorKey(new Color(color2.r / num3, color2.g / num3, color2.b / num3, 1f), num2));
					list6.Add(new GradientAlphaKey(0f, num2));
				}
				else
				{
					Color color4 = new Color(color3.r / num4, color3.g / num4, color3.b / num4, 1f);
					list5.Add(new GradientColorKey(color4, num2));
					list6.Add(new GradientAlphaKey(num4, num2));
				}
			}
			// The tolerance is twice the split gap, so each pair of split keys is treated as close
			// enough to merge.
			GradientUtils.dedupeColorKeys(list5, num * 2f);
			GradientUtils.dedupeAlphaKeys(list6, num * 2f);
			gradient.SetKeys(list5.ToArray(), list6.ToArray());
			return gradient;
		}

		/// <summary>
		/// Multiplies each list's alphas by the other list's alpha at the same time; on equal times
		/// the later entry is kept.
		/// </summary>
		private static List<GradientAlphaKey> combineAlphas(List<GradientAlphaKey> a, List<GradientAlphaKey> b)
		{
			a.Sort((GradientAlphaKey x, GradientAlphaKey y) => x.time.CompareTo(y.time));
			b.Sort((GradientAlphaKey x, GradientAlphaKey y) => x.time.CompareTo(y.time));
			Gradient gradient = new Gradient();
			// The black colour keys are there only because SetKeys needs colour keys; only alpha
			// is read back.
			gradient.SetKeys(new GradientColorKey[]
			{
				new GradientColorKey(Color.black, 0f),
				new GradientColorKey(Color.black, 1f)
			}, a.ToArray());
			Gradient gradient2 = new Gradient();
			gradient2.SetKeys(new GradientColorKey[]
			{
				new GradientColorKey(Color.black, 0f),
				new GradientColorKey(Color.black, 1f)
			}, b.ToArray());
			List<GradientAlphaKey> list = new List<GradientAlphaKey>();
			foreach (GradientAlphaKey gradientAlphaKey in a)
			{
				float num = gradientAlphaKey.alpha * gradient2.Evaluate(gradientAlphaKey.time).a;
				list.Add(new GradientAlphaKey(num, gradientAlphaKey.time));
			}
			foreach (GradientAlphaKey gradientAlphaKey2 in b)
			{
				float num2 = gradientAlphaKey2.alpha * gradient.Evaluate(gradientAlphaKey2.time).a;
				list.Add(new GradientAlphaKey(num2, gradientAlphaKey2.time));
			}
			list.Sort((GradientAlphaKey x, GradientAlphaKey y) => x.time.CompareTo(y.time));
			for (int i = 0; i < list.Count - 1; i++)
			{
				if (list[i].time == list[i + 1].time)
				{
					list.RemoveAt(i);
					i--;
				}
			}
			return list;
		}

		/// <summary>
		/// Drops repeated colours at both ends, middle keys matching both neighbours, and
		/// same-colour keys closer than timeEpsilon.
		/// </summary>
		private static void dedupeColorKeys(List<GradientColorKey> keys, float timeEpsilon)
		{
			while (keys.Count > 1 && GradientUtils.approxEqual(keys[0].color, keys[1].color))
			{
				keys.RemoveAt(0);
			}
			while (keys.Count > 1 && GradientUtils.approxEqual(keys[keys.Count - 1].color, keys[keys.Count - 2].color))
			{
				keys.RemoveAt(keys.Count - 1);
			}
			for (int i = 1; i < keys.Count - 1; i++)
			{
				if (GradientUtils.approxEqual(keys[i - 1].color, keys[i].color) && GradientUtils.approxEqual(keys[i].color, keys[i + 1].color))
				{
					keys.RemoveAt(i);
					i--;
				}
			}
			for (int j = 0; j < keys.Count - 1; j++)
			{
				if (GradientUtils.approxEqual(keys[j].color, keys[j + 1].color) && Mathf.Abs(keys[j].time - keys[j + 1].time) < timeEpsilon)
				{
					keys.RemoveAt(j);
					j--;
				}
			}
		}

		/// <summary>
		/// Channels count as equal within 0.04; alpha is ignored.
		/// </summary>
		private static bool approxEqual(Color a, Color b)
		{
			return Mathf.Abs(a.r - b.r) < 0.04f && Mathf.Abs(a.g - b.g) < 0.04f && Mathf.Abs(a.b - b.b) < 0.04f;
		}

		private static void dedupeAlphaKeys(List<GradientAlphaKey> keys, float timeEpsilon)
		{
			while (keys.Count > 1 && keys[0].alpha == keys[1].alpha)
			{
				keys.RemoveAt(0);
			}
			while (keys.Count > 1 && keys[keys.Count - 1].alpha == keys[keys.Count - 2].alpha)
			{
				keys.RemoveAt(keys.Count - 1);
			}
			for (int i = 1; i < keys.Count - 1; i++)
			{
				// A middle key is dropped when linear interpolation between its neighbours comes
				// within 0.04 of its alpha.
				float a = Mathf.Lerp(keys[i - 1].alpha, keys[i + 1].alpha, Mathf.InverseLerp(keys[i - 1].time, keys[i + 1].time, keys[i].time));
				if (Mathf.Abs(a - keys[i].alpha) < 0.04f)
				{
					keys.RemoveAt(i);
					i--;
				}
			}
			for (int j = 0; j < keys.Count - 1; j++)
			{
				if (keys[j].alpha == keys[j + 1].alpha && Mathf.Abs(keys[j].time - keys[j + 1].time) < timeEpsilon)
				{
					keys.RemoveAt(j);
					j--;
				}
			}
		}

		/// <summary>
		/// Returns the last non-black key before time, or the first key when every key is black.
		/// </summary>
		private static GradientColorKey getNonblackBefore(List<GradientColorKey> colorKeys, float time)
		{
			GradientColorKey result = colorKeys[0];
			for (int i = 0; i < colorKeys.Count; i++)
			{
				if (result.color == Color.black)
				{
					result = colorKeys[i];
				}
				else if (!(colorKeys[i].color == Color.black))
				{
					if (colorKeys[i].time >= time)
					{
						return result;
					}
					result = colorKeys[i];
				}
			}
			return result;
		}

		/// <summary>
		/// Mirror of getNonblackBefore, scanning from the end for the first non-black key after
		/// time.
		/// </summary>
		private static GradientColorKey getNonblackAfter(List<GradientColorKey> colorKeys, float time)
		{
			GradientColorKey gradientColorKey = colorKeys.Last<GradientColorKey>();
			for (int i = colorKeys.Count - 1; i >= 0; i--)
			{
				if (gradientColorKey.color == Color.black)
				{
					gradientColorKey = colorKeys[i];
				}
				else if (!(colorKeys[i].color == Color.black))
				{
					if (colorKeys[i].time <= time)
					{
						return gradientColorKey;
					}
					gradientColorKey = colorKeys[i];
				}
			}
			return gradientColorKey;
		}
	}
}

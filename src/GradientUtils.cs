/*
 * Rewrites gradients for particle rendering. getNormalizedGradient folds a base color into the
 * keys according to the material's color mode and turns black color keys into transparency. It
 * then resamples the result so each color key has its brightest channel at 1, with the brightness
 * moved into alpha. combineAlphas, the dedupe helpers and the nonblack lookups are used only by
 * it, while rescaleAlphaTimes separately squeezes alpha key times into a range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace ValheimMod
{
	public class GradientUtils
	{
		/// <summary>
		/// Maps each alpha key time t from [0,1] to Lerp(minBound, maxBound, t) and leaves colors
		/// untouched. For example, bounds of 0.2 and 0.6 move a key at 0.5 to 0.4.
		/// </summary>
		public static void rescaleAlphaTimes(Gradient grad, float minBound, float maxBound)
		{
			GradientAlphaKey[] alphaKeys = grad.alphaKeys;
			GradientAlphaKey[] rescaledKeys = new GradientAlphaKey[alphaKeys.Length];
			for (int i = 0; i < alphaKeys.Length; i++)
			{
				rescaledKeys[i] = new GradientAlphaKey(alphaKeys[i].alpha, Mathf.Lerp(minBound, maxBound, alphaKeys[i].time));
			}
			grad.SetKeys(grad.colorKeys, rescaledKeys);
		}

		public static Gradient getNormalizedGradient(Material mat, Gradient grad, Color baseColor)
		{
			GradientColorKey[] colorKeys = grad.colorKeys;
			GradientAlphaKey[] alphaKeys = grad.alphaKeys;
			List<GradientColorKey> colorKeyList = new List<GradientColorKey>();
			List<GradientAlphaKey> alphaKeyList = new List<GradientAlphaKey>();
			StandardShaderUtils.ParticleColorMode particleColorMode = (mat != null) ? StandardShaderUtils.getColorMode(mat) : StandardShaderUtils.ParticleColorMode.Multiply;
			foreach (GradientColorKey gradientColorKey in colorKeys)
			{
				Color color = gradientColorKey.color;
				// For example, a key of (0.5, 1, 1) with base (1, 0.5, 0.5) becomes (0.5, 0.5,
				// 0.5) under Multiply. Subtractive computes 1 - (base - color) per channel, so
				// base 0.8 and key 0.3 give 0.5. Any other mode leaves the color as it is.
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
					color.r = 1f - (baseColor.r - color.r);
					color.g = 1f - (baseColor.g - color.g);
					color.b = 1f - (baseColor.b - color.b);
				}
				colorKeyList.Add(new GradientColorKey(color, gradientColorKey.time));
			}
			foreach (GradientAlphaKey gradientAlphaKey in alphaKeys)
			{
				alphaKeyList.Add(new GradientAlphaKey(gradientAlphaKey.alpha * baseColor.a, gradientAlphaKey.time));
			}
			// Builds a mask alpha curve that is 1 at non-black keys and 0 where a key was black.
			// Each black key is replaced by the nearest non-black color so blending never passes
			// through black. An interior black key becomes two keys, one splitGap to either side
			// of it.
			List<GradientAlphaKey> maskAlphaKeys = new List<GradientAlphaKey>();
			float splitGap = 0.0001f;
			// A single key is left alone, whatever its color.
			if (colorKeyList.Count > 1)
			{
				for (int j = 0; j < colorKeyList.Count; j++)
				{
					GradientColorKey key = colorKeyList[j];
					if (key.color != Color.black)
					{
						maskAlphaKeys.Add(new GradientAlphaKey(1f, key.time));
					}
					else if (j == 0)
					{
						colorKeyList.Remove(key);
						colorKeyList.Insert(0, new GradientColorKey(GradientUtils.getNonblackAfter(colorKeyList, key.time).color, key.time));
						maskAlphaKeys.Insert(0, new GradientAlphaKey(0f, key.time));
					}
					else if (j == colorKeyList.Count - 1)
					{
						colorKeyList.Remove(key);
						colorKeyList.Insert(j, new GradientColorKey(GradientUtils.getNonblackBefore(colorKeyList, key.time).color, key.time));
						maskAlphaKeys.Add(new GradientAlphaKey(0f, key.time));
					}
					else
					{
						colorKeyList.Remove(key);
						GradientColorKey keyBefore = new GradientColorKey(GradientUtils.getNonblackBefore(colorKeyList, key.time).color, Mathf.Max(0f, key.time - splitGap));
						GradientColorKey keyAfter = new GradientColorKey(GradientUtils.getNonblackAfter(colorKeyList, key.time).color, Mathf.Min(1f, key.time + splitGap));
						colorKeyList.Add(keyBefore);
						colorKeyList.Add(keyAfter);
						maskAlphaKeys.Add(new GradientAlphaKey(0f, Mathf.Max(0f, key.time - splitGap)));
						maskAlphaKeys.Add(new GradientAlphaKey(0f, Mathf.Min(1f, key.time + splitGap)));
						colorKeyList.Sort((GradientColorKey x, GradientColorKey y) => x.time.CompareTo(y.time));
						// The list grew by one key net, so this skip plus the loop's own increment
						// steps past the inserted pair.
						j++;
					}
				}
			}
			// Multiplies the base-color alpha curve by the mask curve.
			alphaKeyList = GradientUtils.combineAlphas(alphaKeyList, maskAlphaKeys);
			colorKeyList.Sort((GradientColorKey x, GradientColorKey y) => x.time.CompareTo(y.time));
			alphaKeyList.Sort((GradientAlphaKey x, GradientAlphaKey y) => x.time.CompareTo(y.time));
			Gradient gradient = new Gradient();
			gradient.SetKeys(colorKeyList.ToArray(), alphaKeyList.ToArray());
			HashSet<float> sampleTimeSet = new HashSet<float>();
			sampleTimeSet.Add(0f);
			sampleTimeSet.Add(1f);
			foreach (GradientColorKey colorKey in colorKeyList)
			{
				sampleTimeSet.Add(colorKey.time);
			}
			foreach (GradientAlphaKey alphaKey in alphaKeyList)
			{
				sampleTimeSet.Add(alphaKey.time);
			}
			List<float> sampleTimes = new List<float>(sampleTimeSet);
			sampleTimes.Sort();
			List<GradientColorKey> normalizedColorKeys = new List<GradientColorKey>();
			List<GradientAlphaKey> normalizedAlphaKeys = new List<GradientAlphaKey>();
			// Resamples at every key time plus 0 and 1. For example, a sample of (0.5, 0.25, 0)
			// with alpha 0.8 premultiplies to (0.4, 0.2, 0); its max of 0.4 gives color (1, 0.5,
			// 0) and alpha 0.4.
			foreach (float time in sampleTimes)
			{
				Color sample = gradient.Evaluate(time);
				Color premultiplied = new Color(sample.r * sample.a, sample.g * sample.a, sample.b * sample.a);
				float maxChannel = Mathf.Max(new float[]
				{
					premultiplied.r,
					premultiplied.g,
					premultiplied.b
				});
				// Reached when either alpha or every channel is 0. The hue is then taken from the
				// sample before premultiplying, and alpha is set to 0.
				if (maxChannel == 0f)
				{
					maxChannel = Mathf.Max(new float[]
					{
						sample.r,
						sample.g,
						sample.b
					});
					// A pure black sample keeps black, since there is no hue to scale up.
					if (maxChannel == 0f)
					{
						maxChannel = 1f;
					}
					normalizedColorKeys.Add(new GradientColorKey(new Color(sample.r / maxChannel, sample.g / maxChannel, sample.b / maxChannel, 1f), time));
					normalizedAlphaKeys.Add(new GradientAlphaKey(0f, time));
				}
				else
				{
					Color normalizedColor = new Color(premultiplied.r / maxChannel, premultiplied.g / maxChannel, premultiplied.b / maxChannel, 1f);
					normalizedColorKeys.Add(new GradientColorKey(normalizedColor, time));
					normalizedAlphaKeys.Add(new GradientAlphaKey(maxChannel, time));
				}
			}
			GradientUtils.dedupeColorKeys(normalizedColorKeys, splitGap * 2f);
			GradientUtils.dedupeAlphaKeys(normalizedAlphaKeys, splitGap * 2f);
			gradient.SetKeys(normalizedColorKeys.ToArray(), normalizedAlphaKeys.ToArray());
			return gradient;
		}

		/// <summary>
		/// Represents each alpha list as a gradient with only black colors so that
		/// Gradient.Evaluate can interpolate it. Each key of one list is then multiplied by the
		/// other curve at that key's time. Key times from both lists are kept, with one key per
		/// time.
		/// </summary>
		private static List<GradientAlphaKey> combineAlphas(List<GradientAlphaKey> a, List<GradientAlphaKey> b)
		{
			a.Sort((GradientAlphaKey x, GradientAlphaKey y) => x.time.CompareTo(y.time));
			b.Sort((GradientAlphaKey x, GradientAlphaKey y) => x.time.CompareTo(y.time));
			Gradient gradientA = new Gradient();
			gradientA.SetKeys(new GradientColorKey[]
			{
				new GradientColorKey(Color.black, 0f),
				new GradientColorKey(Color.black, 1f)
			}, a.ToArray());
			Gradient gradientB = new Gradient();
			gradientB.SetKeys(new GradientColorKey[]
			{
				new GradientColorKey(Color.black, 0f),
				new GradientColorKey(Color.black, 1f)
			}, b.ToArray());
			List<GradientAlphaKey> combined = new List<GradientAlphaKey>();
			foreach (GradientAlphaKey keyA in a)
			{
				float alpha = keyA.alpha * gradientB.Evaluate(keyA.time).a;
				combined.Add(new GradientAlphaKey(alpha, keyA.time));
			}
			foreach (GradientAlphaKey keyB in b)
			{
				float alpha = keyB.alpha * gradientA.Evaluate(keyB.time).a;
				combined.Add(new GradientAlphaKey(alpha, keyB.time));
			}
			combined.Sort((GradientAlphaKey x, GradientAlphaKey y) => x.time.CompareTo(y.time));
			// Removing index i and stepping back keeps comparing at the same position, so runs of
			// three or more equal times also collapse.
			for (int i = 0; i < combined.Count - 1; i++)
			{
				if (combined[i].time == combined[i + 1].time)
				{
					combined.RemoveAt(i);
					i--;
				}
			}
			return combined;
		}

		/// <summary>
		/// Trims leading and trailing keys that match their neighbour and drops interior keys that
		/// match both neighbours. It then drops any key that is near-equal in color to the next key
		/// and within timeEpsilon of it.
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
		/// Compares RGB only, with a tolerance of 0.04 per channel; alpha is ignored.
		/// </summary>
		private static bool approxEqual(Color a, Color b)
		{
			return Mathf.Abs(a.r - b.r) < 0.04f && Mathf.Abs(a.g - b.g) < 0.04f && Mathf.Abs(a.b - b.b) < 0.04f;
		}

		/// <summary>
		/// Unlike the color version, end keys must match exactly. An interior key is dropped when
		/// straight-line interpolation between its neighbours lands within 0.04 of it; for example,
		/// with keys (0, 0), (0.5, 0.51), (1, 1), interpolation gives 0.5 at time 0.5, so the
		/// middle key is removed.
		/// </summary>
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
				float interpolated = Mathf.Lerp(keys[i - 1].alpha, keys[i + 1].alpha, Mathf.InverseLerp(keys[i - 1].time, keys[i + 1].time, keys[i].time));
				if (Mathf.Abs(interpolated - keys[i].alpha) < 0.04f)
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
		/// Scans forward and returns the last non-black key earlier than time. If none is earlier,
		/// it returns the first non-black key, and if all keys are black, it returns the last key.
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
				else if (colorKeys[i].color != Color.black)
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
		/// Mirrors getNonblackBefore by scanning backward for the first non-black key later than
		/// time. It falls back to the last non-black key, or to the first key when all are black.
		/// </summary>
		private static GradientColorKey getNonblackAfter(List<GradientColorKey> colorKeys, float time)
		{
			GradientColorKey result = colorKeys.Last<GradientColorKey>();
			for (int i = colorKeys.Count - 1; i >= 0; i--)
			{
				if (result.color == Color.black)
				{
					result = colorKeys[i];
				}
				else if (colorKeys[i].color != Color.black)
				{
					if (colorKeys[i].time <= time)
					{
						return result;
					}
					result = colorKeys[i];
				}
			}
			return result;
		}
	}
}

using UnityEngine;

namespace ValheimMod
{
    /// <summary>
    /// Reads the modes that the Standard and Standard Particles shaders keep as floats on the
    /// material: _Mode for the rendering mode and _ColorMode for how particle colour mixes.
    /// </summary>
    public static class StandardShaderUtils
    {
        public enum BlendMode { Opaque, Cutout, Fade, Transparent }

        public enum ParticleColorMode { Multiply, Additive, Subtractive, Overlay, Color, Difference }

        public static BlendMode GetRenderMode(Material material)
        {
            return (BlendMode)Mathf.RoundToInt(material.GetFloat("_Mode"));
        }

        public static ParticleColorMode getColorMode(Material material)
        {
            return (ParticleColorMode)Mathf.RoundToInt(material.GetFloat("_ColorMode"));
        }
    }
}

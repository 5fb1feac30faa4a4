using UnityEngine;

namespace ValheimMod
{
    /// <summary>
    /// HDR colours as the colour picker shows them: a base colour and an intensity in stops, each
    /// stop doubling the brightness.
    /// </summary>
    public static class ColorUtils
    {
        /// <summary>
        /// Scales the colour's RGB by 2^intensity; alpha is kept. Intensity 0 leaves the colour as
        /// it is, 1 doubles it.
        /// </summary>
        public static Color applyIntensity(Color color, float intensity)
        {
            float factor = Mathf.Pow(2f, intensity);
            return new Color(color.r * factor, color.g * factor, color.b * factor, color.a);
        }

        /// <summary>
        /// The inverse of applyIntensity: a colour whose brightest channel is above 1 is split into
        /// a base colour with that channel at 1 and the intensity that scales it back.
        /// </summary>
        public static void DecomposeHdrColor(Color hdrColor, out Color32 baseColor, out float intensity)
        {
            float max = hdrColor.maxColorComponent;
            intensity = max > 1f ? Mathf.Log(max) / Mathf.Log(2f) : 0f;
            baseColor = applyIntensity(hdrColor, -intensity);
        }

        /// <summary>
        /// A readable copy of the texture, made by drawing it into a render texture and reading the
        /// pixels back, so the source need not be readable.
        /// </summary>
        public static Texture2D duplicateTexture(Texture2D source)
        {
            RenderTexture renderTexture = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Linear);
            Graphics.Blit(source, renderTexture);
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = renderTexture;
            Texture2D copy = new Texture2D(source.width, source.height);
            copy.ReadPixels(new Rect(0, 0, renderTexture.width, renderTexture.height), 0, 0);
            copy.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(renderTexture);
            return copy;
        }
    }
}

/*
 * Loads the mod's assets from one Unity AssetBundle embedded in the assembly as a manifest
 * resource, and also reads text and raw-pixel sprites straight from manifest resources. Every
 * bundle getter goes through GetAssetBundleFromResources, which loads the bundle on first use and
 * keeps it in a static dictionary. Each getter builds an in-bundle path from a folder prefix and
 * the name. Only prefab, ScriptableObject and material paths get an extension appended, so sprite,
 * mesh-container and texture names must carry their own.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.IO;
using System;
using System.Reflection;

namespace ValheimMod
{
    public static class AssetLoader
    {
        /// <summary>
        /// Keyed by the file-name suffix passed to GetAssetBundleFromResources; entries are never
        /// removed here, so each bundle stays loaded once added.
        /// </summary>
        private static Dictionary<string, AssetBundle> loadedBundles = new Dictionary<string, AssetBundle>();
        private static Dictionary<string, GameObject> cachedPrefabs = new Dictionary<string, GameObject>();

        private const string ResourcePathPrefix = "ValheimMod.Resources.";
        private const string AssetBundleName = "testitem";

        private const string PrefabPathPrefix = "Assets/CustomPrefabs/";
        private const string SpritePathPrefix = "Assets/CustomSprites/";
        private const string ScriptableObjectPathPrefix = "Assets/CustomScriptableObjects/";
        private const string MeshPathPrefix = "Assets/CustomModels/";
        private const string MaterialPathPrefix = "Assets/CustomMaterials/";
        private const string TexturePathPrefix = "Assets/CustomTextures/";

        public static GameObject GetPrefabFromAssetBundle(string prefabName)
        {
            // Only prefabs are cached per name. Whatever LoadAsset returns on the first call, null
            // included, is stored and returned on later calls without another lookup.
            if (!cachedPrefabs.ContainsKey(prefabName))
            {
                string prefabPath = PrefabPathPrefix + prefabName + ".prefab";
                AssetBundle assetBundle = GetAssetBundleFromResources(AssetBundleName);
                cachedPrefabs[prefabName] = assetBundle.LoadAsset<GameObject>(prefabPath);
            }

            return cachedPrefabs[prefabName];
        }

        public static Sprite GetSpriteFromAssetBundle(string spriteName)
        {
            string spritePath = SpritePathPrefix + spriteName;
            AssetBundle assetBundle = GetAssetBundleFromResources(AssetBundleName);
            return assetBundle.LoadAsset<Sprite>(spritePath);
        }

        public static Sprite GetSpriteFromAssetBundle(string resourceName, string spriteName)
        {
            AssetBundle assetBundle = GetAssetBundleFromResources(AssetBundleName);
            // LoadAssetWithSubAssets returns every Sprite inside one asset, such as the slices of
            // a sprite sheet, so the match below is on each slice's name.
            Sprite[] sprites = assetBundle.LoadAssetWithSubAssets<Sprite>(SpritePathPrefix + resourceName);
            foreach(Sprite s in sprites)
            {
                if (s.name.Equals(spriteName))
                {
                    return s;
                }
            }

            // Reached only when no name matched; logs each sprite name present so a wrong
            // spriteName can be compared against them.
            foreach (Sprite s in sprites)
            {
                Debug.Log("In bundle: " + s.name);
            }

            return null;
        }

        public static StatusEffect GetScriptableObject(string name)
        {
            string assetPath = ScriptableObjectPathPrefix + name + ".asset";
            AssetBundle assetBundle = GetAssetBundleFromResources(AssetBundleName);
            return assetBundle.LoadAsset<StatusEffect>(assetPath);
        }

        public static Mesh GetMesh(string containerName, string meshName)
        {
            string containerPath = MeshPathPrefix + containerName;
            AssetBundle assetBundle = GetAssetBundleFromResources(AssetBundleName);
            GameObject container = assetBundle.LoadAsset<GameObject>(containerPath);
            // Only direct children are checked, by exact name; a deeper descendant with that name
            // is not found and null is returned.
            foreach (Transform child in container.transform)
            {
                if (child.gameObject.name.Equals(meshName))
                {
                    return child.gameObject.GetComponent<MeshFilter>().mesh;
                }
            }

            return null;
        }

        public static Material GetMaterial(string materialName)
        {
            string path = MaterialPathPrefix + materialName + ".mat";
            AssetBundle assetBundle = GetAssetBundleFromResources(AssetBundleName);
            return assetBundle.LoadAsset<Material>(path);
        }

        public static Texture GetTexture(string textureName)
        {
            string path = TexturePathPrefix + textureName;
            AssetBundle assetBundle = GetAssetBundleFromResources(AssetBundleName);
            return assetBundle.LoadAsset<Texture>(path);
        }

        /// <summary>
        /// Reads an embedded resource from within the executing assembly as text,
        /// whose path is relative to the project default namespace.
        /// </summary>
        public static string ReadEmbeddedResource(string name)
        {
            // For example, name "a.txt" reads the resource "ValheimMod.Resources.a.txt".
            var assembly = Assembly.GetExecutingAssembly();
            string resourcePath = $"{ResourcePathPrefix}{name}";
            using (var stream = assembly.GetManifestResourceStream(resourcePath))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        private static AssetBundle GetAssetBundleFromResources(string fileName)
        {
            if (!loadedBundles.ContainsKey(fileName))
            {
                var execAssembly = Assembly.GetExecutingAssembly();
                // Single throws unless exactly one resource name ends with fileName, so that
                // suffix must be unique in the assembly.
                var resourceName = execAssembly.GetManifestResourceNames().Single(str => str.EndsWith(fileName));

                using (var stream = execAssembly.GetManifestResourceStream(resourceName))
                {
                    // The entry is added only after a successful load; if Single or LoadFromStream
                    // throws, nothing is cached and the next call tries again.
                    loadedBundles.Add(fileName, AssetBundle.LoadFromStream(stream));
                }
            }

            return loadedBundles[fileName];
        }

        public static Sprite LoadSprite(string path, Rect size, Vector2 pivot, int units = 100)
        {
            // Here path is the full manifest resource name; ResourcePathPrefix is not added.
            var execAssembly = Assembly.GetExecutingAssembly();

            using Stream stream = execAssembly.GetManifestResourceStream(path);
            // LoadRawTextureData takes raw ARGB32 pixels, 4 bytes each, sized to match, so a 64x64
            // rect needs 16384 bytes; PNG or other encoded data is not decoded. The final true
            // makes the texture linear.
            Texture2D texture = new Texture2D((int)size.width, (int)size.height, TextureFormat.ARGB32, false, true);
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                texture.LoadRawTextureData(ms.ToArray());
                // Apply uploads the pixels before Sprite.Create uses size as the texture rect and
                // units as pixels per world unit.
                texture.Apply();

                return Sprite.Create(texture, size, pivot, units);
            }
        }
    }
}

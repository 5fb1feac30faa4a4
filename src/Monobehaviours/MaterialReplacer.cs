using System.Collections.Generic;
using UnityEngine;

namespace ValheimMod.Monobehaviours
{
    public class MaterialReplacer : MonoBehaviour
    {
        public string materialName = "";

        /* In the custom asset bundles, unity can break the references to materials and textures.  So instead we assign names
         * and then go look for them later. */
        private static Dictionary<string, Material> materials = new Dictionary<string, Material>();

        /// <summary>
        /// A name with no registered material leaves the renderer's current material in place and
        /// only logs.
        /// </summary>
        private void Awake()
        {
            var renderer = this.GetComponent<Renderer>();
            if(materials.TryGetValue(this.materialName, out var newMaterial))
            {
                renderer.sharedMaterial = newMaterial;
            }
            else
            {
                UnityEngine.Debug.Log($"Couldn't find material with name {materialName} in mapping {materials}");
            }
        }

        /// <summary>
        /// Materials sharing a name overwrite each other; the last registered wins.
        /// </summary>
        public static void RegisterMaterial(Material mat)
        {
            materials[mat.name] = mat;
        }

        public static void RegisterMaterials()
        {
            var allMaterials = Resources.FindObjectsOfTypeAll<Material>();
            foreach(var mat in allMaterials)
            {
                RegisterMaterial(mat);
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unregistered name, unlike Awake, which tolerates a
        /// miss.
        /// </summary>
        public static Material getMaterial(string name)
        {
            return materials[name];
        }
    }
}

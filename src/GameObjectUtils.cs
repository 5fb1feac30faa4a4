/*
 * Copies Unity components and transform chains by reflection. CopyComponent finds or adds a
 * component of the original's runtime type on the destination and passes both to CopyFields, which
 * copies public instance fields and writable properties. CopyParticleSystem builds on this to copy
 * the system, then its renderer, then each module. copyGameObjectChain rebuilds the parent chain
 * between a root and a leaf as empty GameObjects that carry only names, layers and local
 * transforms.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimMod
{
	internal class GameObjectUtils
	{
		/// <summary>
		/// The renderer is copied separately because the particle materials live on it. Each module
		/// is a struct that forwards writes to its owning system, so CopyFields writing into the
		/// copy's module value changes the new system itself.
		/// </summary>
		public static ParticleSystem CopyParticleSystem(ParticleSystem original, GameObject destination)
		{
			ParticleSystem particleSystem = GameObjectUtils.CopyComponent<ParticleSystem>(original, destination);
			GameObjectUtils.CopyComponent<ParticleSystemRenderer>(original.gameObject.GetComponent<ParticleSystemRenderer>(), destination);
			GameObjectUtils.CopyFields<ParticleSystem.MainModule>(original.main, particleSystem.main);
			GameObjectUtils.CopyFields<ParticleSystem.EmissionModule>(original.emission, particleSystem.emission);
			GameObjectUtils.CopyFields<ParticleSystem.ShapeModule>(original.shape, particleSystem.shape);
			GameObjectUtils.CopyFields<ParticleSystem.VelocityOverLifetimeModule>(original.velocityOverLifetime, particleSystem.velocityOverLifetime);
			GameObjectUtils.CopyFields<ParticleSystem.LimitVelocityOverLifetimeModule>(original.limitVelocityOverLifetime, particleSystem.limitVelocityOverLifetime);
			GameObjectUtils.CopyFields<ParticleSystem.InheritVelocityModule>(original.inheritVelocity, particleSystem.inheritVelocity);
			GameObjectUtils.CopyFields<ParticleSystem.ForceOverLifetimeModule>(original.forceOverLifetime, particleSystem.forceOverLifetime);
			GameObjectUtils.CopyFields<ParticleSystem.ColorOverLifetimeModule>(original.colorOverLifetime, particleSystem.colorOverLifetime);
			GameObjectUtils.CopyFields<ParticleSystem.ColorBySpeedModule>(original.colorBySpeed, particleSystem.colorBySpeed);
			GameObjectUtils.CopyFields<ParticleSystem.SizeOverLifetimeModule>(original.sizeOverLifetime, particleSystem.sizeOverLifetime);
			GameObjectUtils.CopyFields<ParticleSystem.SizeBySpeedModule>(original.sizeBySpeed, particleSystem.sizeBySpeed);
			GameObjectUtils.CopyFields<ParticleSystem.RotationOverLifetimeModule>(original.rotationOverLifetime, particleSystem.rotationOverLifetime);
			GameObjectUtils.CopyFields<ParticleSystem.RotationBySpeedModule>(original.rotationBySpeed, particleSystem.rotationBySpeed);
			GameObjectUtils.CopyFields<ParticleSystem.ExternalForcesModule>(original.externalForces, particleSystem.externalForces);
			GameObjectUtils.CopyFields<ParticleSystem.NoiseModule>(original.noise, particleSystem.noise);
			GameObjectUtils.CopyFields<ParticleSystem.CollisionModule>(original.collision, particleSystem.collision);
			GameObjectUtils.CopyFields<ParticleSystem.TriggerModule>(original.trigger, particleSystem.trigger);
			GameObjectUtils.CopyFields<ParticleSystem.TextureSheetAnimationModule>(original.textureSheetAnimation, particleSystem.textureSheetAnimation);
			GameObjectUtils.CopyFields<ParticleSystem.LightsModule>(original.lights, particleSystem.lights);
			GameObjectUtils.CopyFields<ParticleSystem.TrailModule>(original.trails, particleSystem.trails);
			GameObjectUtils.CopyFields<ParticleSystem.CustomDataModule>(original.customData, particleSystem.customData);
			return particleSystem;
		}

		/// <summary>
		/// Uses the runtime type rather than T, so a subclass keeps its own fields. An existing
		/// component of that type is reused instead of duplicated, and Unity's bool check treats a
		/// destroyed component as missing.
		/// </summary>
		public static T CopyComponent<T>(T original, GameObject destination) where T : Component
		{
			System.Type type = original.GetType();
			T copy = destination.GetComponent(type) as T;
			if (!copy)
			{
				copy = destination.AddComponent(type) as T;
			}
			GameObjectUtils.CopyFields<T>(original, copy);
			return copy;
		}

		/// <summary>
		/// Copies the public instance fields and the public writable properties of the runtime
		/// type. name, material and materials are skipped in the main pass. material and materials
		/// are then set from the original's sharedMaterial and sharedMaterials, because reading
		/// Renderer.material or materials creates a per-renderer copy of the material.
		/// </summary>
		public static void CopyFields<T>(T original, T dst)
		{
			System.Type type = original.GetType();
			FieldInfo[] fields = type.GetFields();
			foreach (FieldInfo fieldInfo in fields)
			{
				if (!fieldInfo.IsStatic)
				{
					fieldInfo.SetValue(dst, fieldInfo.GetValue(original));
				}
			}
			PropertyInfo[] properties = type.GetProperties();
			Dictionary<string, PropertyInfo> propertiesByName = new Dictionary<string, PropertyInfo>();
			foreach (PropertyInfo propertyInfo in properties)
			{
				// Every property is indexed here, including ones not copied, so the material
				// lookups below can find them.
				propertiesByName[propertyInfo.Name] = propertyInfo;
				if (propertyInfo.CanWrite && propertyInfo.Name != "name" && propertyInfo.Name != "material" && propertyInfo.Name != "materials")
				{
					propertyInfo.SetValue(dst, propertyInfo.GetValue(original, null), null);
				}
			}
			if (propertiesByName.ContainsKey("material") && propertiesByName.ContainsKey("sharedMaterial"))
			{
				Debug.Log("Setting material property");
				propertiesByName["material"].SetValue(dst, propertiesByName["sharedMaterial"].GetValue(original, null), null);
			}
			if (propertiesByName.ContainsKey("materials") && propertiesByName.ContainsKey("sharedMaterials"))
			{
				Debug.Log("Setting materials property");
				propertiesByName["materials"].SetValue(dst, propertiesByName["sharedMaterials"].GetValue(original, null), null);
			}
		}

		/// <summary>
		/// Returns a copy of leaf whose ancestors, up to but not including root, are rebuilt as new
		/// empty objects. The topmost new object stands in for root and sits at identity under
		/// attachTo, or under root when attachTo is null. For example, with R &gt; A &gt; B, the
		/// result is B' under A' under an unnamed P, and P is placed under R, so B' keeps B's pose
		/// relative to R.
		/// </summary>
		public static GameObject copyGameObjectChain(GameObject root, GameObject leaf, GameObject attachTo = null)
		{
			// When root equals leaf there is no chain to copy, so an identity child of root is
			// returned instead.
			if (root == leaf)
			{
				GameObject identityChild = new GameObject();
				identityChild.transform.parent = root.transform;
				identityChild.transform.localPosition = default(Vector3);
				identityChild.transform.localRotation = Quaternion.identity;
				identityChild.transform.localScale = new Vector3(1f, 1f, 1f);
				identityChild.layer = leaf.layer;
				return identityChild;
			}
			string leafName = leaf.name;
			GameObject leafCopy = new GameObject(leaf.name);
			GameObject currentCopy = leafCopy;
			GameObject parentCopy = new GameObject();
			currentCopy.transform.parent = parentCopy.transform;
			currentCopy.layer = leaf.layer;
			currentCopy.transform.localPosition = leaf.transform.localPosition;
			currentCopy.transform.localRotation = leaf.transform.localRotation;
			currentCopy.transform.localScale = leaf.transform.localScale;
			// Each step names and poses the previously made parent after the next ancestor, then
			// creates a fresh unnamed parent above it.
			while (leaf.transform.parent != null && leaf.transform.parent.gameObject != root)
			{
				leaf = leaf.transform.parent.gameObject;
				currentCopy = parentCopy;
				parentCopy = new GameObject();
				currentCopy.name = leaf.name;
				currentCopy.layer = leaf.layer;
				currentCopy.transform.parent = parentCopy.transform;
				currentCopy.transform.localPosition = leaf.transform.localPosition;
				currentCopy.transform.localRotation = leaf.transform.localRotation;
				currentCopy.transform.localScale = leaf.transform.localScale;
			}
			// A null parent means the walk passed the scene root without meeting root.
			if (leaf.transform.parent == null)
			{
				throw new System.Exception("Leaf " + leafName + " doesn't have " + root.name + " in its hierarchy");
			}
			parentCopy.transform.parent = (attachTo ?? root).transform;
			parentCopy.layer = (attachTo ?? root).layer;
			parentCopy.transform.localPosition = default(Vector3);
			parentCopy.transform.localRotation = Quaternion.identity;
			parentCopy.transform.localScale = new Vector3(1f, 1f, 1f);
			return leafCopy;
		}
	}
}

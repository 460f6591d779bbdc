/*
 * Adds a skin's extra objects to a character model and takes them away again. SkinDefApply has the
 * shape of a hook on SkinDef.Apply, with orig as the game's own Apply. After orig runs, a
 * registered skin that has modifications under its name token gets each modification's prefab
 * copied under a named bone of the model. A modification that affects the base model also has the
 * copy's transforms spliced into the base renderers' bone arrays, and it can carry a DynamicBone
 * with colliders on model bones. Everything added is recorded per model, so a later apply of a
 * different skin removes it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace RuneFoxMods.DynamicSkins
{
	/// <summary>
	/// A prefab from the bundle that a skin hangs on a bone of its model. When it affects the base
	/// model, its bones are spliced into the model's renderers at boneIndex.
	/// </summary>
	public class Modification
	{
		/// <summary>
		/// Null when the bundle holds no asset at prefabPath; Instantiate then throws inside
		/// AddModifications, and SkinDefApply catches and logs it.
		/// </summary>
		internal readonly GameObject prefab;
		/// <summary>
		/// Matched against every transform under the model in depth-first order, and the first hit
		/// wins; with no hit the copy gets no parent inside the model.
		/// </summary>
		internal readonly string boneName;
		/// <summary>
		/// Position in each base renderer's bones array where the copy's transforms go, so it must
		/// lie between 0 and the array length or InsertRange throws. With Commando's 84 bones and
		/// index 70, the scarf becomes bones[70] and the old bones[70] moves to 71.
		/// </summary>
		internal readonly int boneIndex;
		/// <summary>
		/// When false, the copy only hangs on the bone and no renderer's bones change.
		/// </summary>
		internal readonly bool affectsBaseModel;
		/// <summary>
		/// Not set by the constructor; null means the copy gets no DynamicBone.
		/// </summary>
		public DynamicBoneData dynamicBoneData;

		public Modification(string prefabPath, string boneName, string bodyName, string skinNameToken, int boneIndex, bool affectsBaseModel, AssetBundle assetBundle)
		{
			prefab = assetBundle.LoadAsset<GameObject>(prefabPath);
			this.boneName = boneName;
			this.boneIndex = boneIndex;
			this.affectsBaseModel = affectsBaseModel;
		}
	}

	/// <summary>
	/// The values of the DynamicBone added to a modification's instance, in DynamicBone's field
	/// order. The root and the exclusions are bone names in the instance.
	/// </summary>
	public class DynamicBoneData
	{
		/// <summary>
		/// Looked up inside the copy, the copy itself included, not in the model; no match leaves
		/// m_Root null.
		/// </summary>
		internal readonly string rootName;
		internal readonly float damping;
		internal readonly AnimationCurve dampingDistrib;
		internal readonly float elasticity;
		internal readonly AnimationCurve elasticityDistrib;
		internal readonly float stiffness;
		internal readonly AnimationCurve stiffnessDistrib;
		internal readonly float inert;
		internal readonly AnimationCurve inertDistrib;
		internal readonly float radius;
		internal readonly AnimationCurve radiusDistrib;
		internal readonly float endLength;
		internal readonly Vector3 endOffset;
		internal readonly Vector3 gravity;
		internal readonly Vector3 force;
		internal readonly List<DynamicBoneColliderData> colliders;
		/// <summary>
		/// Each name becomes the first transform of that name in the copy, or a null entry when
		/// none matches.
		/// </summary>
		internal readonly List<string> exclusions;
		internal readonly DynamicBone.FreezeAxis freezeAxis;

		public DynamicBoneData(string rootName, float damping, AnimationCurve dampingDistrib, float elasticity, AnimationCurve elasticityDistrib, float stiffness, AnimationCurve stiffnessDistrib, float inert, AnimationCurve inertDistrib, float radius, AnimationCurve radiusDistrib, float endLength, Vector3 endOffset, Vector3 gravity, Vector3 force, List<DynamicBoneColliderData> colliders, List<string> exclusions, DynamicBone.FreezeAxis freezeAxis)
		{
			this.rootName = rootName;
			this.damping = damping;
			this.dampingDistrib = dampingDistrib;
			this.elasticity = elasticity;
			this.elasticityDistrib = elasticityDistrib;
			this.stiffness = stiffness;
			this.stiffnessDistrib = stiffnessDistrib;
			this.inert = inert;
			this.inertDistrib = inertDistrib;
			this.radius = radius;
			this.radiusDistrib = radiusDistrib;
			this.endLength = endLength;
			this.endOffset = endOffset;
			this.gravity = gravity;
			this.force = force;
			this.colliders = colliders;
			this.exclusions = exclusions;
			this.freezeAxis = freezeAxis;
		}
	}

	/// <summary>
	/// A DynamicBoneCollider to add on the model's bone of this name.
	/// </summary>
	public class DynamicBoneColliderData
	{
		/// <summary>
		/// Searched in the whole model, not the copy; a name with no match makes AddDynamicBone
		/// throw when it reads gameObject.
		/// </summary>
		internal readonly string boneName;
		internal readonly DynamicBoneColliderBase.Direction direction;
		internal readonly Vector3 center;
		internal readonly DynamicBoneColliderBase.Bound bound;
		internal readonly float radius;
		internal readonly float height;

		public DynamicBoneColliderData(string boneName, DynamicBoneColliderBase.Direction direction, Vector3 center, DynamicBoneColliderBase.Bound bound, float radius, float height)
		{
			this.boneName = boneName;
			this.direction = direction;
			this.center = center;
			this.bound = bound;
			this.radius = radius;
			this.height = height;
		}
	}

	/// <summary>
	/// Adds a skin's modifications to a model when the skin is applied, and takes them away when
	/// another skin is applied to that model.
	/// </summary>
	public class DynamicSkinManager
	{
		/// <summary>
		/// Must be set before any apply can fail, because the catch block writes to it.
		/// </summary>
		public ManualLogSource InstanceLogger;

		/// <summary>
		/// Matched by reference, so another SkinDef that shares a registered skin's name token gets
		/// no modifications.
		/// </summary>
		private readonly List<SkinDef> skinDefs = new List<SkinDef>();
		// Each skin name token's modifications, in index order.
		private readonly Dictionary<string, List<KeyValuePair<int, Modification>>> modificationsByToken = new Dictionary<string, List<KeyValuePair<int, Modification>>>();
		/// <summary>
		/// At most one entry per model. While an entry exists nothing more is added, which is what
		/// keeps a second apply of the same skin from hanging a second copy.
		/// </summary>
		private readonly Dictionary<GameObject, AppliedModifications> appliedByModel = new Dictionary<GameObject, AppliedModifications>();

		// What one skin added to one model: the objects to destroy and the bones spliced into its renderers.
		private class AppliedModifications
		{
			public SkinDef skinDef;
			public readonly List<UnityEngine.Object> added = new List<UnityEngine.Object>();
			/// <summary>
			/// Every transform of every base-affecting copy, kept so that removal can filter them
			/// back out of the renderers by reference.
			/// </summary>
			public readonly List<Transform> bones = new List<Transform>();
		}

		public void AddSkinDef(SkinDef skinDef)
		{
			skinDefs.Add(skinDef);
		}

		public void AddModification(string skinNameToken, int index, Modification modification)
		{
			if (!modificationsByToken.TryGetValue(skinNameToken, out List<KeyValuePair<int, Modification>> modifications))
			{
				modifications = new List<KeyValuePair<int, Modification>>();
				modificationsByToken[skinNameToken] = modifications;
			}
			// Keeps the list sorted by index, with equal indices in the order they were added.
			// Keys [0,2,2] plus a new 2: the last key ≤2 is at 2, so it goes in at 3. A new 1 goes
			// in at 1. An empty list gives -1+1 = 0.
			modifications.Insert(modifications.FindLastIndex(entry => entry.Key <= index) + 1, new KeyValuePair<int, Modification>(index, modification));
		}

		public void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject modelObject)
		{
			// The skin's own materials, meshes and activations go on first. An exception from orig
			// is not caught here.
			orig(self, modelObject);
			try
			{
				// Reapplying the skin that is already on keeps its entry, and the check below then
				// skips adding.
				if (appliedByModel.TryGetValue(modelObject, out AppliedModifications applied) && applied.skinDef != self)
				{
					RemoveModifications(modelObject, applied);
				}
				// Removal above deletes the entry, so the new skin can add its own. A skin that is
				// not registered, or has no modifications, leaves the model with no entry.
				if (!appliedByModel.ContainsKey(modelObject) && skinDefs.Contains(self) && modificationsByToken.TryGetValue(self.nameToken, out List<KeyValuePair<int, Modification>> modifications))
				{
					AddModifications(modelObject, self, modifications);
				}
			}
			catch (Exception e)
			{
				// The entry made before the failure stays, so the next different skin still
				// removes what was added. Reapplying the same skin does not retry.
				InstanceLogger.LogWarning("Failed to apply the dynamic skin modifications of \"" + self.name + "\" to \"" + modelObject.name + "\"");
				InstanceLogger.LogError(e);
			}
		}

		private void AddModifications(GameObject modelObject, SkinDef skinDef, List<KeyValuePair<int, Modification>> modifications)
		{
			// The model is remembered first, so whatever is added before a failure is still taken back.
			AppliedModifications applied = new AppliedModifications { skinDef = skinDef };
			appliedByModel[modelObject] = applied;
			// Index order, as AddModification sorted it.
			foreach (Modification modification in modifications.Select(entry => entry.Value))
			{
				GameObject instance = UnityEngine.Object.Instantiate(modification.prefab, FindBone(modelObject, modification.boneName));
				// Unity names a copy with a "(Clone)" suffix; restoring the prefab's name lets
				// bones inside it, such as ScarfBase, be found by their own names.
				instance.name = modification.prefab.name;
				applied.added.Add(instance);
				if (modification.affectsBaseModel)
				{
					// The copy's own transform comes first, so the whole hierarchy is inserted as
					// one block in depth-first order.
					Transform[] instanceBones = instance.GetComponentsInChildren<Transform>(true);
					applied.bones.AddRange(instanceBones);
					foreach (SkinnedMeshRenderer renderer in BaseModelRenderers(modelObject))
					{
						// The bones array is copied, edited and assigned back, because Unity
						// applies a change only when the property is set.
						List<Transform> bones = renderer.bones.ToList();
						bones.InsertRange(modification.boneIndex, instanceBones);
						renderer.bones = bones.ToArray();
					}
				}
				if (modification.dynamicBoneData != null)
				{
					// Runs after the copy is parented, so its collider bones are looked up in the
					// finished model.
					AddDynamicBone(modelObject, instance, modification.dynamicBoneData, applied);
				}
			}
		}

		private static void AddDynamicBone(GameObject modelObject, GameObject instance, DynamicBoneData data, AppliedModifications applied)
		{
			DynamicBone dynamicBone = instance.AddComponent<DynamicBone>();
			dynamicBone.m_Root = FindBone(instance, data.rootName);
			dynamicBone.m_Damping = data.damping;
			dynamicBone.m_DampingDistrib = data.dampingDistrib;
			dynamicBone.m_Elasticity = data.elasticity;
			dynamicBone.m_ElasticityDistrib = data.elasticityDistrib;
			dynamicBone.m_Stiffness = data.stiffness;
			dynamicBone.m_StiffnessDistrib = data.stiffnessDistrib;
			dynamicBone.m_Inert = data.inert;
			dynamicBone.m_InertDistrib = data.inertDistrib;
			dynamicBone.m_Radius = data.radius;
			dynamicBone.m_RadiusDistrib = data.radiusDistrib;
			dynamicBone.m_EndLength = data.endLength;
			dynamicBone.m_EndOffset = data.endOffset;
			dynamicBone.m_Gravity = data.gravity;
			dynamicBone.m_Force = data.force;
			dynamicBone.m_Exclusions = data.exclusions.Select(boneName => FindBone(instance, boneName)).ToList();
			dynamicBone.m_FreezeAxis = data.freezeAxis;
			dynamicBone.m_Colliders = new List<DynamicBoneColliderBase>();
			foreach (DynamicBoneColliderData colliderData in data.colliders)
			{
				// Colliders sit on model bones, not on the copy. Listing them in added lets
				// removal destroy them while the bones stay.
				DynamicBoneCollider collider = FindBone(modelObject, colliderData.boneName).gameObject.AddComponent<DynamicBoneCollider>();
				applied.added.Add(collider);
				collider.m_Direction = colliderData.direction;
				collider.m_Center = colliderData.center;
				collider.m_Bound = colliderData.bound;
				collider.m_Radius = colliderData.radius;
				collider.m_Height = colliderData.height;
				dynamicBone.m_Colliders.Add(collider);
			}
		}

		private void RemoveModifications(GameObject modelObject, AppliedModifications applied)
		{
			foreach (SkinnedMeshRenderer renderer in BaseModelRenderers(modelObject))
			{
				// Every spliced transform is dropped wherever it now sits, which gives back the
				// earlier order; Commando's 85 bones become 84 again.
				renderer.bones = renderer.bones.Where(bone => !applied.bones.Contains(bone)).ToArray();
			}
			foreach (UnityEngine.Object added in applied.added)
			{
				// Destroying a copy also takes its DynamicBone with it; colliders are destroyed
				// one by one.
				UnityEngine.Object.Destroy(added);
			}
			appliedByModel.Remove(modelObject);
		}

		// The base model's renderers are the ones directly under the model.
		private static IEnumerable<SkinnedMeshRenderer> BaseModelRenderers(GameObject modelObject)
		{
			// Renderers nested inside a hung copy sit lower than this, so their bone arrays are
			// never spliced.
			return modelObject.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(renderer => renderer.transform.parent == modelObject.transform);
		}

		private static Transform FindBone(GameObject root, string boneName)
		{
			// Includes root itself; null when no transform has that name.
			return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(bone => bone.name == boneName);
		}
	}
}

// Stand-in for the game's assembly (RoR2, and the DynamicBone components it ships): the skin,
// body catalog and language behaviour this project relies on, with only the members it calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
	public class SkinDef : ScriptableObject
	{
		public struct GameObjectActivation
		{
			public GameObject gameObject;
			public bool shouldActivate;
		}

		public struct MeshReplacement
		{
			public Renderer renderer;
			public Mesh mesh;
		}

		public struct MinionSkinReplacement
		{
		}

		public struct ProjectileGhostReplacement
		{
		}

		public Sprite icon;
		public string nameToken;
		public GameObject rootObject;
		public SkinDef[] baseSkins;
		public UnlockableDef unlockableDef;
		public GameObjectActivation[] gameObjectActivations;
		public CharacterModel.RendererInfo[] rendererInfos;
		public MeshReplacement[] meshReplacements;
		public MinionSkinReplacement[] minionSkinReplacements;
		public ProjectileGhostReplacement[] projectileGhostReplacements;

		// The baked skin: the arrays as they were when it was baked. Apply reads only these.
		private bool baked;
		private GameObjectActivation[] bakedActivations;
		private CharacterModel.RendererInfo[] bakedRendererInfos;
		private MeshReplacement[] bakedMeshReplacements;

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void Awake()
		{
			Bake();
		}

		private void Bake()
		{
			baked = true;
			bakedActivations = gameObjectActivations ?? Array.Empty<GameObjectActivation>();
			bakedRendererInfos = rendererInfos ?? Array.Empty<CharacterModel.RendererInfo>();
			bakedMeshReplacements = meshReplacements ?? Array.Empty<MeshReplacement>();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Apply(GameObject modelObject)
		{
			if (!baked)
			{
				Bake();
			}
			foreach (CharacterModel.RendererInfo rendererInfo in bakedRendererInfos)
			{
				rendererInfo.renderer.sharedMaterial = rendererInfo.defaultMaterial;
				rendererInfo.renderer.shadowCastingMode = rendererInfo.defaultShadowCastingMode;
			}
			foreach (MeshReplacement meshReplacement in bakedMeshReplacements)
			{
				((SkinnedMeshRenderer)meshReplacement.renderer).sharedMesh = meshReplacement.mesh;
			}
			foreach (GameObjectActivation activation in bakedActivations)
			{
				activation.gameObject.SetActive(activation.shouldActivate);
			}
		}
	}

	public class CharacterModel
	{
		public struct RendererInfo
		{
			public Material defaultMaterial;
			public ShadowCastingMode defaultShadowCastingMode;
			public bool ignoreOverlays;
			public Renderer renderer;
		}
	}

	public class UnlockableDef : ScriptableObject
	{
	}

	public class ModelLocator : MonoBehaviour
	{
		public Transform modelTransform;
	}

	public class ModelSkinController : MonoBehaviour
	{
		public SkinDef[] skins;
	}

	public enum BodyIndex
	{
		None = -1
	}

	public class ResourceAvailability
	{
		private bool available;
		private Action onAvailable;

		public void CallWhenAvailable(Action callback)
		{
			if (available)
			{
				callback();
			}
			else
			{
				onAvailable += callback;
			}
		}

		public void MakeAvailable()
		{
			available = true;
			Action callbacks = onAvailable;
			onAvailable = null;
			callbacks?.Invoke();
		}
	}

	public static class BodyCatalog
	{
		public static ResourceAvailability availability = new ResourceAvailability();
		public static SkinDef[][] skins = new SkinDef[0][];
		private static GameObject[] bodyPrefabs = new GameObject[0];

		// The game fills the catalog once, taking each body's skins from its model.
		public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
		{
			bodyPrefabs = newBodyPrefabs;
			skins = bodyPrefabs.Select(body => body.GetComponent<ModelLocator>()?.modelTransform?.GetComponent<ModelSkinController>()?.skins ?? new SkinDef[0]).ToArray();
		}

		public static GameObject FindBodyPrefab(string bodyName)
		{
			return bodyPrefabs.FirstOrDefault(body => body.name == bodyName);
		}

		public static BodyIndex FindBodyIndex(GameObject bodyPrefab)
		{
			return (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
		}
	}

	public class Language
	{
		private readonly Dictionary<string, string> stringsByToken = new Dictionary<string, string>();

		// Loading starts the table anew; the game's own string files are not part of this stand-in.
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void LoadStrings()
		{
			stringsByToken.Clear();
		}

		public void SetStringByToken(string token, string localizedString)
		{
			stringsByToken[token] = localizedString;
		}

		public string GetString(string token)
		{
			return stringsByToken.TryGetValue(token, out string localizedString) ? localizedString : token;
		}
	}
}

/// <summary>
/// Holds only the settings; the component the game ships also simulates the bones each frame, which
/// this stub never does.
/// </summary>
public class DynamicBone : MonoBehaviour
{
	public enum FreezeAxis
	{
		None,
		X,
		Y,
		Z
	}

	public Transform m_Root;
	public float m_Damping;
	public AnimationCurve m_DampingDistrib;
	public float m_Elasticity;
	public AnimationCurve m_ElasticityDistrib;
	public float m_Stiffness;
	public AnimationCurve m_StiffnessDistrib;
	public float m_Inert;
	public AnimationCurve m_InertDistrib;
	public float m_Radius;
	public AnimationCurve m_RadiusDistrib;
	public float m_EndLength;
	public Vector3 m_EndOffset;
	public Vector3 m_Gravity;
	public Vector3 m_Force;
	public List<DynamicBoneColliderBase> m_Colliders;
	public List<Transform> m_Exclusions;
	public FreezeAxis m_FreezeAxis;
}

public class DynamicBoneColliderBase : MonoBehaviour
{
	public enum Direction
	{
		X,
		Y,
		Z
	}

	public enum Bound
	{
		Outside,
		Inside
	}

	public Direction m_Direction;
	public Vector3 m_Center;
	public Bound m_Bound;
}

public class DynamicBoneCollider : DynamicBoneColliderBase
{
	public float m_Radius;
	public float m_Height;
}

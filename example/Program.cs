using System;
using System.Linq;
using System.Reflection;
using ChristmasPack;
using RoR2;
using UnityEngine;

namespace Example
{
	/// <summary>
	/// Plays the host's part: BepInEx and Unity load and start the plugin, and the game fills its
	/// body catalog and loads its language. Then it applies the new skins and prints what they did.
	/// </summary>
	public static class Program
	{
		public static void Main()
		{
			Language language = Boot();
			foreach (string bodyName in new[] { "Bandit2Body", "MageBody", "CommandoBody" })
			{
				GameObject body = BodyCatalog.FindBodyPrefab(bodyName);
				SkinDef[] skins = BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)];
				Console.WriteLine(bodyName + " skins: " + string.Join(", ", skins.Select(skin => language.GetString(skin.nameToken))));
				GameObject model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
				skins.Last().Apply(model);
				Console.WriteLine("After applying " + language.GetString(skins.Last().nameToken) + ":");
				Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
				for (int i = 0; i < renderers.Length; i++)
				{
					Material material = renderers[i].sharedMaterial;
					string materialText = material ? material.name + " on " + material.shader.name : "no material";
					Mesh mesh = ((SkinnedMeshRenderer)renderers[i]).sharedMesh;
					Console.WriteLine("  renderer " + i + ": " + materialText + ", mesh " + (mesh ? mesh.name : "none") + ", shadows " + renderers[i].shadowCastingMode + ", active " + renderers[i].gameObject.activeSelf);
				}
				if (bodyName == "CommandoBody")
				{
					PrintScarf(model);
					skins[0].Apply(model);
					Console.WriteLine("After applying the default skin:");
					PrintScarf(model);
				}
			}
		}

		private static void PrintScarf(GameObject model)
		{
			Transform scarf = FindBone(model, "ScarfBase");
			Console.WriteLine("  scarf: " + (scarf ? scarf.name + " under " + scarf.parent.name : "none"));
			DynamicBone dynamicBone = scarf ? scarf.GetComponent<DynamicBone>() : null;
			if (dynamicBone)
			{
				Console.WriteLine("  DynamicBone: root " + dynamicBone.m_Root.name + ", damping " + dynamicBone.m_Damping + ", elasticity " + dynamicBone.m_Elasticity + ", stiffness " + dynamicBone.m_Stiffness + ", inert " + dynamicBone.m_Inert + ", freeze axis " + dynamicBone.m_FreezeAxis);
			}
			foreach (DynamicBoneCollider collider in model.GetComponentsInChildren<DynamicBoneCollider>(true))
			{
				Console.WriteLine("  collider on " + collider.name + ": radius " + collider.m_Radius + ", height " + collider.m_Height + ", " + collider.m_Bound + " on axis " + collider.m_Direction);
			}
			Console.WriteLine("  renderer 6 bone 70: " + model.GetComponentsInChildren<SkinnedMeshRenderer>(true)[6].bones[70].name);
		}

		/// <summary>
		/// Starts the plugin as BepInEx and Unity do, then makes the catalog available and loads the
		/// language as the game does. The plugin keeps static state, so this runs once a process.
		/// </summary>
		public static Language Boot()
		{
			ChristmasPackPlugin plugin = new GameObject("BepInEx_Manager").AddComponent<ChristmasPackPlugin>();
			typeof(ChristmasPackPlugin).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
			BodyCatalog.SetBodyPrefabs(new[] { MakeBody("Bandit2Body", 8), MakeBody("MageBody", 8), MakeCommandoBody() });
			BodyCatalog.availability.MakeAvailable();
			Language language = new Language();
			language.LoadStrings();
			return language;
		}

		// A body whose model holds a default skin and its renderers, each directly under the model.
		private static GameObject MakeBody(string bodyName, int rendererCount)
		{
			GameObject body = new GameObject(bodyName);
			Transform model = MakeBone("mdl" + bodyName, body.transform);
			body.AddComponent<ModelLocator>().modelTransform = model;
			SkinDef defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
			defaultSkin.nameToken = "SKIN_DEFAULT";
			model.gameObject.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };
			for (int i = 0; i < rendererCount; i++)
			{
				MakeBone(bodyName + "Mesh" + i, model).gameObject.AddComponent<SkinnedMeshRenderer>();
			}
			return body;
		}

		// Commando's model also has an armature, whose bones all its renderers are weighted to.
		private static GameObject MakeCommandoBody()
		{
			GameObject body = MakeBody("CommandoBody", 7);
			Transform model = body.GetComponent<ModelLocator>().modelTransform;
			Transform baseBone = MakeBone("base", MakeBone("CommandoArmature", model));
			Transform pelvis = MakeBone("pelvis", baseBone);
			MakeBone("thigh.l", pelvis);
			MakeBone("thigh.r", pelvis);
			for (int i = 0; i < 80; i++)
			{
				MakeBone("bone." + i, baseBone);
			}
			Transform[] bones = baseBone.gameObject.GetComponentsInChildren<Transform>(true);
			foreach (SkinnedMeshRenderer renderer in model.gameObject.GetComponentsInChildren<SkinnedMeshRenderer>(true))
			{
				renderer.bones = bones;
			}
			return body;
		}

		private static Transform MakeBone(string name, Transform parent)
		{
			Transform bone = new GameObject(name).transform;
			bone.SetParent(parent);
			return bone;
		}

		public static Transform FindBone(GameObject model, string name)
		{
			return model.GetComponentsInChildren<Transform>(true).FirstOrDefault(bone => bone.name == name);
		}
	}
}

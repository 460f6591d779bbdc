/*
 * Boots the plugin once through the example's host, then checks what the pack does to the
 * catalog's bodies. It checks bundle materials and their shader, the skin order, what each skin
 * applies, and the language strings. It also checks how the scarf is hung and taken away on
 * Commando's model. The body models are shared by every fact, and their order is not fixed, so
 * each fact that checks model state first applies the skin it depends on.
 */
using System.Linq;
using Example;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using Xunit;

namespace Tests
{
	// The plugin keeps static state, so it is booted once, through the example's host, for all tests.
	public class ChristmasPackTests
	{
		/// <summary>
		/// Filled once by the static constructor, before any fact runs.
		/// </summary>
		private static readonly Language language;

		static ChristmasPackTests()
		{
			language = Program.Boot();
		}

		private static GameObject Model(string bodyName)
		{
			return BodyCatalog.FindBodyPrefab(bodyName).GetComponent<ModelLocator>().modelTransform.gameObject;
		}

		private static SkinDef[] Skins(string bodyName)
		{
			// A body's skins sit at its position in the catalog's prefab array.
			return BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(BodyCatalog.FindBodyPrefab(bodyName))];
		}

		private static Renderer[] Renderers(string bodyName)
		{
			return Model(bodyName).GetComponentsInChildren<Renderer>(true);
		}

		[Fact]
		public void StartGivesTheBundleMaterialsTheGameShader()
		{
			Shader gameShader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
			// Takes each body's last skin, then its materials, keeping first-seen order with
			// duplicates removed, which gives six materials.
			Material[] materials = new[] { "Bandit2Body", "MageBody", "CommandoBody" }.SelectMany(body => Skins(body).Last().rendererInfos).Select(info => info.defaultMaterial).Distinct().ToArray();
			Assert.Equal(new[] { "NBandit", "NBanditWeapon", "XMageFeather", "XMage", "SMandoWeapon", "SMando" }, materials.Select(material => material.name));
			Assert.All(materials, material => Assert.Same(gameShader, material.shader));
		}

		[Fact]
		public void SkinsJoinTheirBodiesAndApplyTheirMaterialsMeshesAndActivations()
		{
			// Index 0 is each body's default skin, so the pack's skin is at 1.
			Assert.Equal(new[] { "NBandit", "XMage", "SMando" }, new[] { "Bandit2Body", "MageBody", "CommandoBody" }.Select(body => Skins(body)[1].name));
			// The same array object: the catalog took the controller's array as it stood when
			// SetBodyPrefabs ran.
			Assert.Same(Model("CommandoBody").GetComponent<ModelSkinController>().skins, Skins("CommandoBody"));

			Skins("Bandit2Body")[1].Apply(Model("Bandit2Body"));
			Renderer[] bandit = Renderers("Bandit2Body");
			// Bandit's renderer 5 is not in the skin, so it keeps no material and no mesh.
			Assert.Equal(new[] { "NBandit", "NBandit", "NBandit", "NBandit", "NBanditWeapon", null, "NBandit", "NBanditWeapon" }, bandit.Select(renderer => renderer.sharedMaterial?.name));
			Assert.Equal(new[] { "Bandit2AccessoriesMesh", "Bandit2ArmsMesh", "Bandit2BodyMesh", "Bandit2CoatMesh", "BanditShotgunMesh", null, "Bandit2HatMesh", "BanditPistolMesh" }, bandit.Select(renderer => ((SkinnedMeshRenderer)renderer).sharedMesh?.name));

			Skins("MageBody")[1].Apply(Model("MageBody"));
			Renderer[] mage = Renderers("MageBody");
			// The Mage skin hides the first six renderers; the two left active get the feather and
			// cape materials with shadows off.
			Assert.Equal(new[] { false, false, false, false, false, false, true, true }, mage.Select(renderer => renderer.gameObject.activeSelf));
			Assert.Equal(new[] { "XMageFeather", "XMage" }, mage.Skip(6).Select(renderer => renderer.sharedMaterial.name));
			Assert.Equal(new[] { "MageCape", "MageMesh" }, mage.Skip(6).Select(renderer => ((SkinnedMeshRenderer)renderer).sharedMesh.name));
			Assert.All(mage.Skip(6), renderer => Assert.Equal(ShadowCastingMode.Off, renderer.shadowCastingMode));

			Skins("CommandoBody")[1].Apply(Model("CommandoBody"));
			Renderer[] commando = Renderers("CommandoBody");
			Assert.Equal(new[] { "SMandoWeapon", null, null, "SMandoWeapon", null, null, "SMando" }, commando.Select(renderer => renderer.sharedMaterial?.name));
			Assert.Equal(new[] { "GunMesh", null, null, "GunMesh.001", null, null, "CommandoMesh" }, commando.Select(renderer => ((SkinnedMeshRenderer)renderer).sharedMesh?.name));
		}

		[Fact]
		public void LoadedLanguageNamesTheSkins()
		{
			Assert.Equal(new[] { "Nutcracker", "Jollymancer", "Snowmando" }, new[] { "DRALEVEL_SKIN_NBANDIT_NAME", "DRALEVEL_SKIN_XMAGE_NAME", "DRALEVEL_SKIN_SMANDO_NAME" }.Select(language.GetString));
		}

		[Fact]
		public void SkinDefMadeAfterTheSkinsBakesAtCreationAgain()
		{
			// Made after boot, so CreateInstance's Awake bakes it while rendererInfos is still
			// null. Apply reads only the baked arrays, so the material set afterwards is never
			// applied and the renderer stays empty.
			SkinnedMeshRenderer renderer = new GameObject("renderer").AddComponent<SkinnedMeshRenderer>();
			SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
			skin.rendererInfos = new[] { new CharacterModel.RendererInfo { defaultMaterial = new Material(), renderer = renderer } };
			skin.Apply(renderer.gameObject);
			Assert.Null(renderer.sharedMaterial);
		}

		[Fact]
		public void SnowmandoHangsTheScarfAndAnotherSkinTakesItAway()
		{
			GameObject model = Model("CommandoBody");
			Skins("CommandoBody")[1].Apply(model);
			Transform scarf = Program.FindBone(model, "ScarfBase");
			// The scarf hangs on Commando's base bone, and the scarf itself is the DynamicBone's
			// root.
			Assert.Equal("base", scarf.parent.name);
			DynamicBone dynamicBone = scarf.GetComponent<DynamicBone>();
			Assert.Same(scarf, dynamicBone.m_Root);
			Assert.Equal(new[] { 0.25f, 0.1f, 0.1f, 0.5f }, new[] { dynamicBone.m_Damping, dynamicBone.m_Elasticity, dynamicBone.m_Stiffness, dynamicBone.m_Inert });
			// Colliders go on pelvis and both thighs, with radii 0.3, 0.1 and 0.1.
			Assert.Equal(new[] { "pelvis", "thigh.l", "thigh.r" }, dynamicBone.m_Colliders.Select(collider => collider.name));
			Assert.Equal(new[] { 0.3f, 0.1f, 0.1f }, dynamicBone.m_Colliders.Select(collider => ((DynamicBoneCollider)collider).m_Radius));
			// All seven renderers sit directly under the model, so each one gets the scarf at bone
			// 70.
			Assert.All(model.GetComponentsInChildren<SkinnedMeshRenderer>(true), renderer => Assert.Same(scarf, renderer.bones[70]));

			Skins("CommandoBody")[0].Apply(model);
			// A destroyed object converts to false through the stub's implicit bool.
			Assert.False(scarf.gameObject);
			Assert.Null(Program.FindBone(model, "ScarfBase"));
			Assert.Empty(model.GetComponentsInChildren<DynamicBoneCollider>(true));
			Assert.DoesNotContain(scarf, model.GetComponentsInChildren<SkinnedMeshRenderer>(true)[6].bones);
		}

		[Fact]
		public void SnowmandoAppliedTwiceHangsOneScarf()
		{
			GameObject model = Model("CommandoBody");
			// The default skin first removes any scarf left by earlier facts, so boneCount is the
			// bare armature.
			Skins("CommandoBody")[0].Apply(model);
			int boneCount = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)[6].bones.Length;
			Skins("CommandoBody")[1].Apply(model);
			Skins("CommandoBody")[1].Apply(model);
			Assert.Single(model.GetComponentsInChildren<DynamicBone>(true));
			// One more bone after two applies: the scarf adds a single transform, and the second
			// apply adds nothing.
			Assert.Equal(boneCount + 1, model.GetComponentsInChildren<SkinnedMeshRenderer>(true)[6].bones.Length);
		}

		[Fact]
		public void SkinNotHandedToTheManagerLeavesTheModelAsItWas()
		{
			GameObject model = Model("CommandoBody");
			Skins("CommandoBody")[0].Apply(model);
			Transform[] bones = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)[6].bones;
			// Shares the Snowmando name token but was never given to the manager, so it is
			// skipped.
			SkinDef lookalike = ScriptableObject.CreateInstance<SkinDef>();
			lookalike.nameToken = "DRALEVEL_SKIN_SMANDO_NAME";
			lookalike.Apply(model);
			Assert.Null(Program.FindBone(model, "ScarfBase"));
			// The same array reference shows bones was never reassigned.
			Assert.Same(bones, model.GetComponentsInChildren<SkinnedMeshRenderer>(true)[6].bones);
		}
	}
}

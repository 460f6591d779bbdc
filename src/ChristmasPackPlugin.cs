/*
 * Adds three skins from an embedded asset bundle to the Bandit2Body, MageBody and CommandoBody
 * characters, and attaches a scarf piece with bone physics to the Commando one. Start stores the
 * plugin instance and runs the before-start step, which hooks SkinDef.Apply into the shared
 * dynamic skin manager. It then loads the bundle, queues BodyCatalogInit, hooks the language
 * loader and gives the bundle materials the game's shader. The after-start step then builds the
 * scarf modification from the same bundle. Once the body catalog is ready, SkinDef.Awake is
 * replaced by a no-op while each skin is built and appended to its body. Each finished skin raises
 * a per-body event, and only the Commando event has a subscriber, which hands the skin to the
 * manager.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using System.IO;
using BepInEx.Logging;

namespace ChristmasPack
{
	/// <summary>
	/// BepInEx loads this class as the plugin and Unity calls its Start; all other state here is
	/// static and shared by the nested extension class.
	/// </summary>
	[BepInPlugin("com.dralevel.ChristmasPack", "ChristmasPack", "1.0.0")]
	public class ChristmasPackPlugin : BaseUnityPlugin
	{
		/// <summary>
		/// Set at the start of Start and read by the static helpers, which log through it and pass
		/// it as the event sender.
		/// </summary>
		internal static ChristmasPackPlugin Instance
		{
			get;
			private set;
		}

		/// <summary>
		/// Null until Start has set Instance, so logging through it before then would fail on the
		/// returned null.
		/// </summary>
		internal static ManualLogSource InstanceLogger
		{
			get
			{
				return Instance?.Logger;
			}
		}

		// Start is Unity's entry point
		private void Start()
		{
            // Must come first: BeforeStart reaches DynamicSkinExtension.BeforeStart, which reads
            // Instance.Logger.
            Instance = this;
            BeforeStart();
			// Loads the bundle embedded in this assembly under that resource name; the using block
			// disposes the stream once the bundle has been created from it.
			using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ChristmasPack.dralevelchristmaspack"))
			{
				ChristmasPackPlugin.assetBundle = AssetBundle.LoadFromStream(manifestResourceStream);
			}
			// Deferred because every skin builder looks up body prefabs by name, and those lookups
			// need a populated catalog.
			BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
			// Routes Language.LoadStrings through LanguageLoadStrings so the skin name tokens get
			// display strings.
			HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), new Action<Action<Language>, Language>(LanguageLoadStrings));
			// Must follow the bundle load, since it loads materials from assetBundle.
			ReplaceShaders();
			// Runs last because InitializeModifications passes assetBundle to the scarf
			// Modification, so the bundle has to be loaded by then.
			AfterStart();
		}

		// DynamicSkin stuff
		private static DynamicSkinExtension _DynamicSkinExtension = new DynamicSkinExtension();
		/// <summary>
		/// Single manager shared by the extension: it receives the SkinDef.Apply hook, the scarf
		/// modification and the Commando SkinDef.
		/// </summary>
		private static RuneFoxMods.DynamicSkins.DynamicSkinManager _DynamicSkinManager = new RuneFoxMods.DynamicSkins.DynamicSkinManager();

		/// <summary>
		/// Plugs the dynamic skin manager into the plugin's four stages: before and after Start,
		/// and before and after the skin build in BodyCatalogInit.
		/// </summary>
		public class DynamicSkinExtension
		{
			/// <summary>
			/// Scarf modification for the Commando skin, created in InitializeModifications and
			/// filled with bone data in InitializeDynamicBones; that order matters, because the
			/// bone step dereferences it.
			/// </summary>
			private RuneFoxMods.DynamicSkins.Modification SMandoScarfBaseModification;

			/// <summary>
			/// Runs before any skin exists, so the manager gets the logger and the SkinDef.Apply
			/// hook before it has a skin to handle.
			/// </summary>
			internal void BeforeStart()
            {
				ChristmasPackPlugin._DynamicSkinManager.InstanceLogger = ChristmasPackPlugin.Instance.Logger;
				new Hook(typeof(SkinDef).GetMethod("Apply"), new Action<Action<SkinDef, GameObject>, SkinDef, GameObject>(ChristmasPackPlugin._DynamicSkinManager.SkinDefApply)).Apply();
			}

			/// <summary>
			/// Order matters: the modification must exist before its bone data is set, and it is
			/// fully set up before being registered.
			/// </summary>
			internal void AfterStart()
            {
				InitializeModifications();
				InitializeDynamicBones();
				AddModificationsToList();
			}

			/// <summary>
			/// Subscribes before BodyCatalogInit builds the Commando skin; subscribing afterwards
			/// would miss the single event that skin raises.
			/// </summary>
			internal void BeforeBodyCatalogInit()
            {
				ChristmasPackPlugin.CommandoBodySMandoSkinAddedEvent += onSkinAdded;
			}

			internal void AfterBodyCatalogInit()
            {
				
			}

			/// <summary>
			/// The name token and the body name match those used by AddCommandoBodySMandoSkin,
			/// which links the scarf to that skin.
			/// </summary>
			private void InitializeModifications()
			{
				SMandoScarfBaseModification = new RuneFoxMods.DynamicSkins.Modification("ScarfBase.prefab", "base", "CommandoBody", "DRALEVEL_SKIN_SMANDO_NAME", 70, true, ChristmasPackPlugin.assetBundle);
			}

			/// <summary>
			/// Sets bone data for the "ScarfBase" object, with colliders on the pelvis and both
			/// thigh bones.
			/// </summary>
			private void InitializeDynamicBones()
			{
				SMandoScarfBaseModification.dynamicBoneData = new RuneFoxMods.DynamicSkins.DynamicBoneData("ScarfBase", 0.25f, null, 0.1f, null, 0.1f, null, 0.5f, null, 0f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<RuneFoxMods.DynamicSkins.DynamicBoneColliderData>
				{
					new RuneFoxMods.DynamicSkins.DynamicBoneColliderData("pelvis", DynamicBoneCollider.Direction.Y, new Vector3(0f, 0f, 0f), DynamicBoneCollider.Bound.Outside, 0.3f, 0f),
					new RuneFoxMods.DynamicSkins.DynamicBoneColliderData("thigh.l", DynamicBoneCollider.Direction.Y, new Vector3(0f, 0f, 0f), DynamicBoneCollider.Bound.Outside, 0.1f, 0.5f),
					new RuneFoxMods.DynamicSkins.DynamicBoneColliderData("thigh.r", DynamicBoneCollider.Direction.Y, new Vector3(0f, 0f, 0f), DynamicBoneCollider.Bound.Outside, 0.1f, 0.5f)
				}, new List<string>(), DynamicBone.FreezeAxis.None);
			}

			/// <summary>
			/// Registers the scarf with the manager under the same token and number passed to the
			/// Modification constructor.
			/// </summary>
			private void AddModificationsToList()
			{
				ChristmasPackPlugin._DynamicSkinManager.AddModification("DRALEVEL_SKIN_SMANDO_NAME", 70, SMandoScarfBaseModification);
			}

			/// <summary>
			/// Commando event handler: passes the new SkinDef to the manager so the manager knows
			/// about it.
			/// </summary>
			private static void onSkinAdded(object sender, SkinAddedArgs e)
			{
				ChristmasPackPlugin._DynamicSkinManager.AddSkinDef(e.skinDef);
			}
		}

		// Events
        public class SkinAddedArgs : EventArgs
        {
			public SkinDef skinDef { get; }

			public GameObject bodyPrefab { get; }

			/// <summary>
			/// Carries the created SkinDef and the body prefab it was added to.
			/// </summary>
			public SkinAddedArgs(SkinDef newSkinDef, GameObject newGameObject)
			{
				skinDef = newSkinDef;
				bodyPrefab = newGameObject;
			}
        }

		/// <summary>
		/// Raised once per successful skin build, with Instance as sender; in this code only the
		/// Commando event gets a subscriber.
		/// </summary>
		private static event EventHandler<SkinAddedArgs> Bandit2BodyNBanditSkinAddedEvent;
		private static event EventHandler<SkinAddedArgs> MageBodyXMageSkinAddedEvent;
		private static event EventHandler<SkinAddedArgs> CommandoBodySMandoSkinAddedEvent;

		// Delegates
		public delegate void VoidDelegate();

		/// <summary>
		/// Each hook is a multicast delegate that gets the extension's handler added on the same
		/// call that invokes it. Calling a stage twice would add the handler again and run it
		/// twice.
		/// </summary>
		private static VoidDelegate BeforeStartDelegate;
		private static VoidDelegate AfterStartDelegate;
		private static VoidDelegate BeforeBodyCatalogDelegate;
		private static VoidDelegate AfterBodyCatalogDelegate;

		// References
		private static AssetBundle assetBundle;

		// Start Extension
		private void BeforeStart()
        {
			BeforeStartDelegate += _DynamicSkinExtension.BeforeStart;
			// The null check only matters if the subscription above were removed, because the
			// delegate is never null at this point.
			BeforeStartDelegate?.Invoke();
        }

		private void AfterStart()
        {
			AfterStartDelegate += _DynamicSkinExtension.AfterStart;
			AfterStartDelegate?.Invoke();
        }

		// BodyCatalog Extension
		private static void BeforeBodyCatalogInit()
        {
			BeforeBodyCatalogDelegate += _DynamicSkinExtension.BeforeBodyCatalogInit;
			BeforeBodyCatalogDelegate?.Invoke();
		}

		private static void AfterBodyCatalogInit()
        {
			AfterBodyCatalogDelegate += _DynamicSkinExtension.AfterBodyCatalogInit;
			AfterBodyCatalogDelegate?.Invoke();
		}

		// Load assets
        private static void ReplaceShaders()
		{
			// Each listed material is loaded from the bundle and switched to the game's HGStandard
			// shader.
			ChristmasPackPlugin.LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", new string[]
			{
				"Assets/Resources/NBandit/NBandit.mat",
				"Assets/Resources/NBandit/NBanditWeapon.mat",
				"Assets/Resources/XMage/XMageFeather.mat",
				"Assets/Resources/XMage/XMage.mat",
				"Assets/Resources/SMando/SMandoWeapon.mat",
				"Assets/Resources/SMando/SMando.mat",
			});
		}

		/// <summary>
		/// Loads the shader synchronously from Addressables once, then applies it to every listed
		/// bundle material and records each one in materialsWithRoRShader.
		/// </summary>
		private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
		{
			// WaitForCompletion blocks until the asset is loaded, so the shader is ready before
			// the loop runs.
			Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
			foreach (string materialPath in materialPaths)
			{
				// If a path is not in the bundle, LoadAsset returns null and the next line throws,
				// leaving the remaining materials unprocessed.
				Material material = ChristmasPackPlugin.assetBundle.LoadAsset<Material>(materialPath);
				material.shader = shader;
				// Holds every material that had its shader replaced in
				// LoadMaterialsWithReplacedShader; entries are only ever added.
				ChristmasPackPlugin.materialsWithRoRShader.Add(material);
			}
		}

		// Materials whose shader was replaced
		private static readonly List<Material> materialsWithRoRShader = new List<Material>();

		// Language stuff
		private static void LanguageLoadStrings(Action<Language> orig, Language self)
		{
			// The original loader runs first, so these tokens are set after the game's own strings
			// are loaded.
			orig(self);
			self.SetStringByToken("DRALEVEL_SKIN_NBANDIT_NAME", "Nutcracker");
			self.SetStringByToken("DRALEVEL_SKIN_XMAGE_NAME", "Jollymancer");
			self.SetStringByToken("DRALEVEL_SKIN_SMANDO_NAME", "Snowmando");
		}

		// Body Skin stuff
		private static void Nothing(Action<SkinDef> orig, SkinDef self) { }

		/// <summary>
		/// Runs the before-skin stage, suppresses SkinDef.Awake, builds the three skins in order,
		/// restores Awake and runs the after-skin stage. A failure in one skin is caught inside its
		/// own builder, so the other skins are still attempted.
		/// </summary>
		private static void BodyCatalogInit()
		{
			BeforeBodyCatalogInit();
			// Awake is a private instance method, so the lookup asks for a non-public instance Awake.
			MethodInfo mi = typeof(SkinDef).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
			// ScriptableObject.CreateInstance calls Awake, so while this no-op hook is active the
			// builders' new SkinDefs skip Awake while they are still empty.
			HookEndpointManager.Add(mi, new Action<Action<SkinDef>, SkinDef>(Nothing));
			AddBandit2BodyNBanditSkin();
			AddMageBodyXMageSkin();
			AddCommandoBodySMandoSkin();
			// Removing the hook here limits the skipped Awake to the SkinDefs created between
			// these two lines.
			HookEndpointManager.Remove(mi, new Action<Action<SkinDef>, SkinDef>(Nothing));
			AfterBodyCatalogInit();
		}

		private static void Bandit2BodyNBanditSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
			// Raises the Bandit event with the plugin instance as sender.
			Bandit2BodyNBanditSkinAddedEvent?.Invoke(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }

		/// <summary>
		/// MageBody and CommandoBody follow the same steps as this builder. It looks up the body,
		/// finds its model and skin controller, and fills a new SkinDef field by field through
		/// TryCatchThrow. It then appends the skin to the controller and the catalog and raises the
		/// event. A missing body or component logs a warning and returns without adding a skin.
		/// </summary>
		private static void AddBandit2BodyNBanditSkin()
		{
			string body = "Bandit2Body";
			string skinName = "NBandit";
			try
			{
				GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(body);
				if (!bodyPrefab)
				{
					ChristmasPackPlugin.InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin because \"" + body + "\" doesn't exist");
					return;
				}
				ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
				if (!modelLocator)
				{
					ChristmasPackPlugin.InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + body + "\" because it doesn't have \"ModelLocator\" component");
					return;
				}
				// Throws if modelTransform is null; the general catch below logs that.
				GameObject modelObject = modelLocator.modelTransform.gameObject;
				ModelSkinController modelSkinController = (modelObject) ? modelObject.GetComponent<ModelSkinController>() : null;
				if (!modelSkinController)
				{
					ChristmasPackPlugin.InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + body + "\" because it doesn't have \"ModelSkinController\" component");
					return;
				}
				// The numbered renderer indices used below depend on this child order, and the
				// true argument keeps inactive children in it. If the model has fewer renderers,
				// an index throws, and TryCatchThrow reports it under the field's label.
				Renderer[] renderers = modelObject.GetComponentsInChildren<Renderer>(true);
				SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
				// Each labelled block converts any exception into a FieldException named after the
				// field, so the outer catch can log which field failed.
				TryCatchThrow("Icon", delegate
				{
					skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\ChristmasPack\\Icons\\NBanditIcon.png");
				});
				skin.name = skinName;
				skin.nameToken = "DRALEVEL_SKIN_NBANDIT_NAME";
				skin.rootObject = modelObject;
				TryCatchThrow("Base Skins", delegate
				{
					skin.baseSkins = Array.Empty<SkinDef>();
				});
				TryCatchThrow("Unlockable Name", delegate
				{
					skin.unlockableDef = null;
				});
				TryCatchThrow("Game Object Activations", delegate
				{
					skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
				});
				TryCatchThrow("Renderer Infos", delegate
				{
					// Seven renderers, at indices 0 to 3, 6, 7 and 4, get the bundle materials:
					// the weapon material goes to indices 7 and 4, and only index 0 ignores
					// overlays.
					skin.rendererInfos = new CharacterModel.RendererInfo[]
					{
					new CharacterModel.RendererInfo
					{
						defaultMaterial = ChristmasPackPlugin.assetBundle.LoadAsset<Material>("Assets/Resources/NBandit/NBandit.mat"),
						defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = true,
						renderer = renderers[0]
					},
					new CharacterModel.RendererInfo
					{
						defaultMaterial = ChristmasPackPlugin.assetBundle.LoadAsset<Material>("Assets/Resources/NBandit/NBandit.mat"),
						defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = false,
						renderer = renderers[1]
					},
					new CharacterModel.RendererInfo
					{
						defaultMaterial = ChristmasPackPlugin.assetBundle.LoadAsset<Material>("Assets/Resources/NBandit/NBandit.mat"),
						defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = false,
						renderer = renderers[2]
					},
					new CharacterModel.RendererInfo
					{
						defaultMaterial = ChristmasPackPlugin.assetBundle.LoadAsset<Material>("Assets/Resources/NBandit/NBandit.mat"),
						defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = false,
						renderer = renderers[3]
					},
					new CharacterModel.RendererInfo
					{
						defaultMaterial = ChristmasPackPlugin.assetBundle.LoadAsset<Material>("Assets/Resources/NBandit/NBandit.mat"),
						defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = false,
						renderer = renderers[6]
					},
					new CharacterModel.RendererInfo
					{
						defaultMaterial = ChristmasPackPlugin.assetBundle.LoadAsset<Material>("Assets/Resources/NBandit/NBanditWeapon.mat"),
						defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = false,
						renderer = renderers[7]
					},
					new CharacterModel.RendererInfo
					{
						defaultMaterial = ChristmasPackPlugin.assetBundle.LoadAsset<Material>("Assets/Resources/NBandit/NBanditWeapon.mat"),
						defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = false,
						renderer = renderers[4]
					}
					};
				});
				TryCatchThrow("Mesh Replacements", delegate
				{
					// Each mesh goes to the same renderer index as the matching renderer info
					// above, so mesh and material stay paired, for example the hat mesh at index
					// 6.
					skin.meshReplacements = new SkinDef.MeshReplacement[]
					{
						new SkinDef.MeshReplacement
						{
							mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\ChristmasPack\\Meshes\\Bandit2AccessoriesMesh.mesh"),
							renderer = renderers[0]
						},
						new SkinDef.MeshReplacement
						{
							mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\ChristmasPack\\Meshes\\Bandit2ArmsMesh.mesh"),
							renderer = renderers[1]
						},
						new SkinDef.MeshReplacement
						{
							mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\ChristmasPack\\Meshes\\Bandit2BodyMesh.mesh"),
							renderer = renderers[2]
						},
						new SkinDef.MeshReplacement
						{
							mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\ChristmasPack\\Meshes\\Bandit2CoatMesh.mesh"),
							renderer = renderers[3]
						},
						new SkinDef.MeshReplacement
						{
							mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\ChristmasPack\\Meshes\\Bandit2HatMesh.mesh"),
							renderer = renderers[6]
						},
						new SkinDef.MeshReplacement
						{
							mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\ChristmasPack\\Meshes\\BanditPistolMesh.mesh"),
							renderer = renderers[7]
						},
						new SkinDef.MeshReplacement
						{
							mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\ChristmasPack\\Meshes\\BanditShotgunMesh.mesh"),
							renderer = renderers[4]
						}
					};
				});
				TryCatchThrow("Minion Skin Replacements", delegate
				{
					skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
				});
				TryCatchThrow("Projectile Ghost Replacements", delegate
				{
					skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
				});
				// Array.Resize writes a new array, one slot longer, back into the field. For
				// example, 4 skins become 5, and the new skin goes into index 4.
				Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
				modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
				// The catalog still held the old array, so it is pointed at the resized one;
				// otherwise the catalog would not list the new skin.
				BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;
				// Only raised after the skin is stored, so subscribers always get a skin that is
				// already in place.
				Bandit2BodyNBanditSkinAdded(skin, bodyPrefab);
			}
			catch (FieldException ex)
			{
				// A FieldException carries the field label as its message and the real error as
				// its inner exception, so both are logged.
				ChristmasPackPlugin.InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + body + "\"");
				ChristmasPackPlugin.InstanceLogger.LogWarning("Field causing issue: " + ex.Message);
				ChristmasPackPlugin.InstanceLogger.LogError(ex.InnerException);
			}
			catch (Exception ex)
			{
				ChristmasPackPlugin.InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + body + "\"");
				ChristmasPackPlugin.InstanceLogger.LogError(ex);
			}
		}

		private static void MageBodyXMageSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
		{
			MageBodyXMageSkinAddedEvent?.Invoke(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
		}

		/// <summary>
		/// Same steps as the Bandit builder, for MageBody: six objects are hidden and the remaining
		/// two renderers get new materials and meshes.
		/// </summary>
		private static void AddMageBodyXMageSkin()
		{
			string body = "MageBody";
			string skinName = "XMage";
			try
			{
				GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(body);
				if (!bodyPrefab)
				{
					ChristmasPackPlugin.InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin because \"" + body + "\" doesn't exist");
					return;
				}
				ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
				if (!modelLocator)
				{
					ChristmasPackPlugin.InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + body + "\" because it doesn't have \"ModelLocator\" component");
					return;
				}
				GameObject modelObject = modelLocator.modelTransform.gameObject;
				ModelSkinController modelSkinController = (modelObject) ? modelObject.GetComponent<ModelSkinController>() : null;
				if (!modelSkinController)
				{
					ChristmasPackPlugin.InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + body + "\" because it doesn't have \"ModelSkinController\" component");
					return;
				}
				Renderer[] renderers = modelObject.GetComponentsInChildren<Renderer>(true);
				SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
				TryCatchThrow("Icon", delegate
				{
					skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\ChristmasPack\\Icons\\XMageIcon.png");
				});
				skin.name = skinName;
				skin.nameToken = "DRALEVEL_SKIN_XMAGE_NAME";
				skin.rootObject = modelObject;
				TryCatchThrow("Base Skins", delegate
				{
					skin.baseSkins = Array.Empty<SkinDef>();
				});
				TryCatchThrow("Unlockable Name", delegate
				{
					skin.unlockableDef = null;
				});
				TryCatchThrow("Game Object Activations", delegate
				{
					// The objects of renderers 0 to 5 are set inactive when this skin applies.
					skin.gameObjectActivations = new SkinDef.GameObjectActivation[]
					{
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[0].gameObject,
						shouldActivate = false
					},
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[1].gameObject,
						shouldActivate = false
					},
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[2].gameObject,
						shouldActivate = false
					},
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[3].gameObject,
						shouldActivate = false
					},
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[4].gameObject,
						shouldActivate = false
					},
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[5].gameObject,
						shouldActivate = false
					}
					};
				});
				// Renderers 6 and 7 get the feather and body materials with shadow casting off,
				// and they are paired with the cape and body meshes below.
				TryCatchThrow("Renderer Infos", delegate
				{
					skin.rendererInfos = new CharacterModel.RendererInfo[]
					{
					new CharacterModel.RendererInfo
					{
						defaultMaterial = ChristmasPackPlugin.assetBundle.LoadAsset<Material>("Assets/Resources/XMage/XMageFeather.mat"),
						defaultShadowCastingMode = ShadowCastingMode.Off,
						ignoreOverlays = false,
						renderer = renderers[6]
					},
					new CharacterModel.RendererInfo
					{
						defaultMaterial = ChristmasPackPlugin.assetBundle.LoadAsset<Material>("Assets/Resources/XMage/XMage.mat"),
						defaultShadowCastingMode = ShadowCastingMode.Off,
						ignoreOverlays = false,
						renderer = renderers[7]
					}
					};
				});
				TryCatchThrow("Mesh Replacements", delegate
				{
					skin.meshReplacements = new SkinDef.MeshReplacement[]
					{
						new SkinDef.MeshReplacement
						{
							mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\ChristmasPack\\Meshes\\MageCape.mesh"),
							renderer = renderers[6]
						},
						new SkinDef.MeshReplacement
						{
							mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\ChristmasPack\\Meshes\\MageMesh.mesh"),
							renderer = renderers[7]
						}
					};
				});
				TryCatchThrow("Minion Skin Replacements", delegate
				{
					skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
				});
				TryCatchThrow("Projectile Ghost Replacements", delegate
				{
					skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
				});
				Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
				modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
				BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;
				MageBodyXMageSkinAdded(skin, bodyPrefab);
			}
			catch (FieldException ex)
			{
				ChristmasPackPlugin.InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + body + "\"");
				ChristmasPackPlugin.InstanceLogger.LogWarning("Field causing issue: " + ex.Message);
				ChristmasPackPlugin.InstanceLogger.LogError(ex.InnerException);
			}
			catch (Exception ex)
			{
				ChristmasPackPlugin.InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + body + "\"");
				ChristmasPackPlugin.InstanceLogger.LogError(ex);
			}
		}

		private static void CommandoBodySMandoSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
		{
			CommandoBodySMandoSkinAddedEvent?.Invoke(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
		}

		/// <summary>
		/// Same steps as the Bandit builder, for CommandoBody. Only renderers 0, 3 and 6 are
		/// changed, and the skin it creates is the one the dynamic skin extension receives through
		/// its event.
		/// </summary>
		private static void AddCommandoBodySMandoSkin()
		{
			string body = "CommandoBody";
			string skinName = "SMando";
			try
			{
				GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(body);
				if (!bodyPrefab)
				{
					ChristmasPackPlugin.InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin because \"" + body + "\" doesn't exist");
					return;
				}
				ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
				if (!modelLocator)
				{
					ChristmasPackPlugin.InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + body + "\" because it doesn't have \"ModelLocator\" component");
					return;
				}
				GameObject modelObject = modelLocator.modelTransform.gameObject;
				ModelSkinController modelSkinController = (modelObject) ? modelObject.GetComponent<ModelSkinController>() : null;
				if (!modelSkinController)
				{
					ChristmasPackPlugin.InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + body + "\" because it doesn't have \"ModelSkinController\" component");
					return;
				}
				Renderer[] renderers = modelObject.GetComponentsInChildren<Renderer>(true);
				SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
				TryCatchThrow("Icon", delegate
				{
					skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\ChristmasPack\\Icons\\SMandoIcon.png");
				});
				skin.name = skinName;
				skin.nameToken = "DRALEVEL_SKIN_SMANDO_NAME";
				skin.rootObject = modelObject;
				TryCatchThrow("Base Skins", delegate
				{
					skin.baseSkins = Array.Empty<SkinDef>();
				});
				TryCatchThrow("Unlockable Name", delegate
				{
					skin.unlockableDef = null;
				});
				TryCatchThrow("Game Object Activations", delegate
				{
					skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
				});
				TryCatchThrow("Renderer Infos", delegate
				{
					skin.rendererInfos = new CharacterModel.RendererInfo[]
					{
						new CharacterModel.RendererInfo
						{
							defaultMaterial = ChristmasPackPlugin.assetBundle.LoadAsset<Material>("Assets/Resources/SMando/SMandoWeapon.mat"),
							defaultShadowCastingMode = ShadowCastingMode.On,
							ignoreOverlays = false,
							renderer = renderers[0]
						},
						new CharacterModel.RendererInfo
						{
							defaultMaterial = ChristmasPackPlugin.assetBundle.LoadAsset<Material>("Assets/Resources/SMando/SMandoWeapon.mat"),
							defaultShadowCastingMode = ShadowCastingMode.On,
							ignoreOverlays = false,
							renderer = renderers[3]
						},
						new CharacterModel.RendererInfo
						{
							defaultMaterial = ChristmasPackPlugin.assetBundle.LoadAsset<Material>("Assets/Resources/SMando/SMando.mat"),
							defaultShadowCastingMode = ShadowCastingMode.On,
							ignoreOverlays = false,
							renderer = renderers[6]
						}
					};
				});
				// The order differs from the renderer infos, but the pairs match: gun meshes go to
				// renderers 3 and 0, and the body mesh to 6.
				TryCatchThrow("Mesh Replacements", delegate
				{
					skin.meshReplacements = new SkinDef.MeshReplacement[]
					{
						new SkinDef.MeshReplacement
						{
							mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\ChristmasPack\\Meshes\\GunMesh.001.mesh"),
							renderer = renderers[3]
						},
						new SkinDef.MeshReplacement
						{
							mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\ChristmasPack\\Meshes\\GunMesh.mesh"),
							renderer = renderers[0]
						},
						new SkinDef.MeshReplacement
						{
							mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\ChristmasPack\\Meshes\\CommandoMesh.mesh"),
							renderer = renderers[6]
						}
					};
				});
				TryCatchThrow("Minion Skin Replacements", delegate
				{
					skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
				});
				TryCatchThrow("Projectile Ghost Replacements", delegate
				{
					skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
				});
				Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
				modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
				BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;
				// This event's subscriber, added in BeforeBodyCatalogInit, hands the skin to the
				// dynamic skin manager.
				CommandoBodySMandoSkinAdded(skin, bodyPrefab);
			}
			catch (FieldException ex)
			{
				ChristmasPackPlugin.InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + body + "\"");
				ChristmasPackPlugin.InstanceLogger.LogWarning("Field causing issue: " + ex.Message);
				ChristmasPackPlugin.InstanceLogger.LogError(ex.InnerException);
			}
			catch (Exception ex)
			{
				ChristmasPackPlugin.InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + body + "\"");
				ChristmasPackPlugin.InstanceLogger.LogError(ex);
			}
		}

		// Try catch exceptions
		private class FieldException : Exception
		{
			/// <summary>
			/// Used only as a wrapper: the message names the SkinDef field being set and the inner
			/// exception holds the actual failure.
			/// </summary>
			public FieldException(string message, Exception innerException) : base(message, innerException)
			{
			}
		}

		/// <summary>
		/// Runs one field assignment and rethrows any failure as a FieldException labelled with
		/// that field, for example "Renderer Infos" when a renderer index is out of range.
		/// </summary>
		private static void TryCatchThrow(string message, Action action)
		{
			try
			{
				// A null action does nothing here.
				action?.Invoke();
			}
			catch (Exception innerException)
			{
				// Throwing here ends the whole builder; the skin is then neither appended nor
				// announced.
				throw new FieldException(message, innerException);
			}
		}
	}
}

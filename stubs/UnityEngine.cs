// Stand-in for the Unity engine (UnityEngine and its Addressables package): plain objects in a
// hierarchy, with only the members this project calls. Nothing is rendered or simulated.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
	public class Object
	{
		private bool destroyed;

		public virtual string name { get; set; }

		// As in Unity, a destroyed object counts as missing.
		public static implicit operator bool(Object obj)
		{
			return (object)obj != null && !obj.destroyed;
		}

		// Copies the hierarchy of game objects, not their components but the Transform.
		public static GameObject Instantiate(GameObject original, Transform parent)
		{
			GameObject copy = Copy(original);
			copy.name = original.name + "(Clone)";
			copy.transform.SetParent(parent);
			return copy;
		}

		private static GameObject Copy(GameObject original)
		{
			GameObject copy = new GameObject(original.name);
			copy.SetActive(original.activeSelf);
			for (int i = 0; i < original.transform.childCount; i++)
			{
				Copy(original.transform.GetChild(i).gameObject).transform.SetParent(copy.transform);
			}
			return copy;
		}

		public static void Destroy(Object obj)
		{
			// Unity delays destruction to the end of the frame and also destroys a game object's
			// components and children; this stub flags only this object, at once, and detaches it.
			obj.destroyed = true;
			if (obj is Component component)
			{
				component.gameObject.components.Remove(component);
			}
			if (obj is GameObject gameObject)
			{
				gameObject.transform.SetParent(null);
			}
		}

		// One blank asset per key, made on first use and the same object after.
		internal static T LoadBlank<T>(Dictionary<object, Object> loaded, object key, string name) where T : Object, new()
		{
			if (!loaded.TryGetValue(key, out Object asset))
			{
				asset = new T { name = name };
				loaded[key] = asset;
			}
			return (T)asset;
		}
	}

	public class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();

		public GameObject() : this("New Game Object")
		{
		}

		public GameObject(string name)
		{
			this.name = name;
			AddComponent<Transform>();
		}

		public Transform transform { get { return (Transform)components[0]; } }

		public bool activeSelf { get; private set; } = true;

		public void SetActive(bool value)
		{
			activeSelf = value;
		}

		public T AddComponent<T>() where T : Component, new()
		{
			T component = new T { gameObject = this };
			components.Add(component);
			return component;
		}

		public T GetComponent<T>()
		{
			return components.OfType<T>().FirstOrDefault();
		}

		// Unity's order: this object's components, then each child's, depth-first in child order.
		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			List<T> found = new List<T>();
			CollectComponents(found, includeInactive);
			return found.ToArray();
		}

		private void CollectComponents<T>(List<T> found, bool includeInactive)
		{
			if (!includeInactive && !activeSelf)
			{
				return;
			}
			found.AddRange(components.OfType<T>());
			for (int i = 0; i < transform.childCount; i++)
			{
				transform.GetChild(i).gameObject.CollectComponents(found, includeInactive);
			}
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }

		public Transform transform { get { return gameObject.transform; } }

		public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

		public T GetComponent<T>()
		{
			return gameObject.GetComponent<T>();
		}
	}

	public class Transform : Component
	{
		private readonly List<Transform> children = new List<Transform>();

		public Transform parent { get; private set; }

		public int childCount { get { return children.Count; } }

		public Transform GetChild(int index)
		{
			return children[index];
		}

		public void SetParent(Transform newParent)
		{
			parent?.children.Remove(this);
			parent = newParent;
			newParent?.children.Add(this);
		}
	}

	public class MonoBehaviour : Component
	{
	}

	public class Renderer : Component
	{
		public Material sharedMaterial;
		public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
	}

	public class SkinnedMeshRenderer : Renderer
	{
		public Mesh sharedMesh;
		/// <summary>
		/// Unity's getter returns a new copy of the array on each read; this stub hands back the
		/// same array until bones is assigned.
		/// </summary>
		public Transform[] bones = new Transform[0];
	}

	public class ScriptableObject : Object
	{
		// Unity calls a new instance's Awake before handing it out.
		public static T CreateInstance<T>() where T : ScriptableObject, new()
		{
			T instance = new T();
			typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(instance, null);
			return instance;
		}
	}

	public class Material : Object
	{
		public Shader shader;
	}

	public class Shader : Object
	{
	}

	public class Mesh : Object
	{
	}

	public class Sprite : Object
	{
	}

	public class AnimationCurve
	{
	}

	public struct Vector3
	{
		public float x;
		public float y;
		public float z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}
	}

	// The bundle is a text file naming one asset a line; each loads as a blank asset named after
	// its file name.
	public class AssetBundle : Object
	{
		private readonly HashSet<string> assetNames;
		private readonly Dictionary<object, Object> loaded = new Dictionary<object, Object>();

		private AssetBundle(HashSet<string> assetNames)
		{
			this.assetNames = assetNames;
		}

		public static AssetBundle LoadFromStream(Stream stream)
		{
			return new AssetBundle(new HashSet<string>(new StreamReader(stream).ReadToEnd().Split('\n').Select(line => line.Trim())));
		}

		public T LoadAsset<T>(string name) where T : Object, new()
		{
			return assetNames.Contains(name) ? LoadBlank<T>(loaded, name, Path.GetFileNameWithoutExtension(name.Replace('\\', '/'))) : null;
		}
	}
}

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode
	{
		/// <summary>
		/// Unity also has TwoSided and ShadowsOnly, which this stub leaves out.
		/// </summary>
		Off,
		On
	}
}

namespace UnityEngine.AddressableAssets
{
	// The game's assets by address, each a blank asset named after its address.
	public static class Addressables
	{
		private static readonly Dictionary<object, Object> loaded = new Dictionary<object, Object>();

		public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object, new()
		{
			return new AsyncOperationHandle<T>(Object.LoadBlank<T>(loaded, key, key.ToString()));
		}
	}
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
	public struct AsyncOperationHandle<T>
	{
		private readonly T result;

		public AsyncOperationHandle(T result)
		{
			this.result = result;
		}

		public T WaitForCompletion()
		{
			// The result is ready at creation, unlike Addressables, where WaitForCompletion blocks
			// until loading ends.
			return result;
		}
	}
}

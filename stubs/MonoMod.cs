// Replacement of MonoMod.RuntimeDetour, handing on to Lib.Harmony: a hook delegate takes the place
// of a method, and its first parameter, orig, runs the method's own body. Enough for hooks of
// instance methods that return nothing.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using HarmonyLib;
using MonoMod.RuntimeDetour.HookGen;

namespace MonoMod.RuntimeDetour
{
	public class Hook
	{
		private readonly MethodBase from;
		private readonly Delegate to;

		public Hook(MethodBase from, Delegate to)
		{
			this.from = from;
			this.to = to;
		}

		public void Apply()
		{
			HookEndpointManager.Add(from, to);
		}
	}
}

namespace MonoMod.RuntimeDetour.HookGen
{
	public static class HookEndpointManager
	{
		private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");
		private static readonly Dictionary<MethodBase, Delegate> hooks = new Dictionary<MethodBase, Delegate>();

		// The hooked methods whose delegate is running on this thread: a call of one of them from
		// there, orig's call among them, runs the method's own body.
		[ThreadStatic]
		private static HashSet<MethodBase> running;

		public static void Add(MethodBase method, Delegate hook)
		{
			if (method == null)
			{
				throw new ArgumentNullException(nameof(method));
			}
			hooks[method] = hook;
			harmony.Patch(method, new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic)));
		}

		public static void Remove(MethodBase method, Delegate hook)
		{
			if (method == null)
			{
				throw new ArgumentNullException(nameof(method));
			}
			hooks.Remove(method);
			harmony.Unpatch(method, HarmonyPatchType.Prefix, harmony.Id);
		}

		private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
		{
			running = running ?? new HashSet<MethodBase>();
			if (!hooks.TryGetValue(__originalMethod, out Delegate hook) || !running.Add(__originalMethod))
			{
				return true;
			}
			try
			{
				Type origType = hook.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
				object[] hookArgs = new object[__args.Length + 2];
				hookArgs[0] = Delegate.CreateDelegate(origType, (MethodInfo)__originalMethod);
				hookArgs[1] = __instance;
				__args.CopyTo(hookArgs, 2);
				hook.DynamicInvoke(hookArgs);
			}
			catch (TargetInvocationException e)
			{
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
			}
			finally
			{
				running.Remove(__originalMethod);
			}
			return false;
		}
	}
}

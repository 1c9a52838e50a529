// Small working replacement of UIExtenderEx, which no registry here serves: view-model mixins and prefab
// inserts, applied to the game's view models and prefab loader through the real Harmony.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using Bannerlord.UIExtenderEx.Attributes;
using Bannerlord.UIExtenderEx.Prefabs;
using Bannerlord.UIExtenderEx.ViewModels;
using HarmonyLib;
using TaleWorlds.Library;

namespace Bannerlord.UIExtenderEx.Attributes
{
    /// <summary>Marks a mixin; its OnRefresh runs after the view model's method of this name.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ViewModelMixinAttribute : Attribute
    {
        public ViewModelMixinAttribute(string refreshMethodName)
        {
            RefreshMethodName = refreshMethodName;
        }

        public string RefreshMethodName { get; }
    }

    /// <summary>Marks a prefab patch for the prefab of this name, at the node that the XPath selects.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PrefabExtensionAttribute : Attribute
    {
        public PrefabExtensionAttribute(string movie, string xPath)
        {
            Movie = movie;
            XPath = xPath;
        }

        public string Movie { get; }
        public string XPath { get; }
    }
}

namespace Bannerlord.UIExtenderEx.ViewModels
{
    public abstract class BaseViewModelMixin<TViewModel> where TViewModel : ViewModel
    {
        protected BaseViewModelMixin(TViewModel vm)
        {
            ViewModel = vm;
        }

        protected TViewModel ViewModel { get; }

        /// <summary>
        /// UIExtenderEx's base mixin also has an OnFinalize hook, run when the view model is
        /// finalized; this stub has only OnRefresh, so a mixin gets no finalize call.
        /// </summary>
        public virtual void OnRefresh()
        {
        }

        protected void OnPropertyChanged(string propertyName)
        {
            ViewModel?.OnPropertyChanged(propertyName);
        }
    }
}

namespace Bannerlord.UIExtenderEx.Prefabs
{
    /// <summary>Inserts its document's root element as child number Position of the selected node.</summary>
    public abstract class PrefabExtensionInsertPatch
    {
        public abstract string Id { get; }
        public virtual int Position => int.MaxValue;
        public abstract XmlDocument GetPrefabExtension();
    }
}

namespace Bannerlord.UIExtenderEx
{
    public sealed class UIExtender
    {
        private static readonly List<UIExtender> Enabled = new List<UIExtender>();

        private readonly Harmony _harmony;
        private readonly List<(Type Mixin, Type ViewModel, string Refresh)> _mixins = new List<(Type, Type, string)>();
        private readonly List<(string Prefab, string XPath, PrefabExtensionInsertPatch Patch)> _inserts = new List<(string, string, PrefabExtensionInsertPatch)>();
        private readonly ConditionalWeakTable<ViewModel, List<object>> _attached = new ConditionalWeakTable<ViewModel, List<object>>();

        private UIExtender(string id)
        {
            _harmony = new Harmony(id);
        }

        public static UIExtender Create(string id) => new UIExtender(id);

        /// <summary>Finds the [ViewModelMixin] and [PrefabExtension] types in the assembly.</summary>
        public void Register(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
            {
                if (type.GetCustomAttribute<ViewModelMixinAttribute>() is { } mixin)
                {
                    Type baseType = type.BaseType;
                    while (!baseType.IsGenericType || baseType.GetGenericTypeDefinition() != typeof(BaseViewModelMixin<>))
                    {
                        baseType = baseType.BaseType;
                    }
                    _mixins.Add((type, baseType.GetGenericArguments()[0], mixin.RefreshMethodName));
                }
                if (type.GetCustomAttribute<PrefabExtensionAttribute>() is { } prefab)
                {
                    _inserts.Add((prefab.Movie, prefab.XPath, (PrefabExtensionInsertPatch)Activator.CreateInstance(type)));
                }
            }
        }

        public void Enable()
        {
            foreach (var mixin in _mixins)
            {
                _harmony.Patch(AccessTools.Method(mixin.ViewModel, mixin.Refresh), postfix: Handler(nameof(RefreshPostfix)));
            }
            _harmony.Patch(AccessTools.Method(typeof(ViewModel), nameof(ViewModel.GetPropertyValue)), prefix: Handler(nameof(GetPropertyValuePrefix)));
            _harmony.Patch(AccessTools.Method(typeof(ViewModel), nameof(ViewModel.ExecuteCommand)), prefix: Handler(nameof(ExecuteCommandPrefix)));
            _harmony.Patch(AccessTools.Method(typeof(PrefabLoader), nameof(PrefabLoader.Load)), postfix: Handler(nameof(LoadPostfix)));
            Enabled.Add(this);
        }

        /// <summary>Undoes Enable: unpatches by this extender's own Harmony id.</summary>
        public void Deregister()
        {
            Enabled.Remove(this);
            _harmony.UnpatchAll(_harmony.Id);
        }

        private static HarmonyMethod Handler(string name) => new HarmonyMethod(AccessTools.Method(typeof(UIExtender), name));

        /// <summary>The view model's mixins of every enabled extender, each made on first use.</summary>
        private static IEnumerable<object> MixinsOf(ViewModel vm)
        {
            return Enabled.SelectMany(extender => extender._attached.GetValue(vm, v => extender._mixins
                .Where(m => m.ViewModel.IsInstanceOfType(v))
                .Select(m => Activator.CreateInstance(m.Mixin, v))
                .ToList()));
        }

        private static void RefreshPostfix(ViewModel __instance)
        {
            foreach (object mixin in MixinsOf(__instance).ToList())
            {
                mixin.GetType().GetMethod("OnRefresh").Invoke(mixin, null);
            }
        }

        private static bool GetPropertyValuePrefix(ViewModel __instance, string name, ref object __result)
        {
            foreach (object mixin in MixinsOf(__instance))
            {
                PropertyInfo property = mixin.GetType().GetProperty(name);
                if (property != null && property.IsDefined(typeof(DataSourceProperty)))
                {
                    __result = property.GetValue(mixin);
                    return false;
                }
            }
            return true;
        }

        private static bool ExecuteCommandPrefix(ViewModel __instance, string name, object[] args)
        {
            foreach (object mixin in MixinsOf(__instance))
            {
                MethodInfo method = mixin.GetType().GetMethod(name);
                if (method != null && method.IsDefined(typeof(DataSourceMethod)))
                {
                    method.Invoke(mixin, args);
                    return false;
                }
            }
            return true;
        }

        private static void LoadPostfix(string name, XmlDocument __result)
        {
            foreach (var insert in Enabled.SelectMany(extender => extender._inserts).Where(i => i.Prefab == name))
            {
                XmlNode target = __result.SelectSingleNode(insert.XPath);
                if (target == null)
                {
                    continue;
                }

                XmlNode node = __result.ImportNode(insert.Patch.GetPrefabExtension().DocumentElement, true);
                target.InsertBefore(node, insert.Patch.Position < target.ChildNodes.Count ? target.ChildNodes[insert.Patch.Position] : null);
            }
        }
    }
}

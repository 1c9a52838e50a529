// Stand-in of the game (TaleWorlds.Core, TaleWorlds.MountAndBlade): the game, the base of a module's
// submodule, and the module loader that reads each module's SubModule.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.Core;

namespace TaleWorlds.Core
{
    public class Game
    {
    }
}

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnSubModuleLoad()
        {
        }

        protected internal virtual void OnSubModuleUnloaded()
        {
        }

        public virtual void OnGameInitializationFinished(Game game)
        {
        }
    }

    public class ModuleLoader
    {
        private readonly List<MBSubModuleBase> _subModules = new List<MBSubModuleBase>();

        /// <summary>
        /// Reads each &lt;Id&gt;/SubModule.xml in the folder, loads the assembly that DLLName names (from
        /// the program's own assemblies), creates SubModuleClassType and calls its OnSubModuleLoad.
        /// DependedModules is not read: the modules it names are not folders here.
        /// </summary>
        public void Load(string modulesFolder)
        {
            foreach (string moduleFolder in Directory.GetDirectories(modulesFolder).OrderBy(f => f, StringComparer.Ordinal))
            {
                string file = Path.Combine(moduleFolder, "SubModule.xml");
                if (!File.Exists(file))
                {
                    continue;
                }

                foreach (XElement entry in XDocument.Load(file).Descendants("SubModule"))
                {
                    string dllName = entry.Element("DLLName").Attribute("value").Value;
                    string typeName = entry.Element("SubModuleClassType").Attribute("value").Value;
                    Assembly assembly = Assembly.Load(Path.GetFileNameWithoutExtension(dllName));
                    var subModule = (MBSubModuleBase)Activator.CreateInstance(assembly.GetType(typeName, true));
                    _subModules.Add(subModule);
                    subModule.OnSubModuleLoad();
                }
            }
        }

        public void OnGameInitializationFinished(Game game)
        {
            _subModules.ForEach(s => s.OnGameInitializationFinished(game));
        }

        public void Unload()
        {
            _subModules.ForEach(s => s.OnSubModuleUnloaded());
            _subModules.Clear();
        }
    }
}

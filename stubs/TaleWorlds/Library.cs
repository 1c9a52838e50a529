// Stand-in of the game (TaleWorlds.Library): its log, its view models as the UI's bindings reach them, and
// its prefab loader. The members that the UIExtenderEx stand-in patches are never inlined.
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;

namespace TaleWorlds.Library
{
    public static class Debug
    {
        public enum DebugColor { White }

        public static void Print(string message, int logLevel = 0, DebugColor color = DebugColor.White)
        {
            Console.WriteLine(message);
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DataSourceProperty : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class DataSourceMethod : Attribute
    {
    }

    public abstract class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void RefreshValues()
        {
        }

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>What a prefab's "@name" binding reads: a [DataSourceProperty] property, else null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public object GetPropertyValue(string name)
        {
            PropertyInfo property = GetType().GetProperty(name);
            return property != null && property.IsDefined(typeof(DataSourceProperty)) ? property.GetValue(this) : null;
        }

        /// <summary>What a prefab's Command.Click does: calls a [DataSourceMethod] method.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExecuteCommand(string name, object[] args)
        {
            MethodInfo method = GetType().GetMethod(name);
            if (method != null && method.IsDefined(typeof(DataSourceMethod)))
            {
                method.Invoke(this, args);
            }
        }
    }

    public static class PrefabLoader
    {
        /// <summary>Loads a prefab by name from the GUI folder beside the program.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static XmlDocument Load(string name)
        {
            var document = new XmlDocument();
            document.Load(Path.Combine(AppContext.BaseDirectory, "GUI", name + ".xml"));
            return document;
        }
    }
}

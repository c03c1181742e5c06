// Stand-in for AgGateway ADAPT's PluginManager (not served): finds the ADAPT plugins (classes that
// implement IPlugin) in the assemblies of a folder. No maker's plugin is installed with this program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AgGateway.ADAPT.ApplicationDataModel.ADM;

namespace AgGateway.ADAPT.PluginManager
{
    public class PluginFactory
    {
        private readonly Dictionary<string, Type> _plugins = new Dictionary<string, Type>();

        /// <summary>Looks through the .dll files of the folder for plugins.</summary>
        public PluginFactory(string pluginPath)
        {
            if (!Directory.Exists(pluginPath))
            {
                throw new DirectoryNotFoundException("The plugin folder '" + pluginPath + "' does not exist.");
            }
            foreach (var file in Directory.GetFiles(pluginPath, "*.dll"))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(file).GetTypes();
                }
                catch (Exception e) when (e is BadImageFormatException || e is FileLoadException || e is ReflectionTypeLoadException)
                {
                    continue; // not a .NET assembly, or one that can't load here
                }
                foreach (var type in types.Where(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface && t.GetConstructor(Type.EmptyTypes) != null))
                {
                    var name = ((IPlugin)Activator.CreateInstance(type)).Name;
                    if (name != null && !_plugins.ContainsKey(name))
                    {
                        _plugins.Add(name, type);
                    }
                }
            }
        }

        /// <summary>The names of the plugins found.</summary>
        public List<string> AvailablePlugins => _plugins.Keys.ToList();

        /// <summary>A new instance of the named plugin.</summary>
        public IPlugin GetPlugin(string pluginName)
        {
            if (!_plugins.TryGetValue(pluginName, out var type))
            {
                throw new KeyNotFoundException("There is no ADAPT plugin named '" + pluginName + "'.");
            }
            return (IPlugin)Activator.CreateInstance(type);
        }
    }
}

using System.Collections.Generic;
using System.Collections.ObjectModel;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.PluginManager;

namespace ImportExportLib.JDAdaptHelpers
{
    /// <summary>Reads a data folder with every ADAPT plugin found in the plugin folder.</summary>
    public class DataProvider
    {
        public PluginFactory PluginFactory { get; private set; }

        public ObservableCollection<string> AvailablePlugins { get; } = new ObservableCollection<string>();

        public void Initialize(string pluginPath)
        {
            PluginFactory = new PluginFactory(pluginPath);
            AvailablePlugins.Clear();
            foreach (var name in PluginFactory.AvailablePlugins)
            {
                AvailablePlugins.Add(name);
            }
        }

        public IList<ApplicationDataModel> Import(string dataPath, string initializeString)
        {
            var models = new List<ApplicationDataModel>();
            foreach (var name in AvailablePlugins)
            {
                var plugin = PluginFactory.GetPlugin(name);
                plugin.Initialize(initializeString);
                var imported = plugin.Import(dataPath);
                if (imported != null)
                {
                    models.AddRange(imported);
                }
            }

            return models;
        }
    }
}

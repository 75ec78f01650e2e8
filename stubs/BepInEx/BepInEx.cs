// Stand-in for BepInEx (BepInEx, BepInEx.Bootstrap): the plug-in attribute, the plug-in base class,
// the folder paths and the chain loader's list of loaded plug-ins. The host side is StandIn.BepInExHost.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>Marks a class as a plug-in: its unique GUID and display name (the version is not read).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>What the chain loader knows about one loaded plug-in.</summary>
    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>
    /// The base of every plug-in. Its constructor, which runs before Awake, reads the class's
    /// [BepInPlugin] and builds Info, Logger (named after the plug-in) and Config
    /// (Paths.ConfigPath/&lt;GUID&gt;.cfg, read if it exists).
    /// </summary>
    public partial class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null)
            {
                throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute.");
            }
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    /// <summary>BepInEx's folders. The host sets the root (StandIn.BepInExHost.Reset).</summary>
    public static partial class Paths
    {
        public static string BepInExRootPath { get; internal set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");

        /// <summary>The config folder: &lt;BepInExRootPath&gt;/config.</summary>
        public static string ConfigPath { get; internal set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>The chain loader: the loaded plug-ins by GUID.</summary>
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace StandIn
{
    /// <summary>
    /// Host side of the BepInEx stand-in: sets the BepInEx folder, loads plug-ins as the chain loader
    /// does, and keeps every line any ManualLogSource has logged.
    /// </summary>
    public static partial class BepInExHost
    {
        /// <summary>Every line logged by any ManualLogSource since the last Reset, as "[Level: Source] text".</summary>
        public static List<string> LogLines { get; } = new List<string>();

        /// <summary>
        /// Sets BepInExRootPath to rootPath and ConfigPath to rootPath/config (creating that folder),
        /// and empties the chain loader's list and the logged lines.
        /// </summary>
        public static void Reset(string rootPath)
        {
            string root = Path.GetFullPath(rootPath);
            BepInEx.Paths.BepInExRootPath = root;
            BepInEx.Paths.ConfigPath = Path.Combine(root, "config");
            Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            BepInEx.Bootstrap.Chainloader.PluginInfos.Clear();
            LogLines.Clear();
        }

        /// <summary>
        /// Loads a plug-in as the chain loader does: a GameObject named after the plug-in gets the
        /// component (its constructor builds Logger, Config and Info, then Awake runs); the plug-in
        /// is then listed in Chainloader.PluginInfos under its GUID.
        /// </summary>
        public static T Load<T>() where T : BepInEx.BaseUnityPlugin
        {
            var metadata = (BepInEx.BepInPlugin)Attribute.GetCustomAttribute(typeof(T), typeof(BepInEx.BepInPlugin));
            if (metadata == null)
            {
                throw new InvalidOperationException($"{typeof(T).FullName} has no [BepInPlugin] attribute.");
            }
            var gameObject = new UnityEngine.GameObject(metadata.Name);
            T plugin = gameObject.AddComponent<T>();
            BepInEx.Bootstrap.Chainloader.PluginInfos[metadata.GUID] = plugin.Info;
            return plugin;
        }
    }
}

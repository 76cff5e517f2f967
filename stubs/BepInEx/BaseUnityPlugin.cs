// Stand-in for BepInEx's plug-in base class (BaseUnityPlugin) and its PluginInfo record.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // The engine stand-in creates components with Activator.CreateInstance before Awake,
        // so the plug-in's identity, log and config are set up here.
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null) throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");
            // Reuse the record the Chainloader registered, if any.
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info))
                info = new PluginInfo { Metadata = meta };
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

// Stand-in for BepInEx.BaseUnityPlugin and PluginInfo: a plug-in is a MonoBehaviour with its config file, log and identity.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>What the loader knows of a loaded plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        /// <summary>The plug-in's assembly file.</summary>
        public string Location { get; set; }
        public BaseUnityPlugin Instance { get; set; }

        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    /// <summary>
    /// The base of a plug-in class. Created by the host (AddComponent on a GameObject), it reads its
    /// [BepInPlugin] attribute, opens &lt;Paths.ConfigPath&gt;/&lt;GUID&gt;.cfg, makes its log source and enters
    /// <see cref="Chainloader.PluginInfos"/>, all before its Awake runs.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException($"{GetType()} has no [BepInPlugin] attribute.");
            if (Paths.ConfigPath == null) throw new InvalidOperationException("Paths.SetPaths must be called before a plug-in is created.");
            Info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location, Instance = this };
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
            Chainloader.PluginInfos[metadata.GUID] = Info;
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

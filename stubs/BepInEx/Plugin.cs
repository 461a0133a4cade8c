// Stand-in for the BepInEx loader's plug-in side: the BepInPlugin attribute, BaseUnityPlugin
// (Config, Logger), PluginInfo, Paths and the Chainloader's list of loaded plug-ins.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        // Stub-only setter: the host and the tests point it at a folder of their own.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    // The metadata is read from the class's attribute when the component is made and the config
    // file is opened; the loader (the host) lists the plug-in in Chainloader.PluginInfos.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null) throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute");
            Logger = Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Stub-only setters: the host makes the manager object and adds the plug-ins to it.
        public static GameObject ManagerObject { get; set; }
        public static Dictionary<string, PluginInfo> PluginInfos { get; set; } = new Dictionary<string, PluginInfo>();
    }
}

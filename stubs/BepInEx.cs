// Stand-in for the mod loader (BepInEx), not the loader: the plug-in's attribute, base class and
// logger. Loading is the example's part.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        public BepInPlugin(string GUID, string Name, string Version) {
            this.Name = Name;
        }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour {
        protected BaseUnityPlugin() {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging {
    public class ManualLogSource {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + sourceName + "] " + data);
    }
}

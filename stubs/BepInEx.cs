// Stand-in for BepInEx, the plug-in loader: the plug-in attributes, the plug-in base class and its
// config file, kept as BepInEx/config/<GUID>.cfg under the working folder in BepInEx's plain form.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID,string Name,string Version):Attribute{public string GUID{get;}=GUID;public string Name{get;}=Name;}
    [AttributeUsage(AttributeTargets.Class,AllowMultiple=true)]
    public sealed class BepInDependency(string DependencyGUID,string MinimumVersion):Attribute;
    public abstract class BaseUnityPlugin:MonoBehaviour
    {
        public ConfigFile Config{get;}
        protected BaseUnityPlugin(){Config=new(Path.Combine("BepInEx","config",GetType().GetCustomAttribute<BepInPlugin>().GUID+".cfg"));}
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>(T value){public T Value{get;set;}=value;}
    public sealed class ConfigFile(string path)
    {
        // Reads the entry from the file when it is there, else writes its default there.
        public ConfigEntry<bool> Bind(string section,string key,bool defaultValue,string description)
        {
            string current=null;
            foreach(var line in File.Exists(path)?File.ReadAllLines(path):[])
            {
                var l=line.Trim();
                if(l.StartsWith('['))current=l.Trim('[',']');
                else if(current==section&&l.Split('=',2) is [var k,var v]&&k.Trim()==key)return new(bool.Parse(v.Trim()));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllText(path,$"[{section}]\n\n# {description}\n{key} = {(defaultValue?"true":"false")}\n\n");
            return new(defaultValue);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Example;
using WiresNotificationOverhaul;
using Xunit;

// The plug-in's state is static and its patches are global: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// Each test lays out the example's world in a fresh config folder and loads the plug-in into it.
public abstract class PluginTest : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("notification-overhaul-").FullName;
    protected Host Host;

    protected PluginTest()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
    }

    protected string ConfigPath => Path.Combine(_folder, WiresNotificationOverhaulPlugin.PluginGuid + ".cfg");

    protected void Start() => Host = Host.Start(_folder);

    // The first line of the config file, as a given version of the plug-in writes it.
    protected static string Stamp(string version) => "## Settings file was created by plugin " + WiresNotificationOverhaulPlugin.PluginName + " v" + version;

    protected void WriteConfig(params string[] lines) => File.WriteAllLines(ConfigPath, lines);

    protected void Run(params string[] events)
    {
        foreach (string line in events) Assert.Equal("", Host.Do(line));
    }

    // The panel's rows after one short frame.
    protected List<Host.Row> Rows()
    {
        Run("tick 0.01");
        return Host.Rows();
    }

    protected string[] Texts() => Rows().Select(row => row.Text).ToArray();

    protected string Setting(string section, string key) => Host.Plugin.Config[section, key].GetSerializedValue();

    // The value the config file holds for the key in that section, or null.
    protected string Saved(string section, string key)
    {
        string current = null;
        foreach (string line in File.ReadAllLines(ConfigPath))
        {
            if (line.StartsWith("[")) current = line.Trim('[', ']');
            else if (current == section && line.StartsWith(key + " = ")) return line.Substring(key.Length + 3);
        }
        return null;
    }

    public void Dispose()
    {
        if (Host != null)
        {
            UnityEngine.Object.Destroy(Host.MessageHud);
            UnityEngine.Object.Destroy(Host.Plugin);
        }
        Localization.instance = null;
        Directory.Delete(_folder, true);
    }
}

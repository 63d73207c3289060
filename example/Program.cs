// The host's part in starting the plug-in, with the in-memory front of stubs/Resto.Front.Api: find
// the IFrontPlugin class in the built plug-in, read its licence module id and ask the licence check.
// The stand-in's check refuses every module, so, as the real front does, the plug-in is not created.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.InMemory;

public static class Program
{
    public static int Main()
    {
        var dataDirectory = Path.Combine(Path.GetTempPath(), "joinleader-example");
        Directory.CreateDirectory(dataDirectory);
        new InMemoryFront(dataDirectory).Install();

        var plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LormeDor.Plugins.Front.JoinLeader.dll"));
        Type[] types;
        // WPF is not under Mono: the window types do not load, the others do.
        try { types = plugin.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
        var pluginType = types.Single(t => typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract);
        var moduleId = pluginType.GetCustomAttribute<PluginLicenseModuleIdAttribute>().ModuleId;
        Console.WriteLine($"Plug-in {pluginType.FullName}, licence module {moduleId}");

        if (!InMemoryFront.IsLicenseGranted(moduleId))
        {
            Console.WriteLine($"The licence for module {moduleId} is not granted: the plug-in is not started.");
            return 1;
        }
        using ((IFrontPlugin)Activator.CreateInstance(pluginType))
            Console.WriteLine("Plug-in started.");
        return 0;
    }
}

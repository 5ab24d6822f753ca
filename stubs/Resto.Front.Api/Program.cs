// Part of the iikoFront stand-in: the host's start. Sets up the in-memory front, constructs the plug-ins of the
// assembly named on the command line as the front does, waits for Enter (or the end of input), disposes them.
namespace Resto.Front.Api.InMemory;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("Usage: Resto.Front.Api.exe PLUGIN.dll [CONFIGS_DIR]");
            return 2;
        }
        var front = Front.CreateDefault(args.Length > 1 ? args[1] : null);
        var path = Path.GetFullPath(args[0]);
        // one Resto.Front.Api for all: the plug-in's reference is this very assembly
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) => new AssemblyName(e.Name).Name == "Resto.Front.Api" ? typeof(Front).Assembly : null;
        front.Log.Info($"Front started: configs in {front.ConfigsDirectory}; loading {path}");

        Type[] types;
        try { types = Assembly.LoadFrom(path).GetTypes(); }
        catch (ReflectionTypeLoadException e)
        {
            foreach (var m in e.LoaderExceptions.Select(x => x.Message).Distinct()) Console.Error.WriteLine("Type load failed: " + m);
            types = e.Types.Where(t => t != null).ToArray();
        }

        var plugins = new List<IFrontPlugin>();
        foreach (var type in types.Where(IsPlugin).ToList())
            try
            {
                plugins.Add((IFrontPlugin)Activator.CreateInstance(type));
                front.Log.Info($"Plug-in {type.FullName} started.");
            }
            catch (Exception e) { Print($"Plug-in {type.FullName} failed to start", e); }

        Console.WriteLine("Front is running. Press Enter to stop.");
        Console.ReadLine();
        foreach (var p in plugins)
            try { p.Dispose(); }
            catch (Exception e) { Print($"Plug-in {p.GetType().FullName} failed to stop", e); }
        front.Log.Info("Front stopped.");
        return 0;
    }

    private static bool IsPlugin(Type t)
    {
        try { return t.IsPublic && t.IsClass && !t.IsAbstract && typeof(IFrontPlugin).IsAssignableFrom(t); }
        catch (Exception) { return false; } // a type whose fields cannot load is no plug-in
    }

    private static void Print(string what, Exception e)
    {
        Console.Error.WriteLine(what + ":");
        for (; e != null; e = e.InnerException)
            Console.Error.WriteLine($"  {e.GetType().FullName}: {e.Message}" + (e.InnerException == null ? Environment.NewLine + e.StackTrace : ""));
    }
}

// Does what Revit does for the add-in, on the stand-in of Revit's API (stubs/Revit), and no more.
using System.IO;
using System.Runtime.Loader;
using System.Windows;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var addinPath = Path.GetFullPath(args.Length > 0 ? args[0] : "003_Tortabex/bin/Debug/net8.0-windows/Pixy.addin");
        var addin = XDocument.Load(addinPath).Root.Element("AddIn");
        var dll = Path.Combine(Path.GetDirectoryName(addinPath), addin.Element("Assembly").Value);
        Console.WriteLine($"{addinPath}: {addin.Element("FullClassName").Value} in {dll}");

        // RevitAPI, RevitAPIUI and AdWindows bind to this host's copies; the add-in's other
        // dependencies come from its own output folder, as its deps.json names them.
        var deps = new AssemblyDependencyResolver(dll);
        AssemblyLoadContext.Default.Resolving += (context, name) =>
            deps.ResolveAssemblyToPath(name) is string path ? context.LoadFromAssemblyPath(path) : null;
        var assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(dll);
        var app = (IExternalApplication)assembly.CreateInstance(addin.Element("FullClassName").Value);

        var ui = new UIControlledApplication();
        Console.WriteLine("OnStartup: " + app.OnStartup(ui));
        var buttons = new List<RibbonButton>();
        foreach (var tab in ui.TabNames)
            foreach (var panel in ui.GetRibbonPanels(tab))
            {
                Console.WriteLine($"tab {tab}, panel {panel.Name}");
                foreach (var item in panel.GetItems())
                {
                    Console.WriteLine($"  {item.Name}: {item.ItemText.Replace('\n', ' ')} ({(item as RibbonButton)?.ClassName})");
                    if (item is RibbonButton button) buttons.Add(button);
                }
            }

        if (args.Length > 1)
        {
            // The command runs on the WPF dispatcher, which runs until its last window closes.
            var button = buttons.Single(b => b.Name == args[1]);
            var command = (IExternalCommand)assembly.CreateInstance(button.ClassName);
            var uiApp = new UIApplication(null);
            uiApp.ActiveUIDocument = new UIDocument(new Document(uiApp.Application), uiApp);
            var wpf = Application.Current ?? new Application();
            wpf.ShutdownMode = ShutdownMode.OnLastWindowClose;
            wpf.Dispatcher.InvokeAsync(() =>
            {
                string message = null;
                Console.WriteLine($"{button.ClassName}.Execute: {command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet())} {message}");
                if (wpf.Windows.Count == 0) wpf.Shutdown();
            });
            wpf.Run();
        }
        Console.WriteLine("OnShutdown: " + app.OnShutdown(ui));
    }
}

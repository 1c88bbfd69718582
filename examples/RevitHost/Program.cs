// Does what Revit does for the add-in, on the stand-in of Revit's API (stubs/Revit), and no more.
using System.IO;
using System.Runtime.Loader;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Ribbon = Autodesk.Windows;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var addinPath = Path.GetFullPath(args.Length > 0 ? args[0] : "Tortabex/bin/Debug/net8.0-windows/Pixy.addin");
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
        // The ribbon the add-in made is shown in AdWindows' ribbon too; an item's id ends in % + the button's name.
        var buttons = new List<RibbonButton>();
        Ribbon.ComponentManager.Ribbon = new Ribbon.RibbonControl();
        foreach (var tab in ui.TabNames)
        {
            var shownTab = new Ribbon.RibbonTab { Id = tab, Title = tab, IsActive = true };
            Ribbon.ComponentManager.Ribbon.Tabs.Add(shownTab);
            foreach (var panel in ui.GetRibbonPanels(tab))
            {
                Console.WriteLine($"tab {tab}, panel {panel.Name}");
                var source = new Ribbon.RibbonPanelSource { Id = tab + "%" + panel.Name, Title = panel.Title };
                shownTab.Panels.Add(new Ribbon.RibbonPanel { Source = source });
                foreach (var item in panel.GetItems())
                {
                    Console.WriteLine($"  {item.Name}: {item.ItemText.Replace('\n', ' ')} ({(item as RibbonButton)?.ClassName})");
                    source.Items.Add(new Ribbon.RibbonItem { Id = source.Id + "%" + item.Name, Text = item.ItemText, IsEnabled = item.Enabled, IsVisible = item.Visible });
                    if (item is RibbonButton button) buttons.Add(button);
                }
            }
        }

        if (args.Length > 1)
        {
            // Commands run on the WPF dispatcher, which runs until no window has been open for 10 s.
            var uiApp = new UIApplication(null);
            uiApp.ActiveUIDocument = new UIDocument(new Document(uiApp.Application), uiApp);
            var wpf = Application.Current ?? new Application();
            wpf.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var inCall = false;
            var lastWindow = DateTime.Now;
            void Run(RibbonButton button)
            {
                string message = null;
                var command = (IExternalCommand)assembly.CreateInstance(button.ClassName);
                Console.WriteLine($"{button.ClassName}.Execute: {command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet())} {message}");
            }
            // While the dispatcher is idle and no call is running: Idling, the raised external events, then the posted commands.
            new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.ApplicationIdle, (_, _) =>
            {
                if (inCall) return;
                inCall = true;
                ui.OnIdling(new IdlingEventArgs());
                uiApp.OnIdling(new IdlingEventArgs());
                ExternalEvent.RunPending(uiApp);
                for (; uiApp.PostedCommands.Count > 0; uiApp.PostedCommands.RemoveAt(0))
                    Run(buttons.Single(b => uiApp.PostedCommands[0].Name.EndsWith("%" + b.Name)));
                inCall = false;
                if (wpf.Windows.Count > 0) lastWindow = DateTime.Now;
                else if (DateTime.Now - lastWindow > TimeSpan.FromSeconds(10)) wpf.Shutdown();
            }, wpf.Dispatcher);
            wpf.Dispatcher.InvokeAsync(() =>
            {
                inCall = true;
                Run(buttons.Single(b => b.Name == args[1]));
                inCall = false;
            });
            wpf.Run();
        }
        Console.WriteLine("OnShutdown: " + app.OnShutdown(ui));
    }
}

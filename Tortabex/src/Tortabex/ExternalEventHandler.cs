using System;
using Autodesk.Revit.UI;

namespace Tortabex
{
    // Simple External Event Handler for general actions
    public class ExternalEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Runs on each raise of the owning external event, inside the host's API context. A null
        /// Action makes Execute a no-op, so the handler can be raised before an action is assigned.
        /// </summary>
        public Action<UIApplication> Action { get; set; }
        public void Execute(UIApplication app) => Action?.Invoke(app);
        public string GetName() => "Pixy Action Handler";
    }
}

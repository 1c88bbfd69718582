using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.Windows;

namespace Tortabex
{
    /// <summary>
    /// Revit IExternalEventHandler. Runs on Revit main thread when ExternalEvent.Raise() is called.
    /// Invokes Operation(app, doc, uidoc); caller must set Operation before raising.
    /// </summary>
    public sealed class ImageToBlocksExternalHandler : IExternalEventHandler
    {
        /// <summary>Callback executed on Revit thread. Set before Raise.</summary>
        public Action<Document, UIDocument, UIApplication> Operation { get; set; }

        /// <summary>Optional. Called after Operation completes (or fails) with (success, errorMessage).</summary>
        public Action<bool, string> OnComplete { get; set; }

        /// <summary>IExternalEventHandler.Execute — runs on Revit main thread.</summary>
        public void Execute(UIApplication app)
        {
            bool ok = false;
            string err = null;
            var op = Operation;
            // Clearing Operation before running it means each raise runs the callback at most
            // once; a second raise without a new Operation reports "No operation set." rather than
            // repeating the job.
            Operation = null;
            try
            {
                if (op == null) { err = "No operation set."; }
                else if (app?.ActiveUIDocument == null) { err = "No active document or view."; }
                else
                {
                    op(app.ActiveUIDocument.Document, app.ActiveUIDocument, app);
                    ok = true;
                }
            }
            catch (Exception ex) { err = ex.Message; }

            // OnComplete is read once into a local so the queued callback keeps the handler
            // present at this point. It is posted asynchronously to the WPF dispatcher, so
            // reporting never blocks Revit's thread, and nothing is reported when no WPF
            // application exists.
            var done = OnComplete;
            if (done != null)
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => done(ok, err)));
        }

        /// <summary>IExternalEventHandler.GetName — returns handler display name for Revit.</summary>
        public string GetName() => "Pixy Image to Blocks";
    }
}

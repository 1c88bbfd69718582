/*
 * Queues work for a Revit external event and runs it when Revit calls Execute in API context. The
 * public overloads pass each action through PixyExecution.CaptureWork, while EnqueueCaptured
 * queues an action as given.
 */
using System;
using System.Collections.Concurrent;
using Autodesk.Revit.UI;

namespace Tortabex
{
    public class ToolExecutionHandler : IExternalEventHandler
    {
        private readonly ConcurrentQueue<Action<UIApplication>> _pendingActions = new();

        public void EnqueueExecution(Action action)
        {
            if (action != null)
                EnqueueExecution(app => action());
        }

        public void EnqueueExecution(Action<UIApplication>? action)
        {
            if (action != null)
                _pendingActions.Enqueue(Pet.Execution.PixyExecution.CaptureWork(action));
        }

        internal void EnqueueCaptured(Action<UIApplication> action)
        {
            _pendingActions.Enqueue(action);
        }

        public void Execute(UIApplication app)
        {
            // Runs until the queue is empty, including actions added during the loop; a failing
            // action shows an error and the rest still run.
            while (_pendingActions.TryDequeue(out var action))
            {
                try
                {
                    action?.Invoke(app);
                }
                catch (System.Exception ex)
                {
                    // If the message box itself fails, the error is dropped so the remaining
                    // actions still run.
                    try
                    {
                        Tortabex.ModernMessageBox.Show(
                            "The tool failed: " + ex.GetType().Name + ": " + ex.Message,
                            "Pixy",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Error);
                    }
                    catch
                    {
                    }
                }
            }
        }

        public string GetName() => "Pixy Tools Executor";
    }
}

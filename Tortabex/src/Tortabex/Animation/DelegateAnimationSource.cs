/*
 * Adapts a capture delegate into an IAnimationSource. The constructor stores the tool id, display
 * name and delegate, and Capture passes the document and limits straight to that delegate and
 * returns its result unchanged.
 */
using System;
using Autodesk.Revit.DB;

namespace Tortabex.Animation
{
    /// <summary>
    /// Wraps a capture delegate as an <see cref="IAnimationSource"/>.
    /// </summary>
    public sealed class DelegateAnimationSource : IAnimationSource
    {
        private readonly Func<Document, AnimationCaptureLimits, AnimationCaptureResult> _capture;

        public string ToolId { get; }
        public string DisplayName { get; }

        public DelegateAnimationSource(
            string toolId,
            string displayName,
            Func<Document, AnimationCaptureLimits, AnimationCaptureResult> capture)
        {
            ToolId = toolId;
            DisplayName = displayName;
            // A null delegate is rejected here, so Capture never has to check it before calling.
            _capture = capture ?? throw new ArgumentNullException(nameof(capture));
        }

        public AnimationCaptureResult Capture(Document doc, AnimationCaptureLimits limits)
        {
            return _capture(doc, limits);
        }
    }
}

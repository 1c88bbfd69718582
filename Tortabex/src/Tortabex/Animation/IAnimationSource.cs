using System;
using Autodesk.Revit.DB;

namespace Tortabex.Animation
{
    /// <summary>A tool run that can be captured as an animatable scene.</summary>
    public interface IAnimationSource
    {
        string ToolId { get; }
        string DisplayName { get; }
        AnimationCaptureResult Capture(Document doc, AnimationCaptureLimits limits);
    }

    /// <summary>A source whose capture splits into a model read on the calling (Revit) thread
    /// and a producer that builds the result afterwards, off that thread.</summary>
    public interface IStagedAnimationSource
    {
        Func<AnimationCaptureResult> Snapshot(Document doc, AnimationCaptureLimits limits);
    }

    /// <summary>Draws the frames of an attached scene layout.</summary>
    public interface IAnimationRenderer
    {
        string Name { get; }
        void Attach(AnimationScene scene, SceneLayout layout);
        void Present(FrameBuffer frame);
        void Detach();
    }
}

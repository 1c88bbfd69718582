using System;

namespace Tortabex.Animation
{
    /// <summary>One property a channel can animate; its value is the bit index of its
    /// <see cref="AnimationProperties"/> flag.</summary>
    public enum AnimationProperty
    {
        Translation,
        Rotation,
        Scale,
        Visibility,
        State
    }

    /// <summary>A set of <see cref="AnimationProperty"/> values, one bit each.</summary>
    [Flags]
    public enum AnimationProperties
    {
        None = 0,
        Translation = 1 << (int)AnimationProperty.Translation,
        Rotation = 1 << (int)AnimationProperty.Rotation,
        Scale = 1 << (int)AnimationProperty.Scale,
        Visibility = 1 << (int)AnimationProperty.Visibility,
        State = 1 << (int)AnimationProperty.State,
        All = Translation | Rotation | Scale | Visibility | State
    }

    /// <summary>How a part moves with its state value.</summary>
    public enum KinematicsKind
    {
        None,
        Hinge,
        Slide,
        Morph
    }

    /// <summary>Transport state of a preview.</summary>
    public enum PlaybackState
    {
        Stopped,
        Playing,
        Paused
    }
}

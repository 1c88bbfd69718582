using System;

namespace Tortabex.Pet;

/// <summary>A read on Revit's thread that found no document, or a document other than the one the
/// caller's ids came from.</summary>
internal sealed class RevitReadException : Exception
{
}

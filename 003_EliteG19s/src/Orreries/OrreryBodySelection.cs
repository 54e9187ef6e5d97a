/*
 * Records which bodies a view frames and how it frames them. The constructor is private, so
 * instances come only from the three factories, one per OrreryFramingMode. Each factory fixes
 * which optional bodies are set: FullSystem sets a focal body, Neighborhood sets a focal body and
 * a parent, and ExplicitBodies sets neither. The Bodies list reference is stored exactly as passed
 * in.
 */
using System.Collections.Generic;
using SharpDX;

namespace EliteG19s.Orreries;

/// <summary>
/// Immutable projection selection. Optional framing bodies can be absent while
/// every drawable body remains available to the viewport calculator.
/// </summary>
internal sealed class OrreryBodySelection
{
    /// <summary>
    /// Private so that mode and optional bodies can only be combined in the ways the factory
    /// methods allow.
    /// </summary>
    private OrreryBodySelection(
        OrreryFramingMode mode,
        bool usedFullSystemFallback,
        OrreryDrawBody focalBody,
        OrreryDrawBody parentBody,
        IReadOnlyList<OrreryDrawBody> bodies)
    {
        Mode = mode;
        UsedFullSystemFallback = usedFullSystemFallback;
        FocalBody = focalBody;
        ParentBody = parentBody;
        Bodies = bodies;
    }

    public OrreryFramingMode Mode { get; }
    public bool UsedFullSystemFallback { get; }
    public OrreryDrawBody FocalBody { get; }
    public OrreryDrawBody ParentBody { get; }
    public IReadOnlyList<OrreryDrawBody> Bodies { get; }
    public bool IsFullSystem => Mode == OrreryFramingMode.FullSystem;
    public bool IsNeighborhood => Mode == OrreryFramingMode.Neighborhood;
    public bool IsExplicitBodies => Mode == OrreryFramingMode.ExplicitBodies;

    /// <summary>
    /// Only this factory can set UsedFullSystemFallback; the other modes always store false.
    /// ParentBody is always null here.
    /// </summary>
    internal static OrreryBodySelection FullSystem(
        OrreryDrawBody focalBody,
        IReadOnlyList<OrreryDrawBody> bodies,
        bool usedFallback = false)
    {
        return new OrreryBodySelection(
            OrreryFramingMode.FullSystem,
            usedFallback,
            focalBody,
            null,
            bodies);
    }

    /// <summary>
    /// Sets both focal and parent bodies; either can still be null if the caller passes null.
    /// </summary>
    internal static OrreryBodySelection Neighborhood(
        OrreryDrawBody focalBody,
        OrreryDrawBody parentBody,
        IReadOnlyList<OrreryDrawBody> bodies)
    {
        return new OrreryBodySelection(
            OrreryFramingMode.Neighborhood,
            false,
            focalBody,
            parentBody,
            bodies);
    }

    /// <summary>
    /// Leaves FocalBody and ParentBody null; framing depends only on the given list.
    /// </summary>
    internal static OrreryBodySelection ExplicitBodies(IReadOnlyList<OrreryDrawBody> bodies)
    {
        return new OrreryBodySelection(
            OrreryFramingMode.ExplicitBodies,
            false,
            null,
            null,
            bodies);
    }
}

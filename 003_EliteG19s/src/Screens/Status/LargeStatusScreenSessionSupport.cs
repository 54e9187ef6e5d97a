/*
 * A disposable orrery page session that takes layout bounds and snapshots; the delegate builds one
 * from a display, a model and a snapshot.
 */
using System;
using SharpDX;

namespace EliteG19s.Screens.Status;

internal interface ILargeStatusOrreryPageSession : IDisposable
{
    void SetLayoutBounds(RectangleF bounds);
    bool UpdateSnapshot(LargeStatusOrrerySnapshot snapshot);
}

internal delegate ILargeStatusOrreryPageSession LargeStatusOrreryPageSessionFactory(
    Display display,
    Orreries.OrrerySystem model,
    LargeStatusOrrerySnapshot snapshot);

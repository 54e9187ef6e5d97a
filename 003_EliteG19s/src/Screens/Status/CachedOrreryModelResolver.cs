/*
 * Wraps a caller-supplied delegate so that orrery models are resolved only for available
 * snapshots; a null snapshot or one with IsAvailable false yields null without invoking the
 * delegate.
 */
namespace EliteG19s.Screens.Status
{
    using EliteG19s.Orreries;
    using System;

    internal sealed class CachedOrreryModelResolver : IOrreryModelResolver
    {
        private readonly Func<LargeStatusOrrerySnapshot, OrrerySystem> resolve;

        internal CachedOrreryModelResolver(Func<LargeStatusOrrerySnapshot, OrrerySystem> resolve)
        {
            this.resolve = resolve ?? throw new ArgumentNullException(nameof(resolve));
        }

        public OrrerySystem Resolve(LargeStatusOrrerySnapshot snapshot)
        {
            return snapshot?.IsAvailable == true ? resolve(snapshot) : null;
        }
    }
}

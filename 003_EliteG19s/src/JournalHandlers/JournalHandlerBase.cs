using EliteJournalReader;

namespace EliteG19s.JournalHandlers
{
    /// <summary>
    /// Base of the journal handlers: each one subscribes to its events on the watcher and reaches
    /// the shared state through the context.
    /// </summary>
    internal abstract class JournalHandlerBase
    {
        protected JournalHandlerBase(IJournalHandlerContext context)
        {
            Ctx = context ?? throw new ArgumentNullException(nameof(context));
        }

        protected IJournalHandlerContext Ctx { get; }

        public abstract void SetupEventListeners(JournalWatcher watcher);
    }
}

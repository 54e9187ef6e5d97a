using System;
using System.Threading.Tasks;

namespace CompanionService
{
    /// <summary>
    /// One interactive sign-in attempt; its Task ends with the callback Uri, or null when the
    /// attempt ends without one. Only the first completion counts.
    /// </summary>
    public sealed class CompanionAuthSession
    {
        private readonly TaskCompletionSource<Uri> completion = new TaskCompletionSource<Uri>( TaskCreationOptions.RunContinuationsAsynchronously );

        public Task<Uri> Task => completion.Task;

        /// <summary>Set once the sign-in page has been opened; only then does a callback complete the session.</summary>
        public bool IsArmedForCallback { get; internal set; }

        internal bool TryComplete( Uri uri ) => completion.TrySetResult( uri );
    }
}

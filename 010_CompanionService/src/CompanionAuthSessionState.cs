using System;
using System.Threading.Tasks;

namespace CompanionService
{
    /// <summary>
    /// Tracks the current sign-in session, so a second caller joins it and a late callback or
    /// close of an older session cannot complete a newer one.
    /// </summary>
    public sealed class CompanionAuthSessionState
    {
        private readonly object sync = new object();
        private CompanionAuthSession current;

        public bool IsInAuth
        {
            get { lock ( sync ) { return current != null && !current.Task.IsCompleted; } }
        }

        public Task<Uri> CurrentTask
        {
            get { lock ( sync ) { return current?.Task ?? Task.FromResult<Uri>( null ); } }
        }

        /// <summary>Starts a new session; a session still open is ended with null.</summary>
        public CompanionAuthSession BeginSession()
        {
            lock ( sync )
            {
                current?.TryComplete( null );
                current = new CompanionAuthSession();
                return current;
            }
        }

        public void ArmForCallback( CompanionAuthSession session )
        {
            lock ( sync )
            {
                if ( session != null && session == current )
                {
                    session.IsArmedForCallback = true;
                }
            }
        }

        /// <summary>Completes the session with the callback Uri, if it is the current one and armed.</summary>
        public bool TryCompleteFromCallback( CompanionAuthSession session, Uri uri )
        {
            lock ( sync )
            {
                if ( session == null || session != current || !session.IsArmedForCallback )
                {
                    return false;
                }
            }
            return TryComplete( session, uri );
        }

        public bool TryComplete( CompanionAuthSession session, Uri uri )
        {
            if ( session == null )
            {
                return false;
            }
            lock ( sync )
            {
                if ( session == current )
                {
                    current = null;
                }
            }
            return session.TryComplete( uri );
        }

        /// <summary>Ends the current session (with null) and forgets it.</summary>
        public void Reset()
        {
            CompanionAuthSession session;
            lock ( sync )
            {
                session = current;
                current = null;
            }
            session?.TryComplete( null );
        }
    }
}

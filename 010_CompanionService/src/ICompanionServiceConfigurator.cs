/*
 * Declares what the companion service needs from its host: download permission, stored
 * authorization per commander and platform, saving, paths, version, redirect URI and
 * authentication.
 */
using System;
using System.Threading.Tasks;

namespace CompanionService
{
    public interface ICompanionServiceConfigurator
    {
        bool IsProfileDownloadAllowed { get; }        
        AuthorizationInfo GetCurrentAuthorizationInfo();
        void UpdateAuthorizationInfo(string commanderName, string platform, AuthorizationInfo auth);
        void Save();

        string GetPathToTestFiles();
        string AppVersion { get; }
        string RedirectUri { get; }

        Task<Uri> Authenticate(string url);

        ICompanionMemoryManager CompanionMemoryManager { get; }
    }
}

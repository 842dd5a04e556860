/*
 * Read-only settings for debug mode, required authentication and administrator credentials.
 */
using Allabex.RemoteMessaging;

namespace Allabex.Smev3Producer.Addin.Config
{
    public interface IConfigFileSettings
    {
        bool DebugEnabled { get; }
        bool AuthenticationRequired { get; }
        CredentialInfo Administrator { get; }
    }
}

/*
 * Declares the asynchronous call that checks a license request against a remote server.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MailNavigator.Core.Licensing
{
    /// <summary>
    /// Network verification interface.
    /// </summary>
    public interface ILicenseServerClient
    {
        Task<LicenseServerStatus> CheckAsync(LicenseCheckRequest request, CancellationToken cancellationToken);
    }
}

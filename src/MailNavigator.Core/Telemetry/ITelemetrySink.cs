using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MailNavigator.Core.Telemetry
{
    /// <summary>
    /// False can also mean nothing was attempted, as with an unconfigured HttpTelemetrySink.
    /// </summary>
    public interface ITelemetrySink
    {
        /// <summary>True when the batch was delivered; false asks the dispatcher to requeue it.</summary>
        Task<bool> SendAsync(IReadOnlyList<TelemetryEvent> batch, CancellationToken cancellationToken);
    }
}

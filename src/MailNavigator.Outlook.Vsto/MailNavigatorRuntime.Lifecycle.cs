using System;
using System.Threading;

namespace MailNavigator.Outlook.Vsto;

internal sealed partial class MailNavigatorRuntime
{
    /// <summary>
    /// Upper bound for the blocking telemetry flush during Shutdown.
    /// </summary>
    private static readonly TimeSpan ShutdownFlushTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Subscribes the auto-save handlers to Outlook's NewMailEx / ItemSend
    /// events when AutoSaveEnabled is on, and unsubscribes them when it is off.
    /// </summary>
    public void ApplyAutoSaveSubscription()
    {
        // This guard keeps the handlers from being added twice, which would run each auto-save
        // twice per event.
        if (Settings.AutoSaveEnabled == autoSaveSubscribed)
        {
            return;
        }

        if (Settings.AutoSaveEnabled)
        {
            application.NewMailEx += OnNewMailEx;
            application.ItemSend += OnItemSend;
        }
        else
        {
            application.NewMailEx -= OnNewMailEx;
            application.ItemSend -= OnItemSend;
        }

        autoSaveSubscribed = Settings.AutoSaveEnabled;
        MailNavigatorLogger.Info("Auto-save " + (autoSaveSubscribed ? "subscribed." : "unsubscribed."));
    }

    /// <summary>
    /// Add-in shutdown: stops auto-save, sends what telemetry is queued, and
    /// releases the index and the HTTP client.
    /// </summary>
    public void Shutdown()
    {
        if (autoSaveSubscribed)
        {
            application.NewMailEx -= OnNewMailEx;
            application.ItemSend -= OnItemSend;
            autoSaveSubscribed = false;
        }

        // This blocks the calling thread for up to ten seconds; flush errors are logged inside
        // FlushTelemetryAsync, not thrown.
        using (CancellationTokenSource cts = new CancellationTokenSource(ShutdownFlushTimeout))
        {
            FlushTelemetryAsync(cts.Token).GetAwaiter().GetResult();
        }

        telemetry?.Dispose();
        telemetry = null;
        DisposeIndex();
        sharedHttp?.Dispose();
        sharedHttp = null;
    }
}

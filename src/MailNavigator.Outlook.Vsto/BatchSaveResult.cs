using MailNavigator.Core.Models;

namespace MailNavigator.Outlook.Vsto;

/// <summary>Outcome of saving several messages (selection or period).</summary>
internal sealed class BatchSaveResult
{
    public static readonly BatchSaveResult Empty = new BatchSaveResult(0, 0, false);

    public BatchSaveResult(int saved, int skipped, bool licenseBlocked)
    {
        Saved = saved;
        Skipped = skipped;
        LicenseBlocked = licenseBlocked;
    }

    public int Saved { get; }

    /// <summary>Already in the vault, or refused by the licence check.</summary>
    public int Skipped { get; }

    public bool LicenseBlocked { get; }
}

/// <summary>Counts per-message statuses the way SaveSelectedMessages does.</summary>
internal sealed class BatchSaveAccumulator
{
    private int saved;
    private int skipped;
    private bool licenseBlocked;

    /// <summary>
    /// Any status other than the two skip kinds counts as saved, including statuses added to
    /// SaveStatus later.
    /// </summary>
    public void Record(SaveStatus status)
    {
        switch (status)
        {
            case SaveStatus.SkippedDuplicate:
                skipped++;
                break;
            case SaveStatus.LicenseBlocked:
                skipped++;
                // One blocked message flags the whole batch.
                licenseBlocked = true;
                break;
            default:
                saved++;
                break;
        }
    }

    public BatchSaveResult ToResult() => new BatchSaveResult(saved, skipped, licenseBlocked);
}

/// <summary>Stable reference to an Outlook item, re-fetched when processed.</summary>
internal readonly struct MailItemRef
{
    public MailItemRef(string entryId, string storeId)
    {
        EntryId = entryId;
        StoreId = storeId;
    }

    public string EntryId { get; }

    public string StoreId { get; }
}

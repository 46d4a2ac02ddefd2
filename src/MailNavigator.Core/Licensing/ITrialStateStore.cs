using MailNavigator.Core.Models;

namespace MailNavigator.Core.Licensing
{
    /// <summary>
    /// Trial/licence state kept outside the vault, so that a new vault does
    /// not restart the trial.
    /// </summary>
    public interface ITrialStateStore
    {
        /// <summary>
        /// This takes the same argument as VaultIndex.LoadLicenseState, a time used when no state
        /// exists yet.
        /// </summary>
        LicenseState Load(System.DateTimeOffset nowIfInitializing);

        void IncrementSavedCounter(MailDirection direction);

        void SetLicenseKey(string key);

        void MergeServerTrialStart(System.DateTimeOffset serverStart);

        void SeedIfEmpty(LicenseState legacy);
    }
}

using System;

namespace MailNavigator.Core.Models
{
    /// <summary>
    /// Mail-model enums and the lowercase snake_case strings they map to through ToWireString.
    /// Unknown values of MailDirection and SourceProvider map to "unknown", and Importance maps
    /// them to "normal". SaveStatus instead throws for any value outside its four members.
    /// </summary>
    public enum MailDirection
    {
        /// <summary>
        /// Zero, so a MailDirection left unset reads as Unknown.
        /// </summary>
        Unknown = 0,
        Received = 1,
        Sent = 2,
    }

    public enum SourceProvider
    {
        OutlookGraph,
        OutlookOfficeJs,
        LegacyVba,
        ClassicOutlookVsto,
    }

    public enum Importance
    {
        /// <summary>
        /// First member, so an unset Importance is Normal.
        /// </summary>
        Normal,
        Low,
        High,
    }

    public enum SaveStatus
    {
        Written,
        SkippedDuplicate,
        Failed,
        LicenseBlocked,
    }

    public enum NoteTagStyle
    {
        /// <summary>
        /// First member, so default(NoteTagStyle) is Inline.
        /// </summary>
        Inline,
        Frontmatter,
    }

    public static class EnumWire
    {
        public static string ToWireString(this MailDirection value)
        {
            switch (value)
            {
                case MailDirection.Received:
                    return "received";
                case MailDirection.Sent:
                    return "sent";
                case MailDirection.Unknown:
                    return "unknown";
                // Casts of out-of-range integers land here and share the Unknown string.
                default:
                    return "unknown";
            }
        }

        public static string ToWireString(this SourceProvider value)
        {
            switch (value)
            {
                case SourceProvider.OutlookGraph:
                    return "outlook_graph";
                case SourceProvider.OutlookOfficeJs:
                    return "outlook_officejs";
                case SourceProvider.LegacyVba:
                    return "legacy_vba";
                case SourceProvider.ClassicOutlookVsto:
                    return "classic_outlook_vsto";
                default:
                    return "unknown";
            }
        }

        public static string ToWireString(this Importance value)
        {
            switch (value)
            {
                case Importance.Low:
                    return "low";
                case Importance.High:
                    return "high";
                // Normal and any out-of-range value both map to "normal".
                default:
                    return "normal";
            }
        }

        public static string ToWireString(this SaveStatus value)
        {
            switch (value)
            {
                case SaveStatus.Written:
                    return "written";
                case SaveStatus.SkippedDuplicate:
                    return "skipped_duplicate";
                case SaveStatus.Failed:
                    return "failed";
                case SaveStatus.LicenseBlocked:
                    return "license_blocked";
                default:
                    // No fallback string here: an undefined SaveStatus throws
                    // ArgumentOutOfRangeException carrying the bad value.
                    throw new ArgumentOutOfRangeException(nameof(value), value, null);
            }
        }
    }
}

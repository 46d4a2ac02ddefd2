/*
 * Parses and orders three-part version numbers. TryParse trims the text, strips any leading v or V
 * and cuts at the first '-' or '+'. It then reads up to three dot-separated digit-only parts,
 * taking missing parts as zero. CompareTo orders by major, then minor, then patch.
 */
using System;
using System.Globalization;

namespace MailNavigator.Core.Updates
{
    /// <summary>major.minor.patch; a leading "v" and any "-suffix" or "+build" are ignored.</summary>
    public sealed class SemanticVersion : IComparable<SemanticVersion>
    {
        public SemanticVersion(int major, int minor, int patch)
        {
            Major = major;
            Minor = minor;
            Patch = patch;
        }

        public int Major { get; }

        public int Minor { get; }

        public int Patch { get; }

        public static bool TryParse(string text, out SemanticVersion version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(text)) return false;

            string core = text.Trim().TrimStart('v', 'V');
            int cut = core.IndexOfAny(new[] { '-', '+' });
            if (cut >= 0) core = core.Substring(0, cut);

            string[] parts = core.Split('.');
            if (parts.Length > 3) return false;

            var numbers = new int[3];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])) return false;
            }

            version = new SemanticVersion(numbers[0], numbers[1], numbers[2]);
            return true;
        }

        public int CompareTo(SemanticVersion other)
        {
            // A null other sorts below every version.
            if (other == null) return 1;
            if (Major != other.Major) return Major.CompareTo(other.Major);
            if (Minor != other.Minor) return Minor.CompareTo(other.Minor);
            return Patch.CompareTo(other.Patch);
        }

        public override string ToString()
        {
            return Major.ToString(CultureInfo.InvariantCulture) + "." + Minor.ToString(CultureInfo.InvariantCulture) + "." + Patch.ToString(CultureInfo.InvariantCulture);
        }
    }
}

/*
 * Immutable result of a changelog request, holding an error string and the changelog text, with
 * value equality over both.
 */
using System.Collections.Generic;

namespace UnlockLib.HelperCode
{
    public class GetChangelogResponse
    {
        public string Error { get; }
        public string Changelog { get; }

        public GetChangelogResponse(string error, string changelog)
        {
            Error = error;
            Changelog = changelog;
        }

        /// <summary>
        /// Equal when both strings match ordinally; two null fields count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is GetChangelogResponse response &&
                   Error == response.Error &&
                   Changelog == response.Changelog;
        }

        /// <summary>
        /// Combines both strings with a fixed seed and multiplier, so equal responses hash alike
        /// and null strings don't throw.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 732671762;
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Error);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Changelog);
            return hashCode;
        }
    }
}

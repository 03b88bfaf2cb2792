/*
 * Decides whether one dotted version string is at least another by comparing the parts as
 * integers, left to right. The first part that differs decides the result.
 */
using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{
    public static class VersionUtils
    {
        private const char versionSpliter = '.';

        /// <summary>
        /// Returns if the first version string is greater than or equal to the second version string
        /// </summary>
        /// <param name="firstVersion"></param>
        /// <param name="secondVersion"></param>
        /// <returns></returns>
        public static bool VersionIsGreaterOrEqual(string firstVersion, string secondVersion)
        {
            // Null, empty or whitespace-only input on either side returns false.
            if (string.IsNullOrWhiteSpace(firstVersion) || string.IsNullOrWhiteSpace(secondVersion))
            {
                return false;
            }

            var firstVersions = firstVersion.Split(versionSpliter);
            var secondVersions = secondVersion.Split(versionSpliter);
            // Only parts present in both strings are compared. So "1.2" against "1.2.5" returns
            // true, and so does "1.2.5" against "1.2".
            var tempVersionLength = Math.Min(firstVersions.Length, secondVersions.Length);
            for (var i = 0; i < tempVersionLength; i++)
            {
                // Parsing as integers makes "1.10" greater than "1.9". A part that does not parse,
                // such as "x" in "1.x", returns false at once.
                if (int.TryParse(firstVersions[i], out var firstPart) &&
                    int.TryParse(secondVersions[i], out var secondPart))
                {
                    if (firstPart < secondPart)
                    {
                        return false;
                    }

                    if (firstPart > secondPart)
                    {
                        return true;
                    }
                }
                else
                {
                    return false;
                }
            }

            // Every compared part was equal.
            return true;
        }
    }
}

/*
 * Reduces selected assembly properties to Base64 SHA-256 hashes, so later checks compare hashes
 * rather than raw values. Each property name is itself hashed and matched against stored strings
 * to choose the field. Some values are first cut to their first word or to their last words, and
 * the email is lowercased. A null dictionary leaves every field null. The owner email hash is the
 * value LicensedItem passes to LicenseGate.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Bridge.Licensing.Internal
{
    /// <summary>
    /// Hashed owner settings read from the assembly properties.
    /// </summary>
    internal sealed class LicenseSettings
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly string _ownerName;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly string _ownerEmail;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly string _licenseeName;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly string _ownerFirstName;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly string _ownerCountry;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly string _ownerRegion;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly string _ownerCompany;

        internal string GetOwnerName() => _ownerName;

        internal string GetOwnerEmail() => _ownerEmail;

        internal string GetLicenseeName() => _licenseeName;

        internal string GetOwnerFirstName() => _ownerFirstName;

        internal string GetOwnerCountry() => _ownerCountry;

        internal string GetOwnerRegion() => _ownerRegion;

        internal string GetOwnerCompany() => _ownerCompany;

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseSettings"/> class.
        /// </summary>
        /// <param name="properties">The assembly properties.</param>
        internal LicenseSettings(Dictionary<string, string> properties)
        {
            if (properties == null)
            {
                return;
            }

            foreach (var pair in properties)
            {
                // A property is used only if its name hashes to one of the stored strings.
                // Unmatched properties are ignored.
                var key = Sha256Hasher.HashToBase64(pair.Key);

                if (key == ResourceStrings.u())
                {
                    _ownerName = Sha256Hasher.HashToBase64(pair.Value);
                }
                else if (key == ResourceStrings.V())
                {
                    // Lowercasing before hashing makes differently cased spellings of one address
                    // produce the same hash.
                    _ownerEmail = Sha256Hasher.HashToBase64(pair.Value.ToLower());
                }
                else if (key == ResourceStrings.v())
                {
                    _licenseeName = Sha256Hasher.HashToBase64(pair.Value);
                }
                else if (key == ResourceStrings.W())
                {
                    // Only the text before the first space, dot or comma is hashed, so trailing
                    // words do not change the result.
                    _ownerFirstName = Sha256Hasher.HashToBase64(TakeFirstWord(pair.Value));
                }
                else if (key == ResourceStrings.w())
                {
                    _ownerCountry = Sha256Hasher.HashToBase64(TakeFirstWord(pair.Value));
                }
                else if (key == ResourceStrings.X())
                {
                    // The region hash covers the tail of the value that holds four separators, as
                    // TakeLastWords computes it.
                    _ownerRegion = Sha256Hasher.HashToBase64(TakeLastWords(pair.Value, 4));
                }
                else if (key == ResourceStrings.x())
                {
                    _ownerCompany = Sha256Hasher.HashToBase64(TakeFirstWord(pair.Value));
                }
            }
        }

        /// <summary>
        /// Gets the text up to the first space, dot or comma.
        /// </summary>
        /// <param name="text">The text.</param>
        private string TakeFirstWord(string text)
        {
            // Example: "Foo Bar" gives "Foo", a leading comma gives an empty string, and text with
            // no separator comes back whole. Exceptions, such as from null text, are swallowed and
            // the text is returned as given.
            try
            {
                for (var i = 0; i < text.Length; i++)
                {
                    if (text[i] == ' ' || text[i] == '.' || text[i] == ',')
                    {
                        return text.Substring(0, i);
                    }
                }
            }
            catch (System.Exception)
            {
            }

            return text;
        }

        /// <summary>
        /// Gets the trailing part of the text holding the given number of separators.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="count">The number of space or dot separators to take.</param>
        private string TakeLastWords(string text, int count)
        {
            try
            {
                // Scans from the end, counting spaces and dots (commas do not count here).
                // Example: "a b c d e" with count 4 reaches its fourth separator at index 1 and
                // returns "b c d e". With fewer separators, the whole text is returned.
                for (var i = text.Length - 1; i >= 0; i--)
                {
                    if (text[i] == ' ' || text[i] == '.')
                    {
                        count--;
                    }

                    if (count <= 0)
                    {
                        // The separator itself is skipped, unless it is the last character; in
                        // that case the substring is just that one character.
                        if (i < text.Length - 1)
                        {
                            i++;
                        }

                        return text.Substring(i, text.Length - i);
                    }
                }
            }
            catch (System.Exception)
            {
            }

            return text;
        }
    }
}

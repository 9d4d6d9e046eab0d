/*
 * Downloads an XML catalog and returns the game manifest whose slug matches a key, after both are
 * normalized by NormalizeToSlug. The root element must be named Catalog, ignoring case, and its
 * version attribute must be absent or "1". The first Game element whose normalized slug equals the
 * normalized key is returned.
 */
using System;
using System.IO;
using System.Net;
using System.Xml.Linq;

namespace RenreNix
{
    public static class CatalogHelper
    {
        public static GameManifest GetManifest(string catalogUrl, string catalogKey)
        {
            var document = DownloadCatalog(catalogUrl);
            return FindManifest(document, catalogKey);
        }

        /// <summary>
        /// Lowercases the text, drops colons, apostrophes and periods, and joins the remaining
        /// words with single hyphens. For example, "Space: The Final Game's Part-2." becomes
        /// "space-the-final-games-part-2". Null or empty input gives an empty string.
        /// </summary>
        public static string NormalizeToSlug(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            var normalized = input.ToLowerInvariant();
            normalized = normalized.Replace(":", "");
            normalized = normalized.Replace("'", "");
            normalized = normalized.Replace(".", "");
            // Hyphens become spaces before Trim so that leading or trailing hyphens are trimmed
            // away too, and each run of spaces becomes one hyphen.
            normalized = normalized.Replace("-", " ");
            normalized = normalized.Trim();
            // Only the space character separates words, so tabs or other whitespace stay inside
            // the slug.
            normalized = string.Join("-", normalized.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            return normalized;
        }

        private static XDocument DownloadCatalog(string catalogUrl)
        {
            if (string.IsNullOrEmpty(catalogUrl))
            {
                throw new InvalidDataException("Catalog URL is empty.");
            }

            // The whole body is downloaded as a string; network and XML parse errors are not
            // caught here and reach the caller.
            using (var webClient = new WebClient())
            {
                var xmlText = webClient.DownloadString(catalogUrl);
                return XDocument.Parse(xmlText);
            }
        }

        private static GameManifest FindManifest(XDocument document, string catalogKey)
        {
            var root = document.Root;
            if (root == null || !string.Equals(root.Name.LocalName, "Catalog", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Catalog has an invalid root element.");
            }

            var version = (string)root.Attribute("version");
            if (!string.IsNullOrEmpty(version) && version != "1")
            {
                throw new InvalidDataException("Unsupported catalog version: " + version);
            }

            var normalizedKey = NormalizeToSlug(catalogKey);
            foreach (var gameElement in root.Elements("Game"))
            {
                var manifest = GameManifest.FromElement(gameElement);
                var normalizedSlug = NormalizeToSlug(manifest.Slug);
                if (string.Equals(normalizedSlug, normalizedKey, StringComparison.OrdinalIgnoreCase))
                {
                    return manifest;
                }
            }

            // When no slug matches, this throws instead of returning null.
            throw new FileNotFoundException("Game was not found in the online catalog. Key: " + catalogKey);
        }
    }
}

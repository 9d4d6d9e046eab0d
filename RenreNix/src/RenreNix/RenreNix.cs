/*
 * Playnite generic plugin that sends each game's install and uninstall requests to
 * SymeRelInstallController and SymeRelUninstallController. Its settings view model loads saved
 * RenreNixSettings when the plugin is constructed and saves them on EndEdit. GameManifest turns
 * one game XML element into a flat record, reading id and slug from attributes and the other
 * fields from child elements. Missing values become empty strings or zero, so only a null element
 * makes parsing throw.
 */
using Playnite.SDK;
using Playnite.SDK.Plugins;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace RenreNix
{
    public class RenreNix : GenericPlugin
    {
        public const string CatalogUrl = "https://downloads.example/games/catalog.xml";

        private static readonly ILogger logger = LogManager.GetLogger();
        private RenreNixSettingsViewModel settings;

        public override Guid Id => Guid.Parse("2D7F4F30-8C77-4E8B-A3A4-111111111111");

        public RenreNixSettingsViewModel Settings { get => settings; private set => settings = value; }

        public RenreNix(IPlayniteAPI api) : base(api)
        {
            // Settings load here, during construction, through the plugin's own settings store.
            Settings = new RenreNixSettingsViewModel(this);
            // HasSettings makes Playnite offer the page returned by GetSettingsView.
            Properties = new GenericPluginProperties
            {
                HasSettings = true
            };
        }

        public override ISettings GetSettings(bool firstRunSettings)
        {
            return Settings;
        }

        /// <summary>
        /// Builds static text on each call and binds to nothing, so no edit made here reaches
        /// Settings.
        /// </summary>
        public override UserControl GetSettingsView(bool firstRunSettings)
        {
            return new UserControl
            {
                Content = new TextBlock
                {
                    Text = "4P Install Manager\nThe game catalog is loaded online.",
                    Margin = new Thickness(12),
                    TextWrapping = TextWrapping.Wrap
                }
            };
        }

        /// <summary>
        /// Yields exactly one controller, built for the requested game with the API handle.
        /// </summary>
        public override IEnumerable<InstallController> GetInstallActions(GetInstallActionsArgs args)
        {
            yield return new SymeRelInstallController(args.Game, PlayniteApi);
        }

        public override IEnumerable<UninstallController> GetUninstallActions(GetUninstallActionsArgs args)
        {
            yield return new SymeRelUninstallController(args.Game, PlayniteApi);
        }
    }

    /// <summary>
    /// Holds no fields, so saving and loading persist an empty object.
    /// </summary>
    public class RenreNixSettings
    {
    }

    public class RenreNixSettingsViewModel : ObservableObject, ISettings, IEditableObject
    {
        private readonly RenreNix plugin;
        private RenreNixSettings editingClone { get; set; }
        private RenreNixSettings settings;
        public RenreNixSettings Settings { get => settings; set { settings = value; OnPropertyChanged("Settings"); } }

        public RenreNixSettingsViewModel(RenreNix plugin)
        {
            this.plugin = plugin;
            // When the load yields null, a fresh default instance is used instead.
            var savedSettings = plugin.LoadPluginSettings<RenreNixSettings>();
            Settings = savedSettings ?? new RenreNixSettings();
        }

        public void BeginEdit()
        {
            editingClone = new RenreNixSettings();
        }

        /// <summary>
        /// Acts only after BeginEdit has set editingClone; otherwise Settings is left as it is.
        /// </summary>
        public void CancelEdit()
        {
            if (editingClone != null)
            {
                Settings = editingClone;
            }
        }

        public void EndEdit()
        {
            // Saves the current Settings object as it stands; nothing is copied from editingClone
            // first.
            plugin.SavePluginSettings(Settings);
        }

        /// <summary>
        /// No checks are made, so errors stays empty and validation passes.
        /// </summary>
        public bool VerifySettings(out List<string> errors)
        {
            errors = new List<string>();
            return true;
        }
    }

    public class GameManifest
    {
        public string Id { get; set; }
        public string Slug { get; set; }
        public string Title { get; set; }
        public string ArchiveUrl { get; set; }
        public string ArchiveType { get; set; }
        public string ArchivePassword { get; set; }
        public long InstallSize { get; set; }
        public string ArchiveSha256 { get; set; }
        public string ExecutablePath { get; set; }

        public string TargetFolder { get; set; }

        /// <summary>
        /// A Game element with no ArchiveUrl child gives ArchiveUrl == string.Empty rather than an
        /// exception.
        /// </summary>
        public static GameManifest FromElement(XElement root)
        {
            if (root == null)
            {
                throw new InvalidDataException("Game element not found.");
            }

            var manifest = new GameManifest
            {
                Id = GetAttributeValue(root, "id"),
                Slug = GetAttributeValue(root, "slug"),
                Title = GetValue(root, "Title"),
                ArchiveUrl = GetValue(root, "ArchiveUrl"),
                ArchiveType = GetValue(root, "ArchiveType"),
                ArchivePassword = GetValue(root, "ArchivePassword"),
                InstallSize = GetLongValue(root, "InstallSize"),
                ArchiveSha256 = GetValue(root, "ArchiveSha256"),
                ExecutablePath = GetValue(root, "ExecutablePath"),
                TargetFolder = GetValue(root, "TargetFolder")
            };

            return manifest;
        }

        /// <summary>
        /// XML names are case-sensitive, so an attribute spelled "Id" is not found and yields an
        /// empty string.
        /// </summary>
        private static string GetAttributeValue(XElement root, string name)
        {
            var attr = root.Attribute(name);
            return attr == null ? string.Empty : attr.Value;
        }

        /// <summary>
        /// Returns the text of the first child with that name, or empty when there is none.
        /// </summary>
        private static string GetValue(XElement root, string name)
        {
            var element = root.Element(name);
            return element?.Value ?? string.Empty;
        }

        /// <summary>
        /// TryParse leaves 0 on failure, so "12abc", an empty element or a value beyond long's
        /// range gives 0, while "1048576" gives 1048576.
        /// </summary>
        private static long GetLongValue(XElement root, string name)
        {
            var result = 0L;
            var element = root.Element(name);
            if (element != null)
            {
                long.TryParse(element.Value, out result);
            }

            return result;
        }
    }
}

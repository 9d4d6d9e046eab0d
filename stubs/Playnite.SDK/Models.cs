// Stand-in for the Playnite.SDK.Models namespace of PlayniteSDK, written from the plugins' calls:
// the game in the database and the metadata that a library plugin imports.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Playnite.SDK.Models
{
    public class Game
    {
        public string GameId { get; set; }
        public string Name { get; set; }
        public string InstallDirectory { get; set; }
        public bool IsInstalled { get; set; }
        public ObservableCollection<GameAction> GameActions { get; set; }
        public string PreScript { get; set; }
        public string GameStartedScript { get; set; }
        public string PostScript { get; set; }
    }

    public enum GameActionType
    {
        File,
        URL
    }

    public class GameAction
    {
        public GameActionType Type { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDir { get; set; }
        public bool IsPlayAction { get; set; }
    }

    public class GameMetadata
    {
        public string GameId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string InstallDirectory { get; set; }
        public bool IsInstalled { get; set; }
        public List<GameAction> GameActions { get; set; }
        public HashSet<MetadataProperty> Platforms { get; set; }
        public HashSet<MetadataProperty> Genres { get; set; }
        public HashSet<MetadataProperty> Developers { get; set; }
        public HashSet<MetadataProperty> Publishers { get; set; }
        public HashSet<MetadataProperty> AgeRatings { get; set; }
        public HashSet<MetadataProperty> Features { get; set; }
        public ReleaseDate? ReleaseDate { get; set; }
        public int? CriticScore { get; set; }
        public int? CommunityScore { get; set; }
        public MetadataFile Icon { get; set; }
        public MetadataFile CoverImage { get; set; }
        public MetadataFile BackgroundImage { get; set; }
    }

    public abstract class MetadataProperty
    {
    }

    public class MetadataNameProperty : MetadataProperty
    {
        public MetadataNameProperty(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class MetadataFile
    {
        public MetadataFile(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    /// <summary>
    /// A full date, or a year alone; two dates are equal when their parts are.
    /// </summary>
    public struct ReleaseDate
    {
        /// <summary>
        /// Year, month and day stay private here; Playnite's ReleaseDate exposes them as Year,
        /// Month and Day properties and also has year-month and year-month-day constructors.
        /// </summary>
        private readonly int year;
        private readonly int? month;
        private readonly int? day;

        public ReleaseDate(DateTime date)
        {
            year = date.Year;
            month = date.Month;
            day = date.Day;
        }

        public ReleaseDate(int year)
        {
            this.year = year;
            month = null;
            day = null;
        }
    }
}

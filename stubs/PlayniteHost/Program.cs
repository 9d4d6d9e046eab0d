// Stand-in for Playnite, the host program, on this machine: the host's part and no more. Given the
// Playnite folder, it loads each plugin named by the Module of an extension.yaml under Extensions,
// raises OnApplicationStarted, imports the library plugins' games and then reads commands:
//   games                the games in the database
//   install <name>       the first install controller a plugin yields for the game, run
//   uninstall <name>     the first uninstall controller a plugin yields for the game, run
//   menu                 the plugins' main-menu items, numbered
//   menu <number>        that item's action
//   quit                 (or end of input) raises OnApplicationStopped and ends
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Playnite.SDK;
using Playnite.SDK.Events;
using Playnite.SDK.Models;
using Playnite.SDK.Plugins;

namespace PlayniteHost
{
    /// <summary>
    /// Drives the loaded plugins from the console instead of through Playnite's own windows.
    /// Plugins are created by reflection with this host's API. Every library plugin's games are
    /// added afresh to a database held in memory and not kept between runs, whereas Playnite keeps
    /// its library on disk. The install and uninstall commands take only the first controller any
    /// plugin yields, and menu commands take the numbered item, and each is called directly on this
    /// thread. Every plugin call and command goes through Run, so a throwing plugin or a bad
    /// command is logged and the loop reads the next line.
    /// </summary>
    public static class Program
    {
        private static readonly ILogger Logger = LogManager.GetLogger();

        public static void Main(string[] args)
        {
            var api = new PlayniteHostApi(args[0]);
            var plugins = LoadPlugins(api);
            foreach (var plugin in plugins)
            {
                Run(() => plugin.OnApplicationStarted(new OnApplicationStartedEventArgs()));
            }

            foreach (var library in plugins.OfType<LibraryPlugin>())
            {
                Run(() =>
                {
                    foreach (var metadata in library.GetGames(new LibraryGetGamesArgs()))
                    {
                        api.Database.Games.Add(new Game
                        {
                            GameId = metadata.GameId,
                            Name = metadata.Name,
                            // Windows reads the backslashes as separators.
                            InstallDirectory = metadata.InstallDirectory?.Replace('\\', Path.DirectorySeparatorChar),
                            IsInstalled = metadata.IsInstalled,
                            GameActions = metadata.GameActions == null ? null : new ObservableCollection<GameAction>(metadata.GameActions)
                        });
                    }
                });
            }

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Run(() => Execute(line.Trim(), api, plugins));
            }

            foreach (var plugin in plugins)
            {
                Run(() => plugin.OnApplicationStopped(new OnApplicationStoppedEventArgs()));
            }
        }

        private static List<Plugin> LoadPlugins(IPlayniteAPI api)
        {
            var plugins = new List<Plugin>();
            var extensions = Path.Combine(api.Paths.ApplicationPath, "Extensions");
            var manifests = Directory.Exists(extensions) ? Directory.GetFiles(extensions, "extension.yaml", SearchOption.AllDirectories) : new string[0];
            foreach (var manifest in manifests.OrderBy(path => path, StringComparer.Ordinal))
            {
                Run(() =>
                {
                    var module = File.ReadAllLines(manifest).First(entry => entry.StartsWith("Module:")).Substring(7).Trim();
                    var assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(manifest), module));
                    Type[] types;
                    try
                    {
                        types = assembly.GetTypes();
                    }
                    catch (ReflectionTypeLoadException exception)
                    {
                        // The types that load are kept; the others are logged.
                        Logger.Error(exception, "Types of " + module + " failed to load.");
                        types = exception.Types;
                    }

                    foreach (var type in types.Where(type => type != null && typeof(Plugin).IsAssignableFrom(type) && !type.IsAbstract))
                    {
                        plugins.Add((Plugin)Activator.CreateInstance(type, api));
                        Console.WriteLine("Loaded " + type.FullName + " from " + module);
                    }
                });
            }

            return plugins;
        }

        private static void Execute(string command, IPlayniteAPI api, List<Plugin> plugins)
        {
            var argument = command.Contains(' ') ? command.Substring(command.IndexOf(' ') + 1).Trim() : string.Empty;
            if (command == "games")
            {
                foreach (var game in api.Database.Games)
                {
                    var playAction = game.GameActions?.FirstOrDefault(action => action.IsPlayAction);
                    Console.WriteLine(game.Name + " | " + (game.IsInstalled ? "installed" : "not installed") + " | " + game.InstallDirectory + " | " + playAction?.Path);
                }
            }
            else if (command.StartsWith("install "))
            {
                var game = FindGame(api, argument);
                var controller = plugins.SelectMany(plugin => plugin.GetInstallActions(new GetInstallActionsArgs { Game = game })).FirstOrDefault();
                if (controller == null)
                {
                    Console.WriteLine("No plugin installs " + game.Name + ".");
                    return;
                }

                controller.Installed += (sender, args) => Console.WriteLine("Installed: " + game.Name);
                controller.InstallationCancelled += (sender, args) => Console.WriteLine("Installation cancelled: " + game.Name);
                controller.Install(new InstallActionArgs());
            }
            else if (command.StartsWith("uninstall "))
            {
                var game = FindGame(api, argument);
                var controller = plugins.SelectMany(plugin => plugin.GetUninstallActions(new GetUninstallActionsArgs { Game = game })).FirstOrDefault();
                if (controller == null)
                {
                    Console.WriteLine("No plugin uninstalls " + game.Name + ".");
                    return;
                }

                controller.Uninstalled += (sender, args) => Console.WriteLine("Uninstalled: " + game.Name);
                controller.Uninstall(new UninstallActionArgs());
            }
            else if (command == "menu" || command.StartsWith("menu "))
            {
                var items = plugins.SelectMany(plugin => plugin.GetMainMenuItems(new GetMainMenuItemsArgs())).ToList();
                if (argument.Length > 0)
                {
                    items[int.Parse(argument) - 1].Action(new MainMenuItemActionArgs());
                    return;
                }

                for (var index = 0; index < items.Count; index++)
                {
                    Console.WriteLine((index + 1) + ". " + items[index].MenuSection + " | " + items[index].Description);
                }
            }
            else
            {
                Console.WriteLine("Commands: games, install <name>, uninstall <name>, menu, menu <number>, quit");
            }
        }

        private static Game FindGame(IPlayniteAPI api, string name)
        {
            var game = api.Database.Games.FirstOrDefault(candidate => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase));
            if (game == null)
            {
                throw new ArgumentException("No game named " + name + ".");
            }

            return game;
        }

        /// <summary>
        /// An exception from a plugin is logged, as Playnite logs it, and the host goes on.
        /// </summary>
        private static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Plugin call failed.");
            }
        }
    }
}

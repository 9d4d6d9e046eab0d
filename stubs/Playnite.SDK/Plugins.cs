// Stand-in for the Playnite.SDK.Plugins and Playnite.SDK.Events namespaces of PlayniteSDK, written
// from the plugins' calls: the plugin bases, install and uninstall controllers, menu items and the
// arguments the host passes. Settings are kept as XML in the plugin's user data folder.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Controls;
using System.Xml.Serialization;
using Playnite.SDK.Events;
using Playnite.SDK.Models;

namespace Playnite.SDK.Plugins
{
    public abstract class Plugin
    {
        protected Plugin(IPlayniteAPI playniteAPI)
        {
            PlayniteApi = playniteAPI;
        }

        public IPlayniteAPI PlayniteApi { get; }

        public abstract Guid Id { get; }

        public virtual ISettings GetSettings(bool firstRunSettings)
        {
            return null;
        }

        public virtual UserControl GetSettingsView(bool firstRunSettings)
        {
            return null;
        }

        public virtual void OnApplicationStarted(OnApplicationStartedEventArgs args)
        {
        }

        public virtual void OnApplicationStopped(OnApplicationStoppedEventArgs args)
        {
        }

        public virtual IEnumerable<MainMenuItem> GetMainMenuItems(GetMainMenuItemsArgs args)
        {
            yield break;
        }

        public virtual IEnumerable<InstallController> GetInstallActions(GetInstallActionsArgs args)
        {
            yield break;
        }

        public virtual IEnumerable<UninstallController> GetUninstallActions(GetUninstallActionsArgs args)
        {
            yield break;
        }

        /// <summary>
        /// A folder per plugin Id under the Playnite folder; it is not created here.
        /// </summary>
        public string GetPluginUserDataPath()
        {
            // This path is always under the application folder here; Playnite puts ExtensionsData
            // under its configuration folder, which in an installed copy is the user's application
            // data rather than the program folder.
            return Path.Combine(PlayniteApi.Paths.ApplicationPath, "ExtensionsData", Id.ToString());
        }

        /// <summary>
        /// Null when nothing has been saved yet.
        /// </summary>
        public T LoadPluginSettings<T>() where T : class
        {
            var path = GetSettingsPath();
            if (!File.Exists(path))
            {
                return null;
            }

            using (var stream = File.OpenRead(path))
            {
                // Settings are XML in config.xml here; Playnite stores plugin settings as JSON in
                // config.json, so settings saved by one can't be loaded by the other.
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        public void SavePluginSettings<T>(T settings) where T : class
        {
            Directory.CreateDirectory(GetPluginUserDataPath());
            using (var stream = File.Create(GetSettingsPath()))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, settings);
            }
        }

        private string GetSettingsPath()
        {
            return Path.Combine(GetPluginUserDataPath(), "config.xml");
        }
    }

    public abstract class GenericPlugin : Plugin
    {
        protected GenericPlugin(IPlayniteAPI playniteAPI) : base(playniteAPI)
        {
        }

        public GenericPluginProperties Properties { get; protected set; }
    }

    public abstract class LibraryPlugin : Plugin
    {
        protected LibraryPlugin(IPlayniteAPI playniteAPI) : base(playniteAPI)
        {
        }

        public abstract string Name { get; }

        public virtual IEnumerable<GameMetadata> GetGames(LibraryGetGamesArgs args)
        {
            yield break;
        }
    }

    public class GenericPluginProperties
    {
        public bool HasSettings { get; set; }
    }

    public interface ISettings : IEditableObject
    {
        bool VerifySettings(out List<string> errors);
    }

    public abstract class InstallController
    {
        /// <summary>
        /// The game argument is discarded; Playnite's controllers keep it in a Game property, which
        /// this stub lacks.
        /// </summary>
        protected InstallController(Game game)
        {
        }

        public event EventHandler<GameInstalledEventArgs> Installed;
        public event EventHandler<GameInstallationCancelledEventArgs> InstallationCancelled;

        public abstract void Install(InstallActionArgs args);

        protected void InvokeOnInstalled(GameInstalledEventArgs args)
        {
            Installed?.Invoke(this, args);
        }

        protected void InvokeOnInstallationCancelled(GameInstallationCancelledEventArgs args)
        {
            InstallationCancelled?.Invoke(this, args);
        }
    }

    public abstract class UninstallController
    {
        /// <summary>
        /// As with installs, the game is not kept here, unlike Playnite's controller.
        /// </summary>
        protected UninstallController(Game game)
        {
        }

        public event EventHandler<GameUninstalledEventArgs> Uninstalled;

        public abstract void Uninstall(UninstallActionArgs args);

        protected void InvokeOnUninstalled(GameUninstalledEventArgs args)
        {
            Uninstalled?.Invoke(this, args);
        }
    }

    public class MainMenuItem
    {
        public string Description { get; set; }
        public string MenuSection { get; set; }
        public Action<MainMenuItemActionArgs> Action { get; set; }
    }

    public class MainMenuItemActionArgs
    {
    }

    public class GetMainMenuItemsArgs
    {
    }

    public class GetInstallActionsArgs
    {
        public Game Game { get; set; }
    }

    public class GetUninstallActionsArgs
    {
        public Game Game { get; set; }
    }

    public class InstallActionArgs
    {
    }

    public class UninstallActionArgs
    {
    }

    public class LibraryGetGamesArgs
    {
    }

    public class GameInstalledEventArgs : EventArgs
    {
    }

    public class GameInstallationCancelledEventArgs : EventArgs
    {
    }

    public class GameUninstalledEventArgs : EventArgs
    {
    }
}

namespace Playnite.SDK.Events
{
    public class OnApplicationStartedEventArgs
    {
    }

    public class OnApplicationStoppedEventArgs
    {
    }
}

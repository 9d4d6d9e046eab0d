// Stand-in for the Playnite host's side of IPlayniteAPI on this machine: dialogs print their caption
// and text to the console, the games database is a list in memory, and the paths are those of the
// Playnite folder it is given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using Playnite.SDK.Models;

namespace Playnite.SDK
{
    public class PlayniteHostApi : IPlayniteAPI
    {
        public PlayniteHostApi(string applicationPath)
        {
            Paths = new HostPaths { ApplicationPath = Path.GetFullPath(applicationPath) };
        }

        public IDialogsFactory Dialogs { get; } = new ConsoleDialogs();
        public IGameDatabaseAPI Database { get; } = new GameDatabase();
        public IPlaynitePathsAPI Paths { get; }

        public string ExpandGameVariables(Game game, string inputString)
        {
            return inputString.Replace("{PlayniteDir}", Paths.ApplicationPath);
        }

        private class HostPaths : IPlaynitePathsAPI
        {
            public string ApplicationPath { get; set; }
        }

        private class GameDatabase : IGameDatabaseAPI
        {
            public IItemCollection<Game> Games { get; } = new GameCollection();
        }
    }

    internal class ConsoleDialogs : IDialogsFactory
    {
        public void ShowMessage(string messageBoxText)
        {
            ShowMessage(messageBoxText, string.Empty);
        }

        public void ShowMessage(string messageBoxText, string caption)
        {
            Console.WriteLine("[" + caption + "] " + messageBoxText);
        }

        /// <summary>
        /// No one answers on the console, so the result is None.
        /// </summary>
        public MessageBoxResult ShowMessage(string messageBoxText, string caption, MessageBoxButton button)
        {
            ShowMessage(messageBoxText, caption);
            return MessageBoxResult.None;
        }

        public MessageBoxResult ShowMessage(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return ShowMessage(messageBoxText, caption, button);
        }

        public void ShowErrorMessage(string message, string caption)
        {
            ShowMessage(message, caption);
        }

        /// <summary>
        /// Runs the action on the calling thread, with a cancellation token of its own.
        /// </summary>
        public void ActivateGlobalProgress(Action<GlobalProgressActionArgs> progressAction, GlobalProgressOptions progressOptions)
        {
            Console.WriteLine(progressOptions.Text);
            using (var cancellation = new CancellationTokenSource())
            {
                progressAction(new GlobalProgressActionArgs(cancellation.Token));
            }
        }
    }

    /// <summary>
    /// Additions raise ItemCollectionChanged; Update keeps the game and says so on the console.
    /// </summary>
    internal class GameCollection : IItemCollection<Game>
    {
        private readonly List<Game> items = new List<Game>();

        public event EventHandler<ItemCollectionChangedEventArgs<Game>> ItemCollectionChanged;

        public int Count => items.Count;

        public void Add(Game item)
        {
            items.Add(item);
            ItemCollectionChanged?.Invoke(this, new ItemCollectionChangedEventArgs<Game>(new List<Game> { item }));
        }

        public void Update(Game item)
        {
            if (!items.Contains(item))
            {
                items.Add(item);
            }

            Console.WriteLine("Database: updated " + item.Name);
        }

        public IEnumerator<Game> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

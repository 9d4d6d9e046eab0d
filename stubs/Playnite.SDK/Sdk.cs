// Stand-in for the Playnite.SDK namespace of PlayniteSDK, written from the plugins' calls: the API
// interfaces, global progress and logging. Only ShowMessage with a MessageBoxButton names WPF types,
// because on .NET 10 a method that calls a member whose signature names one can't be compiled.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using Playnite.SDK.Models;

namespace Playnite.SDK
{
    public interface IPlayniteAPI
    {
        IDialogsFactory Dialogs { get; }
        IGameDatabaseAPI Database { get; }
        IPlaynitePathsAPI Paths { get; }

        string ExpandGameVariables(Game game, string inputString);
    }

    public interface IDialogsFactory
    {
        void ShowMessage(string messageBoxText);
        void ShowMessage(string messageBoxText, string caption);
        MessageBoxResult ShowMessage(string messageBoxText, string caption, MessageBoxButton button);
        MessageBoxResult ShowMessage(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon);
        void ShowErrorMessage(string message, string caption);
        void ActivateGlobalProgress(Action<GlobalProgressActionArgs> progressAction, GlobalProgressOptions progressOptions);
    }

    public interface IGameDatabaseAPI
    {
        IItemCollection<Game> Games { get; }
    }

    public interface IItemCollection<T> : IEnumerable<T>
    {
        event EventHandler<ItemCollectionChangedEventArgs<T>> ItemCollectionChanged;

        int Count { get; }

        void Add(T item);
        void Update(T item);
    }

    public class ItemCollectionChangedEventArgs<T> : EventArgs
    {
        public ItemCollectionChangedEventArgs(List<T> addedItems)
        {
            AddedItems = addedItems;
        }

        public List<T> AddedItems { get; }
    }

    public interface IPlaynitePathsAPI
    {
        string ApplicationPath { get; }
    }

    public class GlobalProgressOptions
    {
        /// <summary>
        /// The cancelable argument is ignored; Playnite's options keep it in a Cancelable property
        /// that decides whether the progress dialog offers cancelling.
        /// </summary>
        public GlobalProgressOptions(string text, bool cancelable)
        {
            Text = text;
        }

        public string Text { get; }
        public bool IsIndeterminate { get; set; }
    }

    public class GlobalProgressActionArgs
    {
        public GlobalProgressActionArgs(CancellationToken cancelToken)
        {
            CancelToken = cancelToken;
        }

        public CancellationToken CancelToken { get; }
        public string Text { get; set; }
        public double CurrentProgressValue { get; set; }
        public double ProgressMaxValue { get; set; }
        public bool IsIndeterminate { get; set; }
    }

    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Warn(Exception exception, string message);
        void Error(string message);
        void Error(Exception exception, string message);
    }

    /// <summary>
    /// Every logger writes its lines to the console, the exception after the message.
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// Playnite's GetLogger names the logger after its calling class and writes to Playnite's
        /// log file; this returns a new unnamed console logger on every call.
        /// </summary>
        public static ILogger GetLogger()
        {
            return new ConsoleLogger();
        }

        private class ConsoleLogger : ILogger
        {
            public void Debug(string message) => Write("DEBUG", message, null);
            public void Info(string message) => Write("INFO", message, null);
            public void Warn(string message) => Write("WARN", message, null);
            public void Warn(Exception exception, string message) => Write("WARN", message, exception);
            public void Error(string message) => Write("ERROR", message, null);
            public void Error(Exception exception, string message) => Write("ERROR", message, exception);

            private static void Write(string level, string message, Exception exception)
            {
                Console.WriteLine(level + ": " + message + (exception == null ? string.Empty : Environment.NewLine + exception));
            }
        }
    }
}

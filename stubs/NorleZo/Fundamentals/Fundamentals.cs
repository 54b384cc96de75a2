// Stand-in for the host's fundamentals library (NorleZo.Fundamentals, .FileSystem, .Strings, .UI);
// not the real library, small working versions of the members this module uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace NorleZo.Fundamentals
{
    public static class ObservableExtensions
    {
        /// <summary>
        /// Like ObserveOn, but while the observer is busy only the newest pending value is kept;
        /// older pending values are dropped.
        /// </summary>
        public static IObservable<T> ObserveLatestOn<T>(this IObservable<T> source, IScheduler scheduler)
        {
            return Observable.Create<T>(observer =>
            {
                object gate = new object();
                bool running = false;
                bool hasValue = false;
                T latest = default;
                Notification<T> end = null;
                var scheduled = new SerialDisposable();

                void drain()
                {
                    while (true)
                    {
                        T value;
                        Notification<T> finish;
                        lock (gate)
                        {
                            if (!hasValue && end == null)
                            {
                                running = false;
                                return;
                            }

                            value = latest;
                            finish = hasValue ? null : end;
                            hasValue = false;
                            latest = default;
                        }

                        if (finish != null)
                        {
                            finish.Accept(observer);
                            return;
                        }

                        observer.OnNext(value);
                    }
                }

                void push(Action update)
                {
                    lock (gate)
                    {
                        update();
                        if (running)
                        {
                            return;
                        }

                        running = true;
                    }

                    scheduled.Disposable = scheduler.Schedule(drain);
                }

                IDisposable subscription = source.Subscribe(
                    value => push(() => { latest = value; hasValue = true; }),
                    error => push(() => end = Notification.CreateOnError<T>(error)),
                    () => push(() => end = Notification.CreateOnCompleted<T>()));
                return new CompositeDisposable(subscription, scheduled);
            });
        }
    }
}

namespace NorleZo.Fundamentals.FileSystem
{
    public static class FileHelper
    {
        /// <summary>
        /// Writes through a temporary file next to the target, which then replaces the target; a
        /// failed write leaves the target as it was.
        /// </summary>
        public static void WithIntermediateFile(FileInfo target, Action<FileInfo> write)
        {
            var intermediate = new FileInfo(target.FullName + ".tmp");
            try
            {
                write(intermediate);
                File.Move(intermediate.FullName, target.FullName, true);
            }
            finally
            {
                if (File.Exists(intermediate.FullName))
                {
                    File.Delete(intermediate.FullName);
                }
            }
        }

        /// <summary>
        /// On the given scheduler, moves an existing target aside, writes the target and restores
        /// the old file when the write fails. Reports the failure through OnError and success
        /// through OnCompleted.
        /// </summary>
        public static IObservable<Unit> WithIntermediateFileMoveFirst(FileInfo target, Action<FileInfo> write, IScheduler scheduler)
        {
            return Observable.Start(() =>
            {
                string backup = target.FullName + ".bak";
                bool hadTarget = File.Exists(target.FullName);
                if (hadTarget)
                {
                    File.Move(target.FullName, backup, true);
                }

                try
                {
                    write(new FileInfo(target.FullName));
                }
                catch
                {
                    if (hadTarget)
                    {
                        File.Move(backup, target.FullName, true);
                    }

                    throw;
                }

                if (hadTarget)
                {
                    File.Delete(backup);
                }
            }, scheduler);
        }
    }
}

namespace NorleZo.Fundamentals.Strings
{
    public static class UniqueNameCreator
    {
        /// <summary>
        /// Returns "baseName n", n being one more than the highest index already used with that
        /// base name; gaps are not filled.
        /// </summary>
        public static string CreateNewNameAndDoNotFillMissingIndices(IEnumerable<string> existingNames, string baseName)
        {
            int highest = existingNames
                .Where(name => name != null && name.StartsWith(baseName + " ", StringComparison.CurrentCultureIgnoreCase))
                .Select(name => int.TryParse(name.Substring(baseName.Length + 1), out int index) ? index : 0)
                .DefaultIfEmpty(0)
                .Max();
            return $"{baseName} {highest + 1}";
        }
    }
}

namespace NorleZo.Fundamentals.UI
{
    /// <summary>
    /// Saves a document to its file for the host.
    /// </summary>
    public interface IPersistenceHandler
    {
        IObservable<Unit> Saving { get; }

        IObservable<Unit> Saved { get; }

        IObservable<string> FilePathChanged { get; }

        IObservable<bool> DirtyStateChanged { get; }

        bool IsDirty { get; }

        string ContentName { get; }

        bool HasFile { get; }

        string FilePath { get; }

        bool Save();

        bool SaveAs();

        bool SaveAs(string filePathWithoutExtension);

        void ClearFile(bool shouldBeDirty);
    }

    /// <summary>
    /// Describes the running host application.
    /// </summary>
    public interface IApplicationInfo
    {
        string ProductTitle { get; }

        string ProductFullVersion { get; }

        bool Is64BitProcess { get; }
    }
}

namespace NorleZo.BaseTypes
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace NorleZo.Components
{
    internal static class NamespacePlaceholder
    {
    }
}

// Stand-in for the host's application framework library (NorleZo.ApplicationFramework and
// NorleZo.ApplicationEnvironment); not the real library, only the members this module uses.
using System;
using System.Collections.Generic;
using System.Threading;

namespace NorleZo.ApplicationFramework
{
    /// <summary>
    /// A selection source the host watches to fill its property pages.
    /// </summary>
    public interface IObservable
    {
        object Selection { get; }

        event ObservableEventHandler SelectionChanged;
    }

    public delegate void ObservableEventHandler(object sender, ObservableEventArgs e);

    /// <summary>
    /// Carries a new selection.
    /// </summary>
    public class ObservableEventArgs : EventArgs
    {
        public ObservableEventArgs(object newSelection)
        {
            NewSelection = newSelection;
        }

        public object NewSelection { get; }
    }

    /// <summary>
    /// A node of a tree that can be walked through its children.
    /// </summary>
    public interface IComposite
    {
        IEnumerable<IComposite> Children();
    }
}

namespace NorleZo.ApplicationFramework.Commands
{
    public enum ProgressMode
    {
        Indeterminate,
        Completed,
        BusyReportingNoProgress,
        LifecycleComplete
    }

    /// <summary>
    /// The host's busy and progress display of one running operation.
    /// </summary>
    public interface IProgressReporting : IDisposable
    {
        void ReportProgress(string text);

        void SetProgressMode(ProgressMode mode);

        void SetCancelable(bool cancelable);

        CancellationToken CancellationToken { get; }
    }
}

namespace NorleZo.ApplicationEnvironment
{
    /// <summary>
    /// The host's list of recently produced result files.
    /// </summary>
    public interface IRecentResults
    {
        void AddFiles(string category, params string[] filePaths);
    }
}

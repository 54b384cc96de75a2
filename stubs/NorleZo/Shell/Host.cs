// Stand-in for the host program itself: plain MEF-exported services that record what a module
// registers, so the module's start-up can run without the host. Not the real host.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using System.Windows.Input;
using NorleZo.ApplicationEnvironment;
using NorleZo.ApplicationFramework.Commands;
using NorleZo.ArtemiSuite.Shared.Module;
using NorleZo.ArtemiSuite.Shared.Module.Commands;
using NorleZo.Fundamentals.UI;

namespace NorleZo.ArtemiSuite.Shared.Module
{
    [Export(typeof(IDocumentManager))]
    public class DocumentManager : IDocumentManager
    {
        public List<IDocument> Documents { get; } = new List<IDocument>();

        public void Open(IDocument document) => Documents.Add(document);
    }

    [Export(typeof(IDocumentCreation))]
    public class DocumentCreation : IDocumentCreation
    {
        public List<IDocumentFactory> Factories { get; } = new List<IDocumentFactory>();

        public void RegisterFactory(IDocumentFactory factory) => Factories.Add(factory);
    }

    [Export(typeof(IFileLoadManager))]
    public class FileLoadManager : IFileLoadManager
    {
        public List<IFileLoader> Loaders { get; } = new List<IFileLoader>();

        public void RegisterLoader(IFileLoader loader) => Loaders.Add(loader);
    }

    [Export(typeof(IWorkbookPersistenceRegistry))]
    public class WorkbookPersistenceRegistry : IWorkbookPersistenceRegistry
    {
        public List<IWorkbookDocumentPersister> Persisters { get; } = new List<IWorkbookDocumentPersister>();

        public void RegisterDocumentPersister(IWorkbookDocumentPersister persister) => Persisters.Add(persister);
    }

    /// <summary>
    /// The licence check without the host's licence server: no product is licensed here, so every
    /// validation is refused.
    /// </summary>
    [Export(typeof(ILicenseQuery))]
    public class LicenseQuery : ILicenseQuery
    {
        public void Validate(ProductCode productCode)
        {
            throw new UnauthorizedAccessException($"No licence for {productCode}: the licence server refused the request.");
        }
    }
}

namespace NorleZo.ArtemiSuite.Shared.Module.Commands
{
    [Export(typeof(ISharedCommandManager))]
    public class SharedCommandManager : ISharedCommandManager
    {
        public Dictionary<string, ICommand> Commands { get; } = new Dictionary<string, ICommand>();

        public void RegisterCommand(string commandId, ICommand command) => Commands[commandId] = command;
    }
}

namespace NorleZo.ApplicationFramework.Commands
{
    /// <summary>
    /// The host's progress display; it only holds what it is told.
    /// </summary>
    public class ProgressReporting : IProgressReporting
    {
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        public string Text { get; private set; }

        public ProgressMode Mode { get; private set; }

        public bool IsCancelable { get; private set; }

        public CancellationToken CancellationToken => cancellation.Token;

        /// <summary>Creates the progress display of one operation, as the host exports it.</summary>
        [Export(typeof(Func<IProgressReporting>))]
        public static IProgressReporting Create() => new ProgressReporting();

        public void ReportProgress(string text) => Text = text;

        public void SetProgressMode(ProgressMode mode) => Mode = mode;

        public void SetCancelable(bool cancelable) => IsCancelable = cancelable;

        /// <summary>What the host's cancel button does.</summary>
        public void Cancel() => cancellation.Cancel();

        public void Dispose() => cancellation.Dispose();
    }
}

namespace NorleZo.ApplicationEnvironment
{
    [Export(typeof(IRecentResults))]
    public class RecentResults : IRecentResults
    {
        public List<(string Category, string FilePath)> Files { get; } = new List<(string, string)>();

        public void AddFiles(string category, params string[] filePaths)
        {
            foreach (string filePath in filePaths)
            {
                Files.Add((category, filePath));
            }
        }
    }
}

namespace NorleZo.Fundamentals.UI
{
    [Export(typeof(IApplicationInfo))]
    public class ApplicationInfo : IApplicationInfo
    {
        public string ProductTitle => "Host Application";

        public string ProductFullVersion => typeof(ApplicationInfo).Assembly.GetName().Version.ToString();

        public bool Is64BitProcess => Environment.Is64BitProcess;
    }
}

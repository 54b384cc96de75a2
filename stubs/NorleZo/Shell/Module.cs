// Stand-in for the host shell's module and document contracts (NorleZo.ArtemiSuite.Shared.Module,
// .Module.Commands, NorleZo.ArtemiSuite.Commands); not the real host, only the members this module
// uses and the template logic of the document factory and workbook persister bases.
using System;
using System.Windows.Input;
using System.Windows.Media;
using NorleZo.Fundamentals.UI;
using NorleZo.Xml;

namespace NorleZo.ArtemiSuite.Shared.Module
{
    /// <summary>
    /// A plug-in module; the host calls Initialize once after composing it.
    /// </summary>
    public interface IModule
    {
        void Initialize();
    }

    public abstract class ModuleBase : IModule
    {
        public abstract void Initialize();
    }

    /// <summary>
    /// A document the host shows, saves and closes.
    /// </summary>
    public interface IDocument : IDisposable
    {
        string DocumentName { get; }

        IPersistenceHandler PersistenceHandler { get; }
    }

    /// <summary>
    /// Describes a document type for the host's menus.
    /// </summary>
    public class DocumentMetadata
    {
        public DocumentMetadata(string factoryId, string documentType, string description, ImageSource smallIcon, ImageSource largeIcon)
        {
            FactoryId = factoryId;
            DocumentType = documentType;
            Description = description;
            SmallIcon = smallIcon;
            LargeIcon = largeIcon;
        }

        public string FactoryId { get; }

        public string DocumentType { get; }

        public string Description { get; }

        public ImageSource SmallIcon { get; }

        public ImageSource LargeIcon { get; }
    }

    /// <summary>
    /// Creates and opens documents of one type.
    /// </summary>
    public interface IDocumentFactory
    {
        DocumentMetadata Metadata { get; }

        bool CanCreateFrom(object content);

        bool CanOpenFile(string filePath);

        IDocument CreateNew(string newDocumentName);

        IDocument CreateNew(string newDocumentName, object content);

        IDocument OpenFile(string filePath);
    }

    /// <summary>
    /// Factory of a document type of which several documents may be open; the public members call
    /// the overridable ones.
    /// </summary>
    public abstract class MultiDocumentFactory<T> : IDocumentFactory where T : class, IDocument
    {
        public DocumentMetadata Metadata => getMetadata();

        public virtual bool CanCreateFrom(object content) => content is T;

        public virtual bool CanOpenFile(string filePath) => false;

        public IDocument CreateNew(string newDocumentName) => onCreateNew(newDocumentName);

        public IDocument CreateNew(string newDocumentName, object content) => onCreateNew(newDocumentName, content);

        public IDocument OpenFile(string filePath) => onOpenFile(filePath);

        protected abstract DocumentMetadata getMetadata();

        protected virtual T onOpenFile(string filePath) => throw new NotSupportedException($"{filePath} cannot be opened.");

        protected abstract T onCreateNew(string newDocumentName);

        protected virtual T onCreateNew(string newDocumentName, object content) => content as T ?? onCreateNew(newDocumentName);
    }

    /// <summary>
    /// The host's list of open documents.
    /// </summary>
    public interface IDocumentManager
    {
        void Open(IDocument document);
    }

    /// <summary>
    /// The host's registry of document factories.
    /// </summary>
    public interface IDocumentCreation
    {
        void RegisterFactory(IDocumentFactory factory);
    }

    /// <summary>
    /// Opens files of one type for the host's File menu.
    /// </summary>
    public interface IFileLoader
    {
        string FilterText { get; }

        string StarredExtension { get; }

        bool CanLoad(string filePath);

        IDocument Load(string filePath);
    }

    /// <summary>
    /// A file loader that opens the files through a document factory.
    /// </summary>
    public class DocumentFileLoader : IFileLoader
    {
        private readonly IDocumentFactory factory;

        public DocumentFileLoader(IDocumentFactory factory, string filterText, string starredExtension)
        {
            this.factory = factory;
            FilterText = filterText;
            StarredExtension = starredExtension;
        }

        public string FilterText { get; }

        public string StarredExtension { get; }

        public bool CanLoad(string filePath) => factory.CanOpenFile(filePath);

        public IDocument Load(string filePath) => factory.OpenFile(filePath);
    }

    /// <summary>
    /// The host's registry of file loaders.
    /// </summary>
    public interface IFileLoadManager
    {
        void RegisterLoader(IFileLoader loader);
    }

    public enum ProductCode
    {
        ASM_00_BasicFramework
    }

    /// <summary>
    /// The host's licence check; Validate throws when the product is not licensed.
    /// </summary>
    public interface ILicenseQuery
    {
        void Validate(ProductCode productCode);
    }

    /// <summary>
    /// Where a workbook wants a document's file.
    /// </summary>
    public interface IWorkbookDocumentContext
    {
        string GetFilePath(string fileNameWithExtension);
    }

    /// <summary>
    /// Stores documents of one type inside workbooks and restores them.
    /// </summary>
    public interface IWorkbookDocumentPersister
    {
        string SaveCopyOfDocument(IDocument document, IWorkbookDocumentContext documentContext);

        IDocument RestoreDocument(string sourcePath, string documentName, IStorageContextParent parentContext);

        IDocument CreateNewDocument(string sourcePath, string documentName, bool shouldBeDirty, IStorageContextParent parentContext);
    }

    /// <summary>
    /// A workbook persister whose three public calls run the three overrides.
    /// </summary>
    public abstract class SimpleWorkbookDocumentPersisterBase<T> : IWorkbookDocumentPersister where T : class, IDocument
    {
        protected SimpleWorkbookDocumentPersisterBase(IDocumentFactory factory)
        {
        }

        public string SaveCopyOfDocument(IDocument document, IWorkbookDocumentContext documentContext)
            => saveCopyOfDocumentToFile(document as T, documentContext);

        public IDocument RestoreDocument(string sourcePath, string documentName, IStorageContextParent parentContext)
            => restoreDocumentFromFile(sourcePath, documentName, parentContext);

        public IDocument CreateNewDocument(string sourcePath, string documentName, bool shouldBeDirty, IStorageContextParent parentContext)
            => createNewDocumentFromFile(sourcePath, documentName, shouldBeDirty, parentContext);

        protected abstract string saveCopyOfDocumentToFile(T document, IWorkbookDocumentContext documentContext);

        protected abstract IDocument restoreDocumentFromFile(string sourcePath, string documentName, IStorageContextParent parentContext);

        protected abstract IDocument createNewDocumentFromFile(string sourcePath, string documentName, bool shouldBeDirty, IStorageContextParent parentContext);
    }

    /// <summary>
    /// The host's registry of workbook persisters.
    /// </summary>
    public interface IWorkbookPersistenceRegistry
    {
        void RegisterDocumentPersister(IWorkbookDocumentPersister persister);
    }
}

namespace NorleZo.ArtemiSuite.Shared.Module.Commands
{
    using NorleZo.ArtemiSuite.Shared.Module;

    /// <summary>
    /// The host's registry of shared commands, known by id.
    /// </summary>
    public interface ISharedCommandManager
    {
        void RegisterCommand(string commandId, ICommand command);
    }

    /// <summary>
    /// Creates a new document through a factory and opens it.
    /// </summary>
    public class NewDocumentCommand : ICommand
    {
        private readonly IDocumentManager documentManager;
        private readonly IDocumentFactory factory;

        public NewDocumentCommand(IDocumentManager documentManager, IDocumentFactory factory)
        {
            this.documentManager = documentManager;
            this.factory = factory;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter)
        {
            documentManager.Open(factory.CreateNew(parameter as string ?? factory.Metadata.DocumentType));
        }
    }
}

namespace NorleZo.ArtemiSuite.Commands
{
    /// <summary>
    /// Ids of the host's shared commands.
    /// </summary>
    public static class SharedCommands
    {
        public const string MeasurablePointLibrary_New = "MeasurablePointLibrary.New";
    }
}

namespace NorleZo.ArtemiSuite.Shared.Fundamentals.UI.Commands
{
    /// <summary>
    /// Receives the host's cut, copy, paste, delete and rename commands.
    /// </summary>
    public interface IEditCommandAcceptor
    {
        void Cut();

        void Copy();

        void Paste();

        void Delete();

        void Rename();

        bool IsCutAllowed { get; }

        bool IsCopyAllowed { get; }

        bool IsPasteAllowed { get; }

        bool IsDeleteAllowed { get; }

        bool IsRenameAllowed { get; }

        bool HandlesShortcuts { get; }

        event EventHandler AcceptanceChanged;
    }
}

namespace NorleZo.ArtemiSuite.Shared.SoundDocQueries
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace NorleZo.ArtemiSuite.Shared.ProjectManagement
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace NorleZo.ArtemiSuite.Shared.DataTemplateViewModels
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace NorleZo.ArtemiSuite.Shared.Controls.NavigationGroups
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace NorleZo.ArtemiSuite.Shared.Fundamentals.UI.ViewNavigation
{
    internal static class NamespacePlaceholder
    {
    }
}

using System;
using System.Windows.Controls;
using NorleZo.ApplicationEnvironment;
using NorleZo.ApplicationFramework.Commands;
using NorleZo.ApplicationFramework.Undo;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Models;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Module;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.ViewModels;
using NorleZo.ArtemiSuite.Shared.Module;
using NorleZo.Fundamentals.UI;
using NorleZo.MeasurementPointLibrary.Models;
using NorleZo.Xml;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Views
{
    /// <summary>
    /// The library document: it owns the document's undo service, editor, persistence handler and
    /// view model, and shows the point list and the 3D view.
    /// </summary>
    public partial class MeasPointLibDocumentContent : UserControl, IDocument
    {
        private readonly UndoService undoService = new UndoService();
        private readonly MeasurementPointPersistanceHandler persistenceHandler;

        /// <summary>
        /// Opens a library, or starts an empty one when library is null. An empty file path means
        /// the document has no file yet; a copy of an existing document forgets its file and is
        /// dirty or clean as asked.
        /// </summary>
        public MeasPointLibDocumentContent(string documentName, string filePath, MeasPointLibrary library,
                                           IStorageContext storageContext = null, bool copyFromExisting = false, bool shouldBeDirty = false)
        {
            InitializeComponent();

            DocumentName = documentName;
            StorageContext = storageContext;
            LibComponentsEditor = library != null
                ? MeasPointLibComponentsEditor.Create(library, undoService)
                : MeasPointLibComponentsEditor.Create(undoService);

            persistenceHandler = new MeasurementPointPersistanceHandler(LibComponentsEditor, filePath, () => DocumentName, undoService)
            {
                ApplicationInfo = ApplicationInfo
            };
            if (copyFromExisting)
            {
                persistenceHandler.ClearFile(shouldBeDirty);
            }

            ViewModel = new MeasPointLibDocumentViewModel(LibComponentsEditor, this, CreateProgress, undoService, RecentResults);
            DataContext = ViewModel;
        }

        /// <summary>
        /// The host's progress display, set from the host's services when the factory is composed.
        /// </summary>
        internal static Func<IProgressReporting> CreateProgress { get; set; }

        /// <summary>
        /// The host's list of recent results; may be null.
        /// </summary>
        internal static IRecentResults RecentResults { get; set; }

        /// <summary>
        /// The host's application info, written into saved files; may be null.
        /// </summary>
        internal static IApplicationInfo ApplicationInfo { get; set; }

        public string DocumentName { get; }

        public IStorageContext StorageContext { get; }

        public MeasPointLibComponentsEditor LibComponentsEditor { get; }

        public IPersistenceHandler PersistenceHandler => persistenceHandler;

        /// <summary>
        /// The undo history the host's Undo and Redo act on.
        /// </summary>
        public IUndoService UndoService => undoService;

        /// <summary>
        /// The selection source of the host's property pages; its point list view model takes the
        /// host's edit commands.
        /// </summary>
        public MeasPointLibDocumentViewModel ViewModel { get; }

        public void Dispose()
        {
            ViewModel.Dispose();
            persistenceHandler.Dispose();
            LibComponentsEditor.Dispose();
        }
    }
}

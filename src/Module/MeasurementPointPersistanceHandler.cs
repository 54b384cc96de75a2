/*
 * Persistence handler for one measurement point library document. It saves the library assembled
 * by the editor to a file and publishes dirty state, path changes and save progress as
 * observables. Dirty state comes entirely from the undo service: each undo dirty change is
 * republished with the current IsDirty value, and a successful save resets the undo service. Save
 * falls back to a save dialog when no path is set. Every save runs through an intermediate-file
 * helper on the default scheduler while the caller blocks until it finishes. Saving fires before
 * each attempt and Saved after it, whether the attempt succeeded or failed.
 */
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Xml;
using System.Xml.Linq;
using NorleZo.ApplicationFramework.Undo;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Models;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Properties;
using NorleZo.Fundamentals.FileSystem;
using NorleZo.Fundamentals.UI;
using NorleZo.MeasurementPointLibrary.Models;
using NorleZo.StaticResources;
using NorleZo.UI.Framework.Dialog;
using NorleZo.Xml;
using log4net.Repository.Hierarchy;
using ILog = log4net.ILog;
using LogManager = log4net.LogManager;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Module
{
    public class MeasurementPointPersistanceHandler : IPersistenceHandler, IDisposable
    {
        /// <summary>
        /// Two loggers: the first, named after this type, receives the full exception, while the
        /// second, named by a resource string, receives only a short localized message.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(MeasurementPointPersistanceHandler));
        private static readonly ILog userLogger = LogManager.GetLogger(MeasurementPointLibrary_Module_Strings.Label_UserLogger_MeasurementPointLibrary);

        private readonly MeasPointLibComponentsEditor libComponentsEditor;
        private readonly Subject<bool> dirtyStateChanged = new Subject<bool>();
        private readonly Subject<string> filePathChanged = new Subject<string>();

        private readonly Subject<Unit> saving = new Subject<Unit>();
        private readonly Subject<Unit> saved = new Subject<Unit>();

        /// <summary>
        /// Null, empty or whitespace means the document has no file yet; ClearFile writes this
        /// field directly and so raises no FilePathChanged notification.
        /// </summary>
        private string filePath;
        private readonly Func<string> getContentName;

        private readonly IUndoService undoService;
        private readonly IDisposable dirtyStateSubscription;

        public MeasurementPointPersistanceHandler(
            MeasPointLibComponentsEditor libComponentsEditor,
            string filepath,
            Func<string> documentName,
            IUndoService undoService)
        {
            this.libComponentsEditor = libComponentsEditor;
            // The subjects are private and exposed only through properties, so no one can be
            // subscribed yet and this first path notification reaches nobody.
            FilePath = filepath;
            getContentName = documentName;
            this.undoService = undoService;

            // Kept so that Dispose can detach from the undo service; until then, every undo dirty
            // event is forwarded.
            dirtyStateSubscription = undoService.DirtyStateChanged.Subscribe(_ => dirtyStateChanged.OnNext(IsDirty));
        }

        /// <summary>
        /// Notifies, that this document is about to be saved.
        /// </summary>
        public IObservable<Unit> Saving => saving.AsObservable();

        /// <summary>
        /// Notifies, that a save attempt of this document has finished.
        /// </summary>
        public IObservable<Unit> Saved => saved.AsObservable();

        /// <summary>
        /// Notifies, that the file path of document has been changed 
        /// </summary>
        public IObservable<string> FilePathChanged => filePathChanged.AsObservable();

        /// <summary>
        ///     The dirty state of the handler is mapped to the dirty state of the <see cref="undoService"/>.
        /// </summary>
        public IObservable<bool> DirtyStateChanged => dirtyStateChanged.AsObservable();

        public bool IsDirty => undoService.IsDirty;

        public string ContentName => getContentName();

        /// <summary>
        /// For example, null, "" and "   " all count as having no file, so Save opens the dialog
        /// instead.
        /// </summary>
        public bool HasFile => !string.IsNullOrWhiteSpace(filePath);

        public string FilePath
        {
            get => filePath;
            private set
            {
                filePath = value;
                filePathChanged.OnNext(value);
            }
        }

        public IApplicationInfo ApplicationInfo { get; set; }

        public bool Save()
        {
            if (!HasFile)
            {
                return SaveAs();
            }

            return internalSaveToFile(filePath);
        }

        public bool SaveAs()
        {
            string targetFile = DialogService.ShowSaveFileDialog(FileTypes.MeasurementPointLibrary.Description,
                FileTypes.MeasurementPointLibrary.Filter, null, ContentName);

            // If the dialog yields null or an empty string, the result is false, and nothing is
            // written and Saving is not fired.
            return !string.IsNullOrEmpty(targetFile) && internalSaveToFile(targetFile);
        }

        /// <summary>
        /// The extension is always appended, so "C:\lib\a" becomes "C:\lib\a" plus the extension,
        /// and a path that already ends with it receives it twice.
        /// </summary>
        public bool SaveAs(string filePathWithoutExtension)
        {
            return internalSaveToFile(filePathWithoutExtension + FileTypes.MeasurementPointLibrary.Extension);
        }

        public void Dispose()
        {
            dirtyStateSubscription.Dispose();
        }

        /// <summary>
        /// True keeps the document marked as unsaved; false clears the undo history and resets the
        /// dirty state, so the document looks freshly created and unmodified.
        /// </summary>
        public void ClearFile(bool shouldBeDirty)
        {
            filePath = string.Empty;
            if (shouldBeDirty)
            {
                undoService.SetDirty();
            }
            else
            {
                undoService.Clear();
                undoService.Reset();
            }
        }

        /// <summary>
        /// Null info yields null; otherwise it builds a MetaData element holding the creation time
        /// in UTC mode and an ApplicationInfo child with product title, full version and process
        /// bitness.
        /// </summary>
        internal static XElement SerializeAppInfo(IApplicationInfo applicationInfo)
        {
            if (applicationInfo is null)
            {
                return null;
            }

            XElement root = new XElement("MetaData");
            root.AddDateTimeToElement("CreationTime", DateTime.Now, XmlDateTimeSerializationMode.Utc);
            XElement appInfo = new XElement("ApplicationInfo");
            appInfo.AddStringToElement("ProductTitle", applicationInfo.ProductTitle);
            appInfo.AddStringToElement("ProductFullVersion", applicationInfo.ProductFullVersion);
            appInfo.AddBoolToElement("Is64BitProcess", applicationInfo.Is64BitProcess);
            root.Add(appInfo);
            return root;
        }

        private bool internalSaveToFile(string targetFile)
        {
            // A buffer of one suffices because exactly one of the error or completion handlers
            // publishes a value for each save.
            var resultObservable = new ReplaySubject<bool>(1);

            saving.OnNext(Unit.Default);
            // saveFile is handed to the helper together with Scheduler.Default; the empty OnNext
            // handler ignores progress values, and only termination matters.
            FileHelper.WithIntermediateFileMoveFirst(new FileInfo(targetFile), saveFile, Scheduler.Default)
                .Subscribe(_ => { },
                    e =>
                    {
                        // On failure the path and undo state stay unchanged, so the document
                        // remains dirty, but Saved still fires so listeners see the attempt end.
                        logger.Error("Saving Measurement Point Library " + targetFile + " failed", e);
                        userLogger.Error(string.Format(MeasurementPointLibrary_Module_Strings.Descr_UserLogger_SaveLibraryFailed, targetFile));
                        saved.OnNext(Unit.Default);
                        resultObservable.OnNext(false);
                    },
                    () =>
                    {
                        // Only on success: the dirty state is cleared and the path is updated,
                        // which raises FilePathChanged, before Saved fires, so Saved listeners see
                        // the new path.
                        undoService.Reset();
                        FilePath = targetFile;

                        saved.OnNext(Unit.Default);
                        resultObservable.OnNext(true);
                    });

            // Blocks the caller until the background save reports success or failure, so Save
            // returns a real result; the subject keeps a result reported before this wait.
            return resultObservable.FirstAsync().Wait();
        }

        /// <summary>
        /// ApplicationInfo is read at save time, so the metadata reflects whatever value was
        /// assigned last, and a new library is assembled from the editor on every save.
        /// </summary>
        private void saveFile(FileInfo file)
        {
            XElement appInfo = SerializeAppInfo(ApplicationInfo);
            MeasPointLibrarySerialization.Serialize(libComponentsEditor.AssembleLibrary(), file.FullName, appInfo);
        }
    }
}

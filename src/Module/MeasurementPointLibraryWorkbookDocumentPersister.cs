/*
 * Saves and restores measurement point library documents inside a workbook, building on the simple
 * workbook persister base. Saving builds a file name from the document name plus the library
 * extension, asks the workbook context for its path, and assembles the library from the document's
 * editor. It then serializes that library through an intermediate file, together with the
 * application metadata from the document's persistence handler. Restoring and creating both
 * deserialize the file at the source path and bind the new document to a FileStorageContext.
 * Creating also marks the document as a copy and passes on the requested dirty state.
 */
using System;
using System.IO;
using System.Reactive.Concurrency;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Views;
using NorleZo.ArtemiSuite.Shared.Module;
using NorleZo.Fundamentals.FileSystem;
using NorleZo.MeasurementPointLibrary.Models;
using NorleZo.StaticResources;
using NorleZo.Xml;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Module
{
    public sealed class MeasurementPointLibraryWorkbookDocumentPersister : SimpleWorkbookDocumentPersisterBase<MeasPointLibDocumentContent>
    {
        public MeasurementPointLibraryWorkbookDocumentPersister(IDocumentFactory factory)
            : base(factory)
        {
        }

        protected override string saveCopyOfDocumentToFile(MeasPointLibDocumentContent document, IWorkbookDocumentContext documentContext)
        {
            // The parameter is already typed, so this pattern fails only for a null document,
            // which then raises InvalidOperationException rather than a NullReferenceException.
            if (document is not MeasPointLibDocumentContent measPointLibDocumentContent)
            {
                throw new InvalidOperationException(
                    "MeasurementPointLibraryWorkbookDocumentPersister must only be used with documents of type measPointLibDocumentContent!");
            }

            string documentName = measPointLibDocumentContent.DocumentName;
            // EndsWith here is case-sensitive, so a name such as "Lib" becomes "Lib" plus the
            // extension, while a name ending in exactly the extension is kept unchanged.
            string documentNameWithExtension = documentName.EndsWith(FileTypes.MeasurementPointLibrary.Extension)
                ? documentName
                : documentName + FileTypes.MeasurementPointLibrary.Extension;
            string filepathInWorkBook = documentContext.GetFilePath(documentNameWithExtension);

            // The workbook context may return a path without the extension, so it is added again;
            // the file is written there and that path is returned.
            string filePath = filepathInWorkBook.EndsWith(FileTypes.MeasurementPointLibrary.Extension)
                ? filepathInWorkBook
                : filepathInWorkBook + FileTypes.MeasurementPointLibrary.Extension;

            MeasPointLibrary measurementPointLibrary = measPointLibDocumentContent.LibComponentsEditor.AssembleLibrary();

            // The cast requires the document's persistence handler to be a
            // MeasurementPointPersistanceHandler; any other handler type throws
            // InvalidCastException. Its ApplicationInfo may be null, and SerializeAppInfo then
            // passes null to the serializer.
            var applicationInfo = ((MeasurementPointPersistanceHandler)measPointLibDocumentContent.PersistenceHandler)
                .ApplicationInfo;

            // The serializer writes to the file the helper hands to the lambda, f.FullName, rather
            // than to filePath directly.
            FileHelper.WithIntermediateFile(new FileInfo(filePath),
                f => MeasPointLibrarySerialization.Serialize(measurementPointLibrary, f.FullName,
                    MeasurementPointPersistanceHandler.SerializeAppInfo(applicationInfo)));

            // The returned path always ends with the library extension, whatever form the workbook
            // context gave back.
            return filePath;
        }

        protected override IDocument restoreDocumentFromFile(string sourcePath, string documentName,
            IStorageContextParent parentContext)
        {
            MeasPointLibrary measurementPointLibrary = MeasPointLibrarySerialization.Deserialize(sourcePath);

            return new MeasPointLibDocumentContent(
                documentName,
                sourcePath,
                measurementPointLibrary,
                new FileStorageContext(sourcePath, parentContext));
        }

        /// <summary>
        /// Differs from restoreDocumentFromFile only in flagging the document as copied from an
        /// existing file and in passing shouldBeDirty through.
        /// </summary>
        protected override IDocument createNewDocumentFromFile(
            string sourcePath,
            string documentName,
            bool shouldBeDirty,
            IStorageContextParent parentContext)
        {
            MeasPointLibrary measurementPointLibrary = MeasPointLibrarySerialization.Deserialize(sourcePath);

            return new MeasPointLibDocumentContent(
                documentName,
                sourcePath,
                measurementPointLibrary,
                new FileStorageContext(sourcePath, parentContext),
                copyFromExisting: true,
                shouldBeDirty: shouldBeDirty);
        }
    }
}

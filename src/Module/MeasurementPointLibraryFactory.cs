/*
 * Creates and opens measurement point library documents for the host's multi-document framework,
 * and is exported through MEF. It accepts either document content or a bare MeasPointLibrary as
 * content, and a file only when its extension matches the library file type, ignoring case.
 * Opening a file deserializes the library and wraps it, using the file name as the document name;
 * new documents get an empty path, with or without a supplied library. When MEF has filled its
 * imports, it copies the imported services into static properties of MeasPointLibDocumentContent,
 * so those hold values only after this factory has been composed.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using NorleZo.ApplicationEnvironment;
using NorleZo.ApplicationFramework.Commands;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Properties;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Views;
using NorleZo.ArtemiSuite.Shared.Module;
using NorleZo.Fundamentals.UI;
using NorleZo.Globalization;
using NorleZo.MeasurementPointLibrary.Models;
using NorleZo.MeasurementPointLibrary.Properties;
using NorleZo.StaticResources.UI;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Module
{
    [Export(typeof(MeasurementPointLibraryFactory))]
    public class MeasurementPointLibraryFactory: MultiDocumentFactory<MeasPointLibDocumentContent>, IPartImportsSatisfiedNotification, IHelpTopicIdProvider
    {
        protected override DocumentMetadata getMetadata()
        {
            return new DocumentMetadata(
                MeasurementPointLibrary_Module_Strings.dnt_MeasurementPointLibraryFactory_FactoryId,
                MeasurementPointLibrary_Module_Strings.MeasurementPointLibraryFactory_DocumentType,
                MeasurementPointLibrary_Module_Strings.MeasurementPointLibraryFactory_Description,
                ImageSources.MeasurementPointLibrary_16,
                ImageSources.MeasurementPointLibrary_48);
        }

        public override bool CanCreateFrom(object content)
        {
            return content is MeasPointLibDocumentContent || content is MeasPointLibrary;
        }

        public override bool CanOpenFile(string filePath)
        {
            // Path.GetExtension returns only the last extension with its dot, so for "a.b.ext"
            // only ".ext" is compared, and letter case is ignored.
            return StaticResources.FileTypes.MeasurementPointLibrary.Extension.Equals(Path.GetExtension(filePath), System.StringComparison.InvariantCultureIgnoreCase);
        }

        protected override MeasPointLibDocumentContent onOpenFile(string filePath)
        {
            // The document name is the file name with its extension, while the full path is kept
            // as the document's file path.
            MeasPointLibrary measurementPointLibrary = MeasPointLibrarySerialization.Deserialize(filePath);
            return new MeasPointLibDocumentContent(Path.GetFileName(filePath), filePath, measurementPointLibrary);
        }

        protected override MeasPointLibDocumentContent onCreateNew(string newDocumentName)
        {
            // A blank document has no file path and is given a null library, so the document
            // content decides what an empty library looks like.
            return new MeasPointLibDocumentContent(newDocumentName, string.Empty, null);
        }

        protected override MeasPointLibDocumentContent onCreateNew(string newDocumentName, object content)
        {
            if (content is MeasPointLibrary library)
            {
                return new MeasPointLibDocumentContent(newDocumentName, string.Empty, library);
            }

            // Content that is not a MeasPointLibrary, including a MeasPointLibDocumentContent, is
            // left to the base factory.
            return base.onCreateNew(newDocumentName, content);
        }

        /// <summary>
        /// createProgress must be exported; the other two may be null when no export exists, and
        /// those nulls are passed on unchanged to the document type.
        /// </summary>
        [Import] private Func<IProgressReporting> createProgress;
        [Import(AllowDefault = true)] private IRecentResults recentResults;
        [Import(AllowDefault = true)] private IApplicationInfo applicationInfo;

        public void OnImportsSatisfied()
        {
            // The documents are constructed without the host's services, by this factory and by
            // the workbook persister alike, so they take them from here.
            MeasPointLibDocumentContent.CreateProgress = createProgress;
            MeasPointLibDocumentContent.RecentResults = recentResults;
            MeasPointLibDocumentContent.ApplicationInfo = applicationInfo;
        }

        public HelpTopic HelpTopicId => HelpTopic.ASM_MeasurementPointLibrary;
    }
}

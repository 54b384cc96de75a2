/*
 * Module entry point that the host discovers through MEF and initializes. Initialize validates the
 * basic framework licence first, then registers the imported factory for document creation, a file
 * loader for the library file filter and starred extension, and the shared New command. When a
 * workbook persistence registry is present, it also registers a workbook persister. All of these
 * registrations share the one factory instance that MEF imports.
 */
using System.ComponentModel.Composition;
using NorleZo.ApplicationFramework.Commands;
using NorleZo.ArtemiSuite.Commands;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Properties;
using NorleZo.ArtemiSuite.Shared.Module;
using NorleZo.ArtemiSuite.Shared.Module.Commands;
using NorleZo.MeasurementPointLibrary.Commands;
using NorleZo.StaticResources;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Module
{
    [Export(typeof(IModule))]
    public class MeasurementPointLibraryModule : ModuleBase
    {
        [Import] private IDocumentManager documentManager;
        [Import] private IDocumentCreation documentCreation;
        [Import] private ISharedCommandManager sharedCommandManager;
        [Import] private ILicenseQuery licenseQuery;
        [Import] private IFileLoadManager fileLoadManager;

        [Import] private MeasurementPointLibraryFactory measurementPointDocFactory;

        /// <summary>
        /// Optional import: without a registry, the persister is never registered and library
        /// documents get no workbook persistence.
        /// </summary>
        [Import(AllowDefault = true)] private IWorkbookPersistenceRegistry persistenceRegistry;

        /// <summary>
        /// Initializes the measurement point library module
        /// </summary>
        public override void Initialize()
        {
            licenseQuery.Validate(ProductCode.ASM_00_BasicFramework);

            documentCreation.RegisterFactory(measurementPointDocFactory);

            fileLoadManager.RegisterLoader(new DocumentFileLoader(
                measurementPointDocFactory,
                FileTypes.MeasurementPointLibrary.FilterText,
                FileTypes.MeasurementPointLibrary.StarredExtension));

            // The New command creates its documents through the document manager using the same
            // factory, so they come from onCreateNew.
            sharedCommandManager.RegisterCommand(SharedCommands.MeasurablePointLibrary_New, new NewDocumentCommand(documentManager, measurementPointDocFactory));

            persistenceRegistry?.RegisterDocumentPersister(new MeasurementPointLibraryWorkbookDocumentPersister(measurementPointDocFactory));
        }
    }
}

// The host's part, as the host application does it: compose the module with MEF over the module's
// assembly and the host's stand-in services, take the IModule export and initialize it.
using System;
using System.ComponentModel.Composition.Hosting;
using NorleZo.ApplicationEnvironment;
using NorleZo.ApplicationFramework.Commands;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Module;
using NorleZo.ArtemiSuite.Shared.Module;
using NorleZo.ArtemiSuite.Shared.Module.Commands;
using NorleZo.Fundamentals.UI;

var catalog = new AggregateCatalog(
    new AssemblyCatalog(typeof(MeasurementPointLibraryModule).Assembly),
    new TypeCatalog(typeof(DocumentManager), typeof(DocumentCreation), typeof(FileLoadManager), typeof(SharedCommandManager),
                    typeof(WorkbookPersistenceRegistry), typeof(LicenseQuery), typeof(ProgressReporting), typeof(RecentResults), typeof(ApplicationInfo)));
// Disposing the container at exit also disposes the disposable parts it created.
using var container = new CompositionContainer(catalog);

// GetExportedValue throws unless exactly one IModule export is found, including when one of its
// imports cannot be satisfied.
IModule module = container.GetExportedValue<IModule>();
try
{
    module.Initialize();
}
catch (Exception exception)
{
    Console.WriteLine($"The module refused to start: {exception.Message}");
    // A nonzero exit code marks a failed start; 0 at the end means the module initialized.
    return 1;
}

// Each cast assumes that the class in the TypeCatalog is what exports the interface; any other
// export fails here.
foreach (IDocumentFactory factory in ((DocumentCreation)container.GetExportedValue<IDocumentCreation>()).Factories)
{
    Console.WriteLine($"Document factory: {factory.Metadata.DocumentType}");
}

foreach (IFileLoader loader in ((FileLoadManager)container.GetExportedValue<IFileLoadManager>()).Loaders)
{
    Console.WriteLine($"File loader: {loader.FilterText}");
}

foreach (string commandId in ((SharedCommandManager)container.GetExportedValue<ISharedCommandManager>()).Commands.Keys)
{
    Console.WriteLine($"Command: {commandId}");
}

foreach (IWorkbookDocumentPersister persister in ((WorkbookPersistenceRegistry)container.GetExportedValue<IWorkbookPersistenceRegistry>()).Persisters)
{
    Console.WriteLine($"Workbook persister: {persister.GetType().Name}");
}

return 0;

/*
 * Builds a property page for editing measurement points. It unpacks a transporter object into one
 * MeasurablePointsViewModel, which the page owns and disposes along with itself.
 */
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Miscellaneous;
using NorleZo.MeasuringSetup.UI.ViewModels;
using NorleZo.UI.Framework.Infrastructure;
using System;
using System.IO;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.ViewModels.PropertyPages
{
  internal class MeasPointEditorPropertyPageViewModel : ViewModelBase
  {
    public MeasPointEditorPropertyPageViewModel(TransporterToPropPageForEditingMeasPoint transporter, Action<FileInfo> showInFileViewerAction = null)
    {
      // The transporter's initial descriptors and groups are passed on together with their
      // observables, so the editor can follow later changes. A null showInFileViewerAction is
      // passed on as given.
      MeasurablePointsViewModel = new MeasurablePointsViewModel(
        measurablePoints: transporter.MeasurablePoints,
        sensorDirectionsEnabled: transporter.SensorDirectionsEnabled,
        actionForAllocatingPointNumbers: transporter.ActionForAllocatingPointNumbers,
        actionForCurrentDefaultPointPosition: transporter.GetDefaultPointPosition,
        initialCoordSystemDescriptors: transporter.InitialCoordinateSystemDescriptors,
        descriptorAdded: transporter.DescriptorAdded,
        descriptorsRemoved: transporter.DescriptorsRemoved,
        descriptorReplaced: transporter.DescriptorsReplaced,
        initialGroups: transporter.InitialGroups,
        groupsObservable: transporter.GroupsObservable,
        actionForSettingSelectedSensorDirections: transporter.ActionForSettingSelectedSensorDirections,
        undoService: transporter.UndoService,
        showInFileViewerAction: showInFileViewerAction);
    }

    public MeasurablePointsViewModel MeasurablePointsViewModel { get; }

    protected override void OnDispose()
    {
      // The child view model is disposed before the base cleanup runs.
      MeasurablePointsViewModel.Dispose();

      base.OnDispose();
    }
  }
}

// Stand-in for the measuring setup's point property editor (NorleZo.MeasuringSetup.UI.ViewModels
// and .Controls); not the real editor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using NorleZo.ApplicationFramework.Undo;
using NorleZo.Fundamentals.CoordinateSystem;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.UI.Framework.Infrastructure;

namespace NorleZo.MeasuringSetup.UI.ViewModels
{
    /// <summary>
    /// Edits the properties of the selected points.
    /// </summary>
    public class MeasurablePointsViewModel : ViewModelBase
    {
        public MeasurablePointsViewModel(
            IEnumerable<MeasurablePoint> measurablePoints,
            bool sensorDirectionsEnabled,
            Action<int, MeasurablePoint> actionForAllocatingPointNumbers,
            Func<Vector3D> actionForCurrentDefaultPointPosition,
            IEnumerable<CoordinateSystemDescriptor> initialCoordSystemDescriptors,
            IObservable<IEnumerable<CoordinateSystemDescriptor>> descriptorAdded,
            IObservable<IEnumerable<CoordinateSystemDescriptor>> descriptorsRemoved,
            IObservable<IEnumerable<CoordinateSystemDescriptor>> descriptorReplaced,
            IEnumerable<MeasGroup> initialGroups,
            IObservable<IEnumerable<MeasGroup>> groupsObservable,
            Action<IEnumerable<Vector3D>> actionForSettingSelectedSensorDirections,
            IUndoService undoService,
            Action<FileInfo> showInFileViewerAction)
        {
            throw new NotImplementedException();
        }
    }
}

namespace NorleZo.MeasuringSetup.UI.Controls
{
    /// <summary>
    /// Shows a MeasurablePointsViewModel.
    /// </summary>
    public class MeasurablePointsViewControl : UserControl
    {
        public static string TitleMultipleSelection => "Measurement Points";
    }
}

// Stand-in for the measuring-setup UI library (NorleZo.MeasuringSetup.UI and its sub-namespaces);
// not the real library: the undo actions, list view models and strings this module uses.
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using NorleZo.ApplicationFramework.Undo;
using NorleZo.Fundamentals.CoordinateSystem;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.MeasuringSetup.UI.Properties;
using NorleZo.UI.Framework.Infrastructure;

namespace NorleZo.MeasuringSetup.UI
{
    public static class MeasurablePointDisplayExtensions
    {
        /// <summary>The point as shown to the user: its number and name.</summary>
        public static string GetDisplayName(this IMeasurablePoint point) => $"{point.GetNumber()} {point.GetName()}".Trim();
    }
}

namespace NorleZo.MeasuringSetup.UI.Properties
{
    public static class MeasuringSetupUI_Strings
    {
        public static string Descr_Undo_MeasPoint_HasPositionEnbaled => "Add position of measurement point";

        public static string Descr_Undo_MeasPoint_PositionChanged => "Change position of measurement point";
    }
}

namespace NorleZo.MeasuringSetup.UI.Model.PointProperties
{
    /// <summary>
    /// Sets a point's position, or removes it for null, and back.
    /// </summary>
    public sealed class PositionChangedAction : IUndoableAction
    {
        private readonly MeasurablePoint point;
        private readonly Vector3D? oldPosition;
        private readonly Vector3D? newPosition;

        public PositionChangedAction(MeasurablePoint point, Vector3D? oldPosition, Vector3D? newPosition)
        {
            this.point = point;
            this.oldPosition = oldPosition;
            this.newPosition = newPosition;
        }

        public string Name => MeasuringSetupUI_Strings.Descr_Undo_MeasPoint_PositionChanged;

        public void Do() => apply(newPosition);

        public void Undo() => apply(oldPosition);

        private void apply(Vector3D? position)
        {
            if (position.HasValue)
            {
                point.AttributeStorage.SetAttribute(new Position(position.Value));
            }
            else
            {
                point.AttributeStorage.RemoveAttribute<Position>();
            }
        }
    }

    /// <summary>
    /// Sets a point's number and back.
    /// </summary>
    public sealed class NumberChangedAction : IUndoableAction
    {
        private readonly MeasurablePoint point;
        private readonly int oldNumber;
        private readonly int newNumber;

        public NumberChangedAction(MeasurablePoint point, int oldNumber, int newNumber)
        {
            this.point = point;
            this.oldNumber = oldNumber;
            this.newNumber = newNumber;
        }

        public string Name => "Change number of measurement point";

        public void Do() => point.AttributeStorage.SetAttribute(new Number(newNumber));

        public void Undo() => point.AttributeStorage.SetAttribute(new Number(oldNumber));
    }
}

namespace NorleZo.MeasuringSetup.UI.ViewModels
{
    /// <summary>
    /// One row of the point list.
    /// </summary>
    public class MeasPointListItemViewModel : ViewModelBase
    {
        private readonly Func<IMeasurablePoint, int> getGroupOrder;
        private readonly IDisposable subscription;

        public MeasPointListItemViewModel(object measurablePoint, Func<IMeasurablePoint, int> getGroupOrder)
        {
            MeasurablePoint = (MeasurablePoint)measurablePoint;
            this.getGroupOrder = getGroupOrder;
            subscription = MeasurablePoint.AttributeStorage.AttributesChangedObservable.Subscribe(_ =>
            {
                OnPropertyChanged(nameof(Number));
                OnPropertyChanged(nameof(Name));
                OnPropertyChanged(nameof(Group));
            });
        }

        public MeasurablePoint MeasurablePoint { get; }

        public int Number => MeasurablePoint.GetNumber();

        public string Name => MeasurablePoint.GetName();

        /// <summary>The name of the point's group, empty for none.</summary>
        public string Group => MeasurablePoint.GetGroup()?.Name ?? string.Empty;

        /// <summary>Sorts model groups first, then user-defined groups, then points without a group.</summary>
        public int GroupType => !MeasurablePoint.HasGroup() ? 2 : MeasurablePoint.GetGroup().LinkedModelPart != null ? 0 : 1;

        public int GroupOrder => getGroupOrder(MeasurablePoint);

        /// <summary>Emits once on subscribe and again whenever the point changes.</summary>
        public IObservable<Unit> NeedsRefresh => MeasurablePoint.AttributeStorage.AttributesChangedObservable.Select(_ => Unit.Default).StartWith(Unit.Default);

        protected override void OnDispose()
        {
            subscription.Dispose();
            base.OnDispose();
        }
    }

    /// <summary>
    /// A group as edited in the group lists.
    /// </summary>
    public class MeasGroupViewModel : ViewModelBase
    {
        public MeasGroupViewModel(MeasGroup group)
        {
            Group = group;
        }

        public MeasGroup Group { get; }

        public Color Color
        {
            get => Group.Color;
            set
            {
                Group.Color = value;
                OnPropertyChanged(nameof(Color));
            }
        }
    }

    /// <summary>
    /// A coordinate system as listed and renamed on its property page; it follows the
    /// descriptor's name, also when undo or redo changes it.
    /// </summary>
    public class CoordSystemViewModel : ViewModelBase
    {
        private readonly IUndoService undoService;

        public CoordSystemViewModel(CoordinateSystemDescriptor descriptor, bool useAsInitialName, IUndoService undoService)
        {
            CoordSystem = descriptor;
            this.undoService = undoService;
            CoordSystem.NameChanged += onNameChanged;
        }

        public CoordinateSystemDescriptor CoordSystem { get; }

        public CoordinateSystemType SystemType => CoordSystem.SystemType;

        /// <summary>The descriptor's name; a rename is recorded for undo.</summary>
        public string SystemName
        {
            get => CoordSystem.Name;
            set
            {
                if (value == CoordSystem.Name)
                {
                    return;
                }

                undoService?.AddAction(new PropertyChangedAction(nameof(CoordinateSystemDescriptor.Name), CoordSystem, CoordSystem.Name, value, "Rename coordinate system"));
                CoordSystem.Name = value;
            }
        }

        protected override void OnDispose()
        {
            CoordSystem.NameChanged -= onNameChanged;
            base.OnDispose();
        }

        private void onNameChanged(object sender, EventArgs e) => OnPropertyChanged(nameof(SystemName));
    }
}

namespace NorleZo.MeasuringSetup.Abstraction
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace NorleZo.MeasuringSetup.Miscellaneous
{
    internal static class NamespacePlaceholder
    {
    }
}

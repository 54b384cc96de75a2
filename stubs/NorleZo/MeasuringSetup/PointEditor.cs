// Stand-in for the measuring setup's point property editor (NorleZo.MeasuringSetup.UI.ViewModels
// and .Controls); not the real editor: a plain view model that holds what it is given, calls the
// module's callbacks and records on the given undo service when its values are edited, and a
// plain control that shows it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Media3D;
using NorleZo.ApplicationFramework.Undo;
using NorleZo.Fundamentals.CoordinateSystem;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.MeasuringSetup.UI.Model.PointProperties;
using NorleZo.MeasuringSetup.UI.Properties;
using NorleZo.MeasuringSetup.UI.ViewModels;
using NorleZo.UI.Framework.Infrastructure;

namespace NorleZo.MeasuringSetup.UI.ViewModels
{
    /// <summary>
    /// Edits the properties of the selected points. A value shared by all points is shown; where
    /// they differ it is null.
    /// </summary>
    public class MeasurablePointsViewModel : ViewModelBase
    {
        private readonly List<MeasurablePoint> points;
        private readonly Action<int, MeasurablePoint> actionForAllocatingPointNumbers;
        private readonly Func<Vector3D> actionForCurrentDefaultPointPosition;
        private readonly Action<IEnumerable<Vector3D>> actionForSettingSelectedSensorDirections;
        private readonly IUndoService undoService;
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();
        private Vector3D? selectedSensorDirection;
        private bool refreshing;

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
            points = measurablePoints?.ToList() ?? new List<MeasurablePoint>();
            SensorDirectionsEnabled = sensorDirectionsEnabled;
            this.actionForAllocatingPointNumbers = actionForAllocatingPointNumbers;
            this.actionForCurrentDefaultPointPosition = actionForCurrentDefaultPointPosition;
            this.actionForSettingSelectedSensorDirections = actionForSettingSelectedSensorDirections;
            this.undoService = undoService;
            CoordSystemDescriptors = new ObservableCollection<CoordinateSystemDescriptor>(initialCoordSystemDescriptors ?? Enumerable.Empty<CoordinateSystemDescriptor>());
            Groups = new ObservableCollection<MeasGroup>(initialGroups ?? Enumerable.Empty<MeasGroup>());
            SetDefaultPositionCommand = new RelayCommand(() => setDefaultPosition(points, MeasuringSetupUI_Strings.Descr_Undo_MeasPoint_PositionChanged), () => actionForCurrentDefaultPointPosition != null && points.Count > 0);
            ShowInFileViewerCommand = new RelayCommand(() => showInFileViewerAction(null), () => showInFileViewerAction != null);

            // Any attribute change of a point (also by undo) refreshes every shown value.
            subscriptions.Add(points.Select(point => point.AttributeStorage.AttributesChangedObservable).Merge().Subscribe(_ => OnPropertyChanged(string.Empty)));
            subscribe(descriptorAdded, added => addMissing(CoordSystemDescriptors, added));
            subscribe(descriptorsRemoved, removed => removed.ToList().ForEach(descriptor => CoordSystemDescriptors.Remove(descriptor)));
            subscribe(descriptorReplaced, all => replace(CoordSystemDescriptors, all, nameof(SelectedCoordSystemDescriptor)));
            subscribe(groupsObservable, all => replace(Groups, all, nameof(SelectedGroup)));
        }

        public bool IsSinglePoint => points.Count == 1;

        public bool SensorDirectionsEnabled { get; }

        /// <summary>Setting it asks the module to give the single point this number.</summary>
        public int? Number
        {
            get => common(point => (int?)point.GetNumber());
            set
            {
                if (IsSinglePoint && value.HasValue && value != Number)
                {
                    actionForAllocatingPointNumbers?.Invoke(value.Value, points[0]);
                }

                OnPropertyChanged(nameof(Number));
            }
        }

        /// <summary>Setting it renames the points; recorded for undo.</summary>
        public string Name
        {
            get => common(point => point.GetName());
            set
            {
                edit("Rename measurement point", point => point.GetName(), (point, name) => setOrRemove(point, name, new Name(name)), value);
                OnPropertyChanged(nameof(Name));
            }
        }

        public ObservableCollection<CoordinateSystemDescriptor> CoordSystemDescriptors { get; }

        /// <summary>Setting it gives the points this coordinate system; recorded for undo.</summary>
        public CoordinateSystemDescriptor SelectedCoordSystemDescriptor
        {
            get => common(point => point.CoordSystemDescriptor);
            set
            {
                edit("Change coordinate system of measurement point", point => point.CoordSystemDescriptor, (point, descriptor) => point.CoordSystemDescriptor = descriptor, value);
                OnPropertyChanged(nameof(SelectedCoordSystemDescriptor));
            }
        }

        public ObservableCollection<MeasGroup> Groups { get; }

        /// <summary>Null removes the points' group; recorded for undo.</summary>
        public MeasGroup SelectedGroup
        {
            get => common(point => point.GetGroup() as MeasGroup);
            set
            {
                edit("Change group of measurement point", point => point.GetGroup(), (point, group) => setOrRemove(point, group, new Group(group)), value);
                OnPropertyChanged(nameof(SelectedGroup));
            }
        }

        /// <summary>
        /// Switching it on gives the points without a position the module's default position
        /// (recorded for undo); switching it off removes the positions, which the module records
        /// together with the lines it drops.
        /// </summary>
        public bool? HasPosition
        {
            get => common(point => (bool?)point.HasPosition());
            set
            {
                if (value == true)
                {
                    setDefaultPosition(points.Where(point => !point.HasPosition()), MeasuringSetupUI_Strings.Descr_Undo_MeasPoint_HasPositionEnbaled);
                }
                else if (value == false)
                {
                    points.ForEach(point => point.AttributeStorage.RemoveAttribute<Position>());
                }

                OnPropertyChanged(nameof(HasPosition));
            }
        }

        /// <summary>The position can be typed for a single point that has one.</summary>
        public bool IsPositionEditable => IsSinglePoint && points[0].HasPosition();

        /// <summary>The coordinates of a single point in metres; setting one moves it, recorded for undo.</summary>
        public double? X
        {
            get => IsPositionEditable ? points[0].GetPosition().X : null;
            set => move(value, position => new Vector3D(value.Value, position.Y, position.Z));
        }

        public double? Y
        {
            get => IsPositionEditable ? points[0].GetPosition().Y : null;
            set => move(value, position => new Vector3D(position.X, value.Value, position.Z));
        }

        public double? Z
        {
            get => IsPositionEditable ? points[0].GetPosition().Z : null;
            set => move(value, position => new Vector3D(position.X, position.Y, value.Value));
        }

        /// <summary>Gives the points the module's default position; recorded for undo.</summary>
        public RelayCommand SetDefaultPositionCommand { get; }

        /// <summary>The sensor directions of a single point; empty otherwise.</summary>
        public IEnumerable<Vector3D> SensorDirections => IsSinglePoint ? points[0].GetSensorDirections().ToList() : new List<Vector3D>();

        /// <summary>Setting it tells the module which direction to show as selected.</summary>
        public Vector3D? SelectedSensorDirection
        {
            get => selectedSensorDirection;
            set
            {
                selectedSensorDirection = value;
                actionForSettingSelectedSensorDirections?.Invoke(value.HasValue ? new[] { value.Value } : Array.Empty<Vector3D>());
                OnPropertyChanged(nameof(SelectedSensorDirection));
            }
        }

        /// <summary>Runs the host's file viewer action, without a file: the points have none to show.</summary>
        public RelayCommand ShowInFileViewerCommand { get; }

        protected override void OnDispose()
        {
            subscriptions.Dispose();
            base.OnDispose();
        }

        private T common<T>(Func<MeasurablePoint, T> value)
        {
            List<T> values = points.Select(value).Distinct().Take(2).ToList();
            return values.Count == 1 ? values[0] : default;
        }

        /// <summary>
        /// The module may announce changes from a worker thread; the lists change on this one. While
        /// they change, the selections the controls write back are not edits and are ignored.
        /// </summary>
        private void subscribe<T>(IObservable<T> source, Action<T> onNext)
        {
            if (source != null)
            {
                subscriptions.Add(source.ObserveOnDispatcher().Subscribe(value =>
                {
                    refreshing = true;
                    onNext(value);
                    refreshing = false;
                }));
            }
        }

        private static void addMissing<T>(ObservableCollection<T> list, IEnumerable<T> items)
        {
            foreach (T item in items.Where(item => !list.Contains(item)).ToList())
            {
                list.Add(item);
            }
        }

        private void replace<T>(ObservableCollection<T> list, IEnumerable<T> items, string selectedPropertyName)
        {
            List<T> newItems = items.ToList();
            list.Clear();
            addMissing(list, newItems);
            OnPropertyChanged(selectedPropertyName);
        }

        private void setDefaultPosition(IEnumerable<MeasurablePoint> targets, string undoName)
        {
            if (actionForCurrentDefaultPointPosition == null)
            {
                return;
            }

            Vector3D position = actionForCurrentDefaultPointPosition();
            record(undoName, targets.Select(point => new PositionChangedAction(point, point.HasPosition() ? point.GetPosition() : null, position)));
        }

        private void move(double? coordinate, Func<Vector3D, Vector3D> moved)
        {
            if (!IsPositionEditable || !coordinate.HasValue)
            {
                return;
            }

            Vector3D oldPosition = points[0].GetPosition();
            Vector3D newPosition = moved(oldPosition);
            if (newPosition != oldPosition)
            {
                var action = new PositionChangedAction(points[0], oldPosition, newPosition);
                action.Do();
                undoService?.AddAction(action);
            }
        }

        /// <summary>Gives the value to each point that has another one, as one undo step.</summary>
        private void edit<T>(string undoName, Func<MeasurablePoint, T> get, Action<MeasurablePoint, T> set, T value)
        {
            if (!refreshing)
            {
                record(undoName, points.Where(point => !Equals(get(point), value)).Select(point => new ValueChangedAction<T>(point, get(point), value, set)));
            }
        }

        private static void setOrRemove<T>(MeasurablePoint point, object value, T attribute)
        {
            if (value == null)
            {
                point.AttributeStorage.RemoveAttribute<T>();
            }
            else
            {
                point.AttributeStorage.SetAttribute(attribute);
            }
        }

        private void record(string undoName, IEnumerable<IUndoableAction> actions)
        {
            List<IUndoableAction> actionList = actions.ToList();
            if (actionList.Count == 0)
            {
                return;
            }

            var step = new TransactionalAction(undoName, actionList, true);
            step.Do();
            undoService?.AddAction(step);
        }

        /// <summary>Sets one value of a point and back.</summary>
        private sealed class ValueChangedAction<T> : IUndoableAction
        {
            private readonly MeasurablePoint point;
            private readonly T oldValue;
            private readonly T newValue;
            private readonly Action<MeasurablePoint, T> set;

            public ValueChangedAction(MeasurablePoint point, T oldValue, T newValue, Action<MeasurablePoint, T> set)
            {
                this.point = point;
                this.oldValue = oldValue;
                this.newValue = newValue;
                this.set = set;
            }

            public string Name => string.Empty;

            public void Do() => set(point, newValue);

            public void Undo() => set(point, oldValue);
        }
    }
}

namespace NorleZo.MeasuringSetup.UI.Controls
{
    /// <summary>
    /// Shows a MeasurablePointsViewModel (its DataContext): a plain form built in code.
    /// </summary>
    public class MeasurablePointsViewControl : UserControl
    {
        public MeasurablePointsViewControl()
        {
            var numberBox = new TextBox();
            numberBox.SetBinding(TextBox.TextProperty, nameof(MeasurablePointsViewModel.Number));
            numberBox.SetBinding(IsEnabledProperty, nameof(MeasurablePointsViewModel.IsSinglePoint));
            var nameBox = new TextBox();
            nameBox.SetBinding(TextBox.TextProperty, nameof(MeasurablePointsViewModel.Name));
            var directions = new ListBox { MinHeight = 40 };
            directions.SetBinding(ItemsControl.ItemsSourceProperty, nameof(MeasurablePointsViewModel.SensorDirections));
            directions.SetBinding(Selector.SelectedItemProperty, nameof(MeasurablePointsViewModel.SelectedSensorDirection));
            directions.SetBinding(IsEnabledProperty, nameof(MeasurablePointsViewModel.SensorDirectionsEnabled));
            var hasPosition = new CheckBox { Content = "Has position" };
            hasPosition.SetBinding(ToggleButton.IsCheckedProperty, nameof(MeasurablePointsViewModel.HasPosition));

            var panel = new StackPanel { Margin = new Thickness(4) };
            add(panel, "Number", numberBox);
            add(panel, "Name", nameBox);
            add(panel, "Coordinate system", comboBox(nameof(MeasurablePointsViewModel.CoordSystemDescriptors), nameof(MeasurablePointsViewModel.SelectedCoordSystemDescriptor)));
            add(panel, "Group", comboBox(nameof(MeasurablePointsViewModel.Groups), nameof(MeasurablePointsViewModel.SelectedGroup)));
            add(panel, "Position", hasPosition);
            add(panel, "X", coordinateBox(nameof(MeasurablePointsViewModel.X)));
            add(panel, "Y", coordinateBox(nameof(MeasurablePointsViewModel.Y)));
            add(panel, "Z", coordinateBox(nameof(MeasurablePointsViewModel.Z)));
            add(panel, "Sensor directions", directions);
            add(panel, null, button("Set default position", nameof(MeasurablePointsViewModel.SetDefaultPositionCommand)));
            add(panel, null, button("Show in file viewer", nameof(MeasurablePointsViewModel.ShowInFileViewerCommand)));
            Content = panel;
        }

        public static string TitleMultipleSelection => "Measurement Points";

        private static void add(Panel panel, string label, FrameworkElement element)
        {
            if (label != null)
            {
                panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 4, 0, 0) });
            }

            element.Margin = new Thickness(0, 2, 0, 0);
            panel.Children.Add(element);
        }

        private static ComboBox comboBox(string itemsPath, string selectedPath)
        {
            var comboBox = new ComboBox { DisplayMemberPath = "Name" };
            comboBox.SetBinding(ItemsControl.ItemsSourceProperty, itemsPath);
            comboBox.SetBinding(Selector.SelectedItemProperty, selectedPath);
            return comboBox;
        }

        private static TextBox coordinateBox(string path)
        {
            var textBox = new TextBox();
            textBox.SetBinding(TextBox.TextProperty, path);
            textBox.SetBinding(IsEnabledProperty, nameof(MeasurablePointsViewModel.IsPositionEditable));
            return textBox;
        }

        private static Button button(string text, string commandPath)
        {
            var button = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Left };
            button.SetBinding(Button.CommandProperty, commandPath);
            return button;
        }
    }
}

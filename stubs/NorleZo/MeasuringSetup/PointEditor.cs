// Stand-in for the measuring setup's point property editor (NorleZo.MeasuringSetup.UI.ViewModels
// and .Controls); not the real editor: a plain view model that holds what it is given and calls
// the module's callbacks when its values are edited, and a plain control that shows it.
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
            SetDefaultPositionCommand = new RelayCommand(setDefaultPosition, () => actionForCurrentDefaultPointPosition != null && points.Count > 0);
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

        public string Name
        {
            get => common(point => point.GetName());
            set
            {
                points.ForEach(point => point.AttributeStorage.SetAttribute(new Name(value)));
                OnPropertyChanged(nameof(Name));
            }
        }

        public ObservableCollection<CoordinateSystemDescriptor> CoordSystemDescriptors { get; }

        public CoordinateSystemDescriptor SelectedCoordSystemDescriptor
        {
            get => common(point => point.CoordSystemDescriptor);
            set
            {
                points.ForEach(point => point.CoordSystemDescriptor = value);
                OnPropertyChanged(nameof(SelectedCoordSystemDescriptor));
            }
        }

        public ObservableCollection<MeasGroup> Groups { get; }

        /// <summary>Null removes the points' group.</summary>
        public MeasGroup SelectedGroup
        {
            get => common(point => point.GetGroup() as MeasGroup);
            set
            {
                foreach (MeasurablePoint point in points)
                {
                    if (value == null)
                    {
                        point.AttributeStorage.RemoveAttribute<Group>();
                    }
                    else
                    {
                        point.AttributeStorage.SetAttribute(new Group(value));
                    }
                }

                OnPropertyChanged(nameof(SelectedGroup));
            }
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

        /// <summary>The module may announce changes from a worker thread; the lists change on this one.</summary>
        private void subscribe<T>(IObservable<T> source, Action<T> onNext)
        {
            if (source != null)
            {
                subscriptions.Add(source.ObserveOnDispatcher().Subscribe(onNext));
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

        private void setDefaultPosition()
        {
            Vector3D position = actionForCurrentDefaultPointPosition();
            foreach (MeasurablePoint point in points)
            {
                Vector3D? oldPosition = point.HasPosition() ? point.GetPosition() : null;
                undoService?.AddAction(new PositionChangedAction(point, oldPosition, position));
                point.AttributeStorage.SetAttribute(new Position(position));
            }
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

            var panel = new StackPanel { Margin = new Thickness(4) };
            add(panel, "Number", numberBox);
            add(panel, "Name", nameBox);
            add(panel, "Coordinate system", comboBox(nameof(MeasurablePointsViewModel.CoordSystemDescriptors), nameof(MeasurablePointsViewModel.SelectedCoordSystemDescriptor)));
            add(panel, "Group", comboBox(nameof(MeasurablePointsViewModel.Groups), nameof(MeasurablePointsViewModel.SelectedGroup)));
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

        private static Button button(string text, string commandPath)
        {
            var button = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Left };
            button.SetBinding(Button.CommandProperty, commandPath);
            return button;
        }
    }
}

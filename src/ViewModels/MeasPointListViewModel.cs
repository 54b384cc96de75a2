/*
 * Keeps a sorted, grouped WPF list of measurable points in step with a
 * MeasPointLibComponentsEditor. It turns add, paste and delete requests into editor calls, and
 * copies the selection to the clipboard. The constructor wraps the editor's points in item view
 * models and sets up a collection view sorted by group type, group order and number and grouped by
 * group. It then subscribes on the dispatcher to the editor's add, remove, clear, hover and
 * selection streams. Selection flows both ways: SelectedItems changes are pushed to the editor,
 * and the editor's selection is written back unless both already match. A separately rebuilt
 * subscription refreshes the view when items report they need it.
 */
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Miscellaneous;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Models;
using NorleZo.ApplicationFramework;
using NorleZo.ApplicationFramework.UI.Wpf.Interaction;
using NorleZo.ArtemiSuite.Shared.Controls.NavigationGroups;
using NorleZo.ArtemiSuite.Shared.DataTemplateViewModels;
using NorleZo.ArtemiSuite.Shared.Fundamentals;
using NorleZo.ArtemiSuite.Shared.Fundamentals.UI.Commands;
using NorleZo.ArtemiSuite.Shared.Fundamentals.UI.ViewNavigation;
using NorleZo.ArtemiSuite.Shared.ProjectManagement;
using NorleZo.ArtemiSuite.Shared.SoundDocQueries;
using NorleZo.BaseTypes;
using NorleZo.Components;
using NorleZo.Fundamentals.CoordinateSystem;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.MeasuringSetup.UI.ViewModels;
using NorleZo.UI.Framework.Collections;
using NorleZo.UI.Framework.Infrastructure;
using NorleZo.UI.Framework.Services;
using NorleZo.UI.Framework.WrappedControls;
using NorleZo.UI.Framework.WrappedControls.Picker;
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows;
using System.Windows.Data;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.ViewModels
{
    public class MeasPointListViewModel : ViewModelBase, IEditCommandAcceptor
    {
        #region Fields

        /// <summary>
        /// The editor owns the point set: this view model changes its own list only in response to
        /// the editor's added, removed and cleared streams, and sends its own additions and
        /// deletions to the editor.
        /// </summary>
        private readonly MeasPointLibComponentsEditor libComponentsEditor;
        /// <summary>
        /// One item view model per point; its SelectedItems feed the command states,
        /// AcceptanceChanged and the editor's selection.
        /// </summary>
        private readonly SelectionList<MeasPointListItemViewModel> measPointVMList;
        /// <summary>
        /// This is the default view of measPointVMList, so a WPF control bound directly to that
        /// list shares this sorting and grouping.
        /// </summary>
        private readonly ListCollectionView pointCollectionView;

        private readonly IDisposable subscriptionsLibComponentsEditor;

        /// <summary>
        /// Count of points the add command creates at once; the value 1 selects the singular
        /// tooltip and command text.
        /// </summary>
        private int pointAdditionNumber = 1;

        #endregion Fields

        #region Lifetime

        public MeasPointListViewModel(MeasPointLibComponentsEditor libComponentsEditor)
        {
            this.libComponentsEditor = libComponentsEditor;

            // Each point the editor already holds gets an item view model, which receives
            // getGroupOrder to look up the position of its group.
            measPointVMList = new SelectionList<MeasPointListItemViewModel>(libComponentsEditor.MeasurablePoints, p => new MeasPointListItemViewModel(p, getGroupOrder));

            pointCollectionView = (ListCollectionView)CollectionViewSource.GetDefaultView(measPointVMList);
            // The view sorts by group type, then group position, then number; the same three
            // descriptions and grouping are re-added in onPointsAdded and must stay in the same
            // order.
            pointCollectionView.SortDescriptions.Add(new SortDescription("GroupType", ListSortDirection.Ascending));
            pointCollectionView.SortDescriptions.Add(new SortDescription("GroupOrder", ListSortDirection.Ascending));
            pointCollectionView.SortDescriptions.Add(new SortDescription("Number", ListSortDirection.Ascending));
            pointCollectionView.GroupDescriptions.Add(new PropertyGroupDescription("Group"));

            // Always executable; it creates PointAdditionNumber points through the editor and
            // closes the pop-up.
            AddNewMeasurablePointCommand = new RelayCommand(createDefaultMeasurablePoint, () => true);
            TogglePointAdditionPopUp = new RelayCommand(
                () =>
                {
                    // ShowPointAdditionPopUp is an auto property, so its change is announced by
                    // hand here and in createDefaultMeasurablePoint.
                    ShowPointAdditionPopUp = !ShowPointAdditionPopUp;
                    OnPropertyChanged(nameof(ShowPointAdditionPopUp));
                },
                () => true);
            DeleteSelectedMeasurablePointsCommand = new RelayCommand(Delete, () => IsDeleteAllowed);
            // Refresh is enabled only while the list has items, which is why the add, remove and
            // clear handlers re-raise its CanExecuteChanged.
            RefreshCommand = new RelayCommand(pointCollectionView.Refresh, () => measPointVMList.Any());
            AddPointsToClipBoard = new RelayCommand(Copy, () => IsCopyAllowed);
            InsertPointsFromClipBoard = new RelayCommand(Paste, () => IsPasteAllowed);
            // Clearing SelectedItems also triggers the SelectedItems subscription below, which
            // sends an empty selection to the editor.
            ClearSelectionCommand = new RelayCommand(measPointVMList.SelectedItems.Clear, () => measPointVMList.SelectedItems.Any());
            CutPointsAndAddToClipboard = new RelayCommand(Cut, () => IsCutAllowed);

            var compositeDisposable = new CompositeDisposable();
            // Imports change the editor on a worker thread, so the list and its view follow the
            // editor on the dispatcher.
            compositeDisposable.Add(libComponentsEditor.MeasurablePointsAddedObservable.ObserveOnDispatcher().Subscribe(measPoints =>
            {
                onPointsAdded(measPoints);
                RefreshCommand.RaiseCanExecuteChanged();
            }));
            compositeDisposable.Add(libComponentsEditor.MeasurablePointsRemovedObservable.ObserveOnDispatcher().Subscribe(measPoints =>
            {
                onPointsRemoved(measPoints);
                RefreshCommand.RaiseCanExecuteChanged();
            }));
            compositeDisposable.Add(libComponentsEditor.MeasurablePointsClearedObservable.ObserveOnDispatcher().Subscribe(_ =>
            {
                onPointsCleared();
                RefreshCommand.RaiseCanExecuteChanged();
            }));

            // Copy, cut, delete and clearing the selection depend on the selection, so its changes
            // re-evaluate them as well.
            compositeDisposable.Add(Observable
                .FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(eh => measPointVMList.CollectionChanged += eh, eh => measPointVMList.CollectionChanged -= eh)
                .Merge(Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(eh => measPointVMList.SelectedItems.CollectionChanged += eh, eh => measPointVMList.SelectedItems.CollectionChanged -= eh))
                .ObserveOnDispatcher()
                .Subscribe(c =>
                {
                    AcceptanceChanged?.Invoke(this, EventArgs.Empty);
                    AddPointsToClipBoard.RaiseCanExecuteChanged();
                    DeleteSelectedMeasurablePointsCommand.RaiseCanExecuteChanged();
                    ClearSelectionCommand.RaiseCanExecuteChanged();
                    CutPointsAndAddToClipboard.RaiseCanExecuteChanged();
                }));

            // Every change to SelectedItems sends the whole current selection, in the selection's
            // order, to the editor.
            compositeDisposable.Add(Observable
                .FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(eh => measPointVMList.SelectedItems.CollectionChanged += eh, eh => measPointVMList.SelectedItems.CollectionChanged -= eh)
                .ObserveOnDispatcher()
                .Subscribe(c => libComponentsEditor.SetSelectedPoints(measPointVMList.SelectedItems.Select(vm => vm.MeasurablePoint))));

            // hoveredChanged is a field initializer and already exists here. Hover goes view to
            // editor through SetHoveredPoint and comes back as a point number, or null when
            // nothing is hovered.
            compositeDisposable.Add(libComponentsEditor.HoveredPointObservable.ObserveOnDispatcher().Subscribe(point => hoveredChanged.OnNext(point?.GetNumber())));

            compositeDisposable.Add(libComponentsEditor.SelectedPointsObservable.ObserveOnDispatcher().Subscribe(selPoints =>
            {
                var selPointsList = selPoints.ToList();
                // This breaks the selection loop. Changing SelectedItems pushes the selection to
                // the editor, which raises SelectedPointsObservable again. It stops as soon as both
                // sides hold the same points in the same order.
                if (measPointVMList.SelectedItems.Select(vm => vm.MeasurablePoint).SequenceEqual(selPointsList))
                {
                    return;
                }

                // Replaces the current selection with every item whose point is among the editor's
                // selected points.
                measPointVMList.ResetSelection(measPointVMList.Where(vm => selPointsList.Contains(vm.MeasurablePoint)));
            }));
            // Kept so OnDispose can end all editor and list subscriptions together.
            subscriptionsLibComponentsEditor = compositeDisposable;
            // The points the editor already holds are followed from the start, not only after the
            // next add or remove.
            updateMeasPointVmSubscription();
        }

        protected override void OnDispose()
        {
            // The per-item refresh subscription is held apart because it is rebuilt on every add,
            // remove and clear.
            measPointVmSubscription?.Dispose();
            measPointVmSubscription = null;

            subscriptionsLibComponentsEditor.Dispose();

            base.OnDispose();
        }

        #endregion Lifetime

        #region Properties

        public string AddPointsToolTip
        {
            get
            {
                // With a count of 1 the singular text is used; otherwise the count is formatted
                // into the plural text, for example 3.
                if (PointAdditionNumber == 1)
                {
                    return NorleZo.MeasurementPointLibrary.Properties.MeasurementPointLibrary_Strings.Descr_ToolTip_AddSinglePoint;
                }
                return String.Format(NorleZo.MeasurementPointLibrary.Properties.MeasurementPointLibrary_Strings.Descr_ToolTip_AddMultiplePoints, PointAdditionNumber);
            }
        }

        public string AddPointsCmdText
        {
            get
            {
                if (PointAdditionNumber == 1)
                {
                    return NorleZo.MeasurementPointLibrary.Properties.MeasurementPointLibrary_Strings.Cmd_AddSinglePoint;
                }
                return String.Format(NorleZo.MeasurementPointLibrary.Properties.MeasurementPointLibrary_Strings.Cmd_AddMultiplePoints, PointAdditionNumber);
            }
        }

        private readonly Subject<int?> hoveredChanged = new Subject<int?>();

        /// <summary>
        /// Only the observable side is exposed, so callers cannot push values into hoveredChanged.
        /// </summary>
        public IObservable<int?> HoveredMeasPointNumberObservable => hoveredChanged.AsObservable();

        public void SetHoveredPoint(int? hoveredPointNumber)
        {
            libComponentsEditor.SetHoveredPoint(hoveredPointNumber);
        }

        public ListCollectionView PointCollectionView => pointCollectionView;

        public SelectionList<MeasPointListItemViewModel> MeasPointVMList => measPointVMList;

        /// <summary>
        /// Computed on each read, so every handler that changes the list raises its change
        /// notification itself.
        /// </summary>
        public bool HasPoints => measPointVMList.Any();

        public bool ShowPointAdditionPopUp { get; private set; } = false;

        public int PointAdditionNumber
        {
            get => pointAdditionNumber;
            set
            {
                // Both display texts depend on the count, so each is notified when it changes.
                pointAdditionNumber = value;
                OnPropertyChanged(nameof(AddPointsToolTip));
                OnPropertyChanged(nameof(AddPointsCmdText));
            }
        }

        #endregion Properties

        #region Commands

        public RelayCommand AddNewMeasurablePointCommand { get; }

        public RelayCommand TogglePointAdditionPopUp { get; }

        public RelayCommand DeleteSelectedMeasurablePointsCommand { get; }

        public RelayCommand RefreshCommand { get; }

        public RelayCommand AddPointsToClipBoard { get; }

        public RelayCommand InsertPointsFromClipBoard { get; }

        public RelayCommand ClearSelectionCommand { get; }

        public RelayCommand CutPointsAndAddToClipboard { get; }

        #endregion Commands

        #region Callbacks

        private void createDefaultMeasurablePoint()
        {
            libComponentsEditor.CreateDefaultMeasurablePoint(PointAdditionNumber);
            // The pop-up closes once the points have been requested.
            ShowPointAdditionPopUp = false;
            OnPropertyChanged(nameof(ShowPointAdditionPopUp));
        }

        private void onPointsAdded(IEnumerable<MeasurablePoint> newPoints)
        {
            // The input is read into a list once because it is used twice; an empty batch returns
            // early and leaves the view and subscriptions untouched.
            var pointsList = newPoints.ToList();

            if (!pointsList.Any())
            {
                return;
            }

            var newViewModels = pointsList.Select(
                newMeasPoint => new MeasPointListItemViewModel(newMeasPoint, getGroupOrder)).ToList();

            // The sort and group descriptions are removed while the batch is added and restored
            // afterwards, so the view sorts and groups the full list once the descriptions return.
            pointCollectionView.SortDescriptions.Clear();
            pointCollectionView.GroupDescriptions.Clear();

            measPointVMList.AddRange(newViewModels);

            pointCollectionView.SortDescriptions.Add(new SortDescription("GroupType", ListSortDirection.Ascending));
            pointCollectionView.SortDescriptions.Add(new SortDescription("GroupOrder", ListSortDirection.Ascending));
            pointCollectionView.SortDescriptions.Add(new SortDescription("Number", ListSortDirection.Ascending));
            pointCollectionView.GroupDescriptions.Add(new PropertyGroupDescription("Group"));

            // New items must be added to the NeedsRefresh subscription, so it is rebuilt over the
            // whole list.
            updateMeasPointVmSubscription();
            OnPropertyChanged(nameof(HasPoints));
        }

        private void onPointsRemoved(IEnumerable<MeasurablePoint> removedMeasPoints)
        {
            // Removed view models are found by matching their point against the removed points.
            var removedViewModels = measPointVMList.Where(vm => removedMeasPoints.Contains(vm.MeasurablePoint)).ToList();

            // The current item is moved forward before the removal; if nothing stays selected
            // afterwards, it is moved to the last item in the view.
            pointCollectionView.MoveCurrentToNext();

            measPointVMList.RemoveRange(removedViewModels);

            if (!measPointVMList.SelectedItems.Any())
            {
                pointCollectionView.MoveCurrentToLast();
            }

            // Removed view models are disposed only after they have left the list.
            foreach (var viewModel in removedViewModels)
            {
                viewModel.Dispose();
            }

            updateMeasPointVmSubscription();
            OnPropertyChanged(nameof(HasPoints));
        }

        private void onPointsCleared()
        {
            // A copy is taken because Clear empties the list before its view models are disposed.
            var copyVMs = measPointVMList.ToList();

            measPointVMList.Clear();

            OnPropertyChanged(nameof(HasPoints));

            foreach (var viewModel in copyVMs)
            {
                viewModel.Dispose();
            }

            updateMeasPointVmSubscription();
        }

        #endregion Callbacks

        #region Update Selection

        private IDisposable measPointVmSubscription;

        /// <summary>
        /// The old subscription is always dropped first; with no items there is nothing to follow,
        /// and the field stays null.
        /// </summary>
        private void updateMeasPointVmSubscription()
        {
            measPointVmSubscription?.Dispose();
            measPointVmSubscription = null;

            if (!measPointVMList.Any())
            {
                return;
            }

            // Skip(1) drops the first value of each item's stream. Throttle turns a burst, such as
            // ten items reporting within 40 ms of each other, into one refresh 40 ms after the
            // last report.
            measPointVmSubscription = new CompositeDisposable
            {
                measPointVMList.Select(vm => vm.NeedsRefresh.Skip(1))
                    .Merge()
                    .Throttle(TimeSpan.FromMilliseconds(40))
                    .ObserveOnDispatcher()
                    .Subscribe(_ =>
                    {
                        // The selection is saved before Refresh and restored after it, so a
                        // refresh does not change what is selected.
                        var selItems = measPointVMList.SelectedItems.ToList();
                        pointCollectionView.Refresh();

                        measPointVMList.ResetSelection(selItems);
                    }),
            };
        }

        private int getGroupOrder(IMeasurablePoint point)
        {
            // Grouped points sort by their group's index in MeasGroupManager; ungrouped points get
            // int.MaxValue and sort after every group within the same group type.
            if (point.HasGroup())
            {
                return MeasGroupManager.GetIndexOf(point.GetGroup() as MeasGroup);
            }
            else
            {
                return int.MaxValue;
            }
        }

        /// <summary>
        /// Raised on every change to the list or its selection, since the Is*Allowed values below
        /// depend on them.
        /// </summary>
        public event EventHandler AcceptanceChanged;

        #endregion Update Selection

        #region Clipboard

        public void Cut()
        {
            // Copy must run before Delete, because it reads the selected points that Delete
            // removes.
            Copy();
            Delete();
        }

        public void Copy()
        {
            // Only the selected points are put on the clipboard, in selection order.
            var data = ClipboardHelper.MeasurablePointsToDataObject(measPointVMList.SelectedItems.Select(vm => vm.MeasurablePoint));
            Clipboard.SetDataObject(data);
        }

        public void Paste()
        {
            // IsPasteAllowed is always true, so this check is what makes Paste a no-op when the
            // clipboard holds no point data.
            if (!ClipboardHelper.ClipboardContainsMeasurablePointsData())
            {
                return;
            }

            var measpointCsdData = ClipboardHelper.DataObjectToMeasurablePointsAndCoordinateSystemDescriptors(Clipboard.GetDataObject());
            // Points with a coordinate system descriptor and points without one are passed to the
            // editor separately.
            libComponentsEditor.ClonePointsAndCoordinateSystemDescriptors(measpointCsdData.measurablePointsByCoordinateSystemDescriptor, measpointCsdData.measurablePointsWithoutCoordinateSystemDescriptors);
        }

        public void Delete()
        {
            // Acts on the editor's selected points, which the SelectedItems subscription keeps
            // equal to this list's selection.
            libComponentsEditor.DeleteSelectedPoints();
        }

        public void Rename()
        {
        }

        /// <summary>
        /// Cut, copy and delete need at least one selected item; the selection subscription
        /// re-raises their CanExecuteChanged.
        /// </summary>
        public bool IsCutAllowed => measPointVMList.SelectedItems.Any();

        public bool IsCopyAllowed => measPointVMList.SelectedItems.Any();

        public bool IsPasteAllowed => true;

        public bool IsDeleteAllowed => measPointVMList.SelectedItems.Any();

        public bool IsRenameAllowed => false;

        public bool HandlesShortcuts => true;

        #endregion Clipboard
    }
}

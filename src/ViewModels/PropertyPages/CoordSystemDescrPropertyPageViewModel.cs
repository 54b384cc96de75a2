/*
 * Shows the manager's coordinate system descriptors as a selectable list of CoordSystemViewModel
 * wrappers and lets the user add or delete descriptors, with undo entries. Add and delete go
 * through the manager and never edit the wrapper list directly. Changes reach this view through
 * the manager's added, removed and replaced observables, which rebuild the whole wrapper list on
 * the dispatcher. Selection changes refresh the single-selection property and the delete command's
 * state. OnDispose releases both subscriptions.
 */
using NorleZo.ApplicationFramework.Undo;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Models;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Properties;
using NorleZo.Fundamentals.CoordinateSystem;
using NorleZo.Fundamentals.Strings;
using NorleZo.MeasuringSetup.UI.ViewModels;
using NorleZo.UI.Framework.Collections;
using NorleZo.UI.Framework.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Data;
using System.Windows.Input;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.ViewModels.PropertyPages
{
  public class CoordSystemDescrPropertyPageViewModel : ViewModelBase
  {
    public CoordSystemDescrPropertyPageViewModel(CoordinateSystemDescriptorManager coordinateSystemDescriptorManager)
    {
      this.coordinateSystemDescriptorManager = coordinateSystemDescriptorManager;
      this.undoService = coordinateSystemDescriptorManager.UndoService;

      descriptorViewModels = new SelectionList<CoordSystemViewModel>(
        from descr in coordinateSystemDescriptorManager.CoordinateSystemDescriptors
        select new CoordSystemViewModel(descr, useAsInitialName: false, undoService: undoService));

      CoordSystemViewModels = new ListCollectionView(descriptorViewModels);

      AddNewCoordSystemDescriptor = new RelayCommand<CoordinateSystemType>(addCoordSystemDescriptor);
      // Delete is enabled only while something is selected and more than one descriptor is listed,
      // so the command cannot remove the last remaining descriptor.
      DeleteCoordSystemDescriptor = new RelayCommand(removeCoordSystemDescriptor, () => { return (descriptorViewModels?.SelectedItems?.Any() == true && descriptorViewModels.Count() > 1); });

      // The three notifications are mapped to Unit so one handler serves all of them.
      // ObserveOnDispatcher runs the rebuild on the UI thread, because the list backs a
      // ListCollectionView.
      collectionChangedSubscription = Observable.Merge(
        coordinateSystemDescriptorManager.CoordinateSystemDescriptorAddedObservable.Select(_ => { return Unit.Default; }),
        coordinateSystemDescriptorManager.CoordinateSystemDescriptorsRemovedObservable.Select(_ => { return Unit.Default; }),
        coordinateSystemDescriptorManager.CoordinateSystemDescriptorsReplacedObservable.Select(_ => { return Unit.Default; })
        ).ObserveOnDispatcher().Subscribe(_ => onCoordSystemDescriptorListChanged());

      selectionChangedSubscription = descriptorViewModels.SelectedItemsChanges.Subscribe(_ =>
        {
          // The selection property is computed on each read, so it only needs this change
          // notification.
          OnPropertyChanged(nameof(SelectedCoordSystemDescriptorViewModel));

          DeleteCoordSystemDescriptor.RaiseCanExecuteChanged();
        });
    }

    protected override void OnDispose()
    {
      if (collectionChangedSubscription != null)
      {
        collectionChangedSubscription.Dispose();
        collectionChangedSubscription = null;
      }

      if (selectionChangedSubscription != null)
      {
        selectionChangedSubscription.Dispose();
        selectionChangedSubscription = null;
      }
    }

    public ListCollectionView CoordSystemViewModels { get; }

    public ICommand AddNewCoordSystemDescriptor { get; }

    public RelayCommand DeleteCoordSystemDescriptor { get; }

    public CoordSystemViewModel SelectedCoordSystemDescriptorViewModel
    {
      // Returns null unless exactly one item is selected; for example, with two items selected the
      // details view gets null.
      get { return  descriptorViewModels?.SelectedItems?.Count() == 1 ? descriptorViewModels.SelectedItems.First() : null; }
    }

    private void addCoordSystemDescriptor(CoordinateSystemType systemType)
    {
      var names = descriptorViewModels.Select(vm => vm.SystemName);

      // The name is made unique against the names currently in the list, starting from a default
      // label for the type. Any type other than Cylindrical or Spherical gets the Cartesian label.
      var newName = systemType switch
      {
        CoordinateSystemType.Cylindrical => UniqueNameCreator.CreateNewNameAndDoNotFillMissingIndices(names, MeasurementPointLibrary_Module_Strings.Label_CoordSysteDescriptor_DefaultName_Cylindrical),
        CoordinateSystemType.Spherical => UniqueNameCreator.CreateNewNameAndDoNotFillMissingIndices(names, MeasurementPointLibrary_Module_Strings.Label_CoordSysteDescriptor_DefaultName_Spherical),
        _ => UniqueNameCreator.CreateNewNameAndDoNotFillMissingIndices(names, MeasurementPointLibrary_Module_Strings.Label_CoordSysteDescriptor_DefaultName_Cartesian),
      };

      var descriptor = new CoordinateSystemDescriptor(systemType, newName);

      // The undo entry is registered before the manager adds the descriptor and wraps it in a
      // one-element list. With no undo service, the add still happens but cannot be undone.
      undoService?.AddAction(coordinateSystemDescriptorManager.GetUndoableActionAddCoordinateSystems(new List<CoordinateSystemDescriptor>() { descriptor }));

      coordinateSystemDescriptorManager.AddCoordinateSystemDescriptor(descriptor);
    }

    private void removeCoordSystemDescriptor()
    {
      if (descriptorViewModels?.SelectedItems?.Any() == true)
      {
        // The selection is copied into a list so that removal and the undo entry get the same
        // descriptors.
        var descriptorsToDelete = descriptorViewModels.SelectedItems.Select(vm => vm.CoordSystem).ToList();

        var result = coordinateSystemDescriptorManager.RemoveDescriptorsAndTriggerObservables(descriptorsToDelete);

        // An undo entry is recorded only when the manager reports a successful removal.
        if (result == true)
        {
          undoService?.AddAction(coordinateSystemDescriptorManager.GetUndoableActionDeleteCoordinateSystems(descriptorsToDelete));
        }
      }
    }

    private void onCoordSystemDescriptorListChanged()
    {
      // reinit list
      if (descriptorViewModels is null)
      {
        return;
      }

      // Every wrapper is rebuilt from the manager's current list rather than patched, so the old
      // wrapper instances are discarded.
      descriptorViewModels.Clear();

      // no Linq here due to bug in WPF binding and the changed event
      // => view needs to be completely refreshed
      foreach (var descriptor in coordinateSystemDescriptorManager.CoordinateSystemDescriptors)
      {
        descriptorViewModels.Add(new CoordSystemViewModel(descriptor, useAsInitialName: false, undoService: undoService));
      }

      // After the rebuild, the view's current item is set to the last entry.
      CoordSystemViewModels.MoveCurrentToLast();

      // The descriptor count may have changed, which affects whether delete is allowed.
      DeleteCoordSystemDescriptor.RaiseCanExecuteChanged();
    }

    private readonly CoordinateSystemDescriptorManager coordinateSystemDescriptorManager;
    private readonly IUndoService undoService;
    /// <summary>
    /// Set to null after disposal so that a second OnDispose does nothing.
    /// </summary>
    private IDisposable collectionChangedSubscription;
    private IDisposable selectionChangedSubscription;
    /// <summary>
    /// Backs CoordSystemViewModels and holds the selection that the commands and the selection
    /// property read.
    /// </summary>
    private readonly SelectionList<CoordSystemViewModel> descriptorViewModels;
  }
}

/*
 * Lists the user-defined measurement groups, meaning those with no LinkedModelPart, and keeps the
 * list in step with the manager's added, removed and replaced notifications, which arrive on the
 * dispatcher. Adding and deleting go through the group manager together with matching undo
 * actions. The list itself changes only when the manager's notifications come back. Selecting a
 * group wraps it in a new MeasGroupViewModel, which the SelectedGroup setter disposes when it is
 * replaced. Color edits are pushed to the undo service before they are applied, and rename only
 * signals the view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Media;
using NorleZo.ApplicationFramework;
using NorleZo.ApplicationFramework.Undo;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Models;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Properties;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.MeasuringSetup.UI.ViewModels;
using NorleZo.ThreeDModel;
using NorleZo.ThreeDModel.Properties;
using NorleZo.ThreeDModel.UI;
using NorleZo.UI.Framework.Infrastructure;
using Colors = NorleZo.StaticResources.UI.Colors;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.ViewModels
{
	public sealed class UserDefinedGroupListViewModel : ViewModelBase
	{
		#region Fields

		private readonly MeasGroupManager groupManager;

		private readonly IDisposable subscriptions;

		/// <summary>
		/// Only one list exists here, so rename carries no value, unlike the model list, which
		/// passes its view mode.
		/// </summary>
		private readonly Subject<Unit> renameItem = new Subject<Unit>();

		private MeasGroupViewModel? selectedGroup;

		#endregion

		#region Lifecycle

		public UserDefinedGroupListViewModel(MeasGroupManager groupManager)
		{
			this.groupManager = groupManager;

			this.ListRootItem = new ItemBase(ThreeDModel_Strings.Label_VisibilityHeaderOther, null, null);
			// Uses the same LinkedModelPart filter as onUserDefinedGroupsAdded, so groups linked
			// to model parts never appear here.
			foreach (MeasGroup group in groupManager.MeasGroups.Where(group => group.LinkedModelPart == null))
				this.ListRootItem.Host(new LinkedGroupItem(group, null));

			this.AddNewUserDefinedGroup = new RelayCommand(this.addUserDefinedGroup);
			// Delete and rename stay disabled without a selection; the SelectedGroup setter
			// re-raises both predicates.
			this.DeleteUserDefinedGroup = new RelayCommand(this.removeUserDefinedGroup, () => this.selectedGroup != null);
			this.RenameCommand = new RelayCommand(this.rename, () => this.selectedGroup != null);
			this.SelectionChangedCommand = new RelayCommand<ObservableEventArgs>(this.onSelectionChanged);

			CompositeDisposable subscriptions = new CompositeDisposable();

			// A replacement rebuilds the whole list, while additions and removals update it item
			// by item.
			subscriptions.Add(
					groupManager.MeasGroupsReplacedObservable
						.ObserveOnDispatcher()
						.Subscribe(_ => this.replaceAllUserDefinedGroups()));
			subscriptions.Add(
					groupManager.MeasGroupsAddedObservable
						.ObserveOnDispatcher()
						.Subscribe(this.onUserDefinedGroupsAdded));
			subscriptions.Add(
					groupManager.MeasGroupsRemovedObservable
						.ObserveOnDispatcher()
						.Subscribe(this.onUserDefinedGroupsRemoved));
			this.subscriptions = subscriptions;
		}

		protected override void OnDispose()
		{
			this.subscriptions.Dispose();
			// The selection owns its view model.
			this.selectedGroup?.Dispose();

			this.ListRootItem.Children
				.OfType<IDisposable>()
				.ToList()
				.ForEach(disposable => disposable.Dispose());
			this.ListRootItem.RemoveAllChildren();

			base.OnDispose();
		}

		#endregion

		public IObservable<Unit> RenameItemObservable => this.renameItem.AsObservable();

		public IUndoService? UndoService => this.groupManager.UndoService;

		public ItemBase ListRootItem { get; }

		public RelayCommand AddNewUserDefinedGroup { get; }
		public RelayCommand DeleteUserDefinedGroup { get; }
		public RelayCommand RenameCommand { get; }
		public RelayCommand<ObservableEventArgs> SelectionChangedCommand { get; }

		public MeasGroupViewModel? SelectedGroup
		{
			get => this.selectedGroup;
			private set
			{
				// The setter owns the selection, so the old view model is disposed before the new
				// one, or null, is stored.
				this.selectedGroup?.Dispose();
				this.selectedGroup = value;

				this.RenameCommand.RaiseCanExecuteChanged();
				this.DeleteUserDefinedGroup.RaiseCanExecuteChanged();

				this.OnPropertyChanged(nameof(SelectedGroup));
				this.OnPropertyChanged(nameof(SelectedColor));
			}
		}

		public Color SelectedColor
		{
			get => this.selectedGroup?.Color ?? Colors.Black;
			set
			{
				if (this.selectedGroup == null)
					return;

				this.UndoService?.AddAction(new PropertyChangedAction(nameof(MeasGroupViewModel.Color),
																			this.selectedGroup,
																			this.selectedGroup.Color,
																			value,
																			MeasurementPointLibrary_Module_Strings.Descr_Undo_GroupColor));
				this.selectedGroup.Color = value;
			}
		}

		#region Private Methods

		private void addUserDefinedGroup()
		{
			// The manager derives a unique name from the default label, so repeated adds do not
			// collide.
			MeasGroup newMeasGroup = new MeasGroup(this.groupManager.GetUniqueGroupName(MeasurementPointLibrary_Module_Strings.Label_MeasGroup_DefaultName));
			// The undo action is recorded before the group is added, and the list item appears
			// through MeasGroupsAddedObservable rather than here.
			this.UndoService?.AddAction(this.groupManager.GetUndoableActionAddMeasGroup(new List<MeasGroup> { newMeasGroup }));
			this.groupManager.AddMeasGroup(newMeasGroup);
		}

		private void removeUserDefinedGroup()
		{
			if (this.selectedGroup == null)
				return;

			MeasGroup delGroup = this.selectedGroup.Group;
			// The undo entry is added only when the manager accepts the removal, so a refused
			// delete leaves no undo step.
			if (this.groupManager.TryRemoveGroups(new[]
				{
					delGroup
				}))
			{
				this.UndoService?.AddAction(this.groupManager.GetUndoableActionDeleteMeasGroup(new List<MeasGroup>
					{
						delGroup
					}));
			}
		}

		private void replaceAllUserDefinedGroups()
		{
			// Clears every child, then re-adds from the manager's full group list through the same
			// filter used for additions.
			this.ListRootItem.RemoveAllChildren();
			this.onUserDefinedGroupsAdded(this.groupManager.MeasGroups);
		}

		private void onUserDefinedGroupsAdded(IEnumerable<MeasGroup> newGroups)
		{
			foreach (MeasGroup group in newGroups.Where(group => group.LinkedModelPart == null))
				this.ListRootItem.Host(new LinkedGroupItem(group, null));
		}

		private void onUserDefinedGroupsRemoved(IEnumerable<MeasGroup> removeGroups)
		{
			// ToList takes a snapshot so RemoveChild does not change Children while it is being
			// enumerated; groups that are not listed are ignored.
			this.ListRootItem.Children.OfType<LinkedGroupItem>()
				.Where(item => removeGroups.Contains(item.LinkedGroup))
				.ToList()
				.ForEach(item => this.ListRootItem.RemoveChild(item));
		}

		private void onSelectionChanged(ObservableEventArgs e)
		{
			LinkedGroupItem? linkedGroupItem = e.NewSelection as LinkedGroupItem;
			// Each selection creates a fresh view model, and the setter disposes the one it
			// replaces; a non-group selection clears it.
			this.SelectedGroup = linkedGroupItem != null ? new MeasGroupViewModel(linkedGroupItem.LinkedGroup) : null;
		}

		private void rename()
		{
			// Mirrors RenameCommand's CanExecute for direct calls.
			if (this.selectedGroup == null)
				return;

			this.renameItem.OnNext(Unit.Default);
		}

		#endregion
	}
}

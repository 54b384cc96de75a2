/*
 * Shows the measurement groups linked to 3D model parts, either as the CAD tree or as a flat list,
 * chosen by the group manager's UseCadTree flag. Each model tree change, plus one at construction
 * through StartWith, rebuilds the flat list from the tree's LinkedGroupItems. The same rebuild
 * renews a throttled subscription that marks the undo service dirty when display names change.
 * Selections from either view go through SelectedItem; a linked group is wrapped in a new
 * MeasGroupViewModel that this class disposes when it is replaced, on toggle and on dispose. Color
 * edits are recorded as undo actions before they are applied, and rename only signals the view.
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
using NorleZo.MeasuringSetup.UI.ViewModels;
using NorleZo.ThreeDModel;
using NorleZo.ThreeDModel.Properties;
using NorleZo.ThreeDModel.UI;
using NorleZo.UI.Framework.Infrastructure;
using Colors = NorleZo.StaticResources.UI.Colors;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.ViewModels
{
	public sealed class ModelGroupListViewModel : ViewModelBase
	{
		#region Fields

		private readonly MeasGroupManager groupManager;

		private readonly IDisposable subscriptions;
		/// <summary>
		/// Holds the subscription to the current tree items' display names; it is replaced on each
		/// tree change, so the previous one is disposed first.
		/// </summary>
		private IDisposable? treeSubscription;

		/// <summary>
		/// Rename pushes the current ShowTree value, so the view knows whether to start editing in
		/// the tree or in the list.
		/// </summary>
		private readonly Subject<bool> renameItem = new Subject<bool>();

		private object? selectedItem;

		#endregion

		#region Lifecycle

		public ModelGroupListViewModel(MeasGroupManager groupManager)
		{
			this.groupManager = groupManager;

			ListRootItem = new ItemBase(ThreeDModel_Strings.Label_VisibilityHeader3DModel, null, null);

			ToggleTreeList = new RelayCommand(this.toggleTreeList);
			RenameCommand = new RelayCommand(this.rename, () => selectedItem != null);
			TreeSelectionChangedCommand = new RelayCommand<ObservableEventArgs>(this.onTreeSelectionChanged);
			ListSelectionChangedCommand = new RelayCommand<ObservableEventArgs>(this.onListSelectionChanged);

			CompositeDisposable subscriptions = new CompositeDisposable();

			// StartWith builds the list once immediately instead of waiting for the first change,
			// and ObserveOnDispatcher keeps the rebuild of bound items on the UI thread.
			subscriptions.Add(
					this.groupManager.ModelTreeChangedObservable
						.StartWith(Unit.Default)
						.ObserveOnDispatcher()
						.Subscribe(_ => this.onModelTreeChanged()));

			// ShowTree reads the manager's flag, so a change from the setter or from elsewhere
			// comes back through here to refresh the binding.
			subscriptions.Add(
					this.groupManager.UseCadTreeObservable
						.ObserveOnDispatcher()
						.Subscribe(_ => this.OnPropertyChanged(nameof(ShowTree))));
			this.subscriptions = subscriptions;
		}

		protected override void OnDispose()
		{
			this.treeSubscription?.Dispose();
			this.treeSubscription = null;

			this.subscriptions.Dispose();

			// A group view model created for the selection is owned here as well.
			if (this.SelectedItem is IDisposable disposable)
				disposable.Dispose();

			// Any disposable list children are disposed before removal; ToList takes a snapshot so
			// disposing does not run while the collection is enumerated.
			this.ListRootItem.Children
				.OfType<IDisposable>()
				.ToList()
				.ForEach(item => item.Dispose());
			this.ListRootItem.RemoveAllChildren();

			base.OnDispose();
		}

		#endregion

		public IObservable<bool> RenameItemObservable => this.renameItem.AsObservable();

		public IUndoService? UndoService => this.groupManager.UndoService;

		public ItemBase? TreeRootItem => this.groupManager.LinkedGroupTreeRootItem;

		public ItemBase ListRootItem { get; }

		public object? SelectedItem
		{
			get => this.selectedItem;
			private set
			{
				// The field is set before CanExecute is re-raised, so RenameCommand's predicate
				// sees the new selection.
				this.selectedItem = value;

				this.RenameCommand.RaiseCanExecuteChanged();

				this.OnPropertyChanged(nameof(SelectedGroup));
				this.OnPropertyChanged(nameof(SelectedColor));
				this.OnPropertyChanged(nameof(SelectedItem));
			}
		}

		public MeasGroupViewModel? SelectedGroup => this.SelectedItem as MeasGroupViewModel;

		public Color SelectedColor
		{
			get => this.SelectedGroup?.Color ?? Colors.Black;
			set
			{
				if (this.SelectedGroup == null)
					return;

				// The undo action reads the current Color as the old value, so it must be added
				// before the assignment below overwrites it.
				this.UndoService?.AddAction(new PropertyChangedAction(nameof(MeasGroupViewModel.Color),
																			this.SelectedGroup,
																			this.SelectedGroup.Color,
																			value,
																			MeasurementPointLibrary_Module_Strings.Descr_Undo_GroupColor));
				this.SelectedGroup.Color = value;
			}
		}

		public bool ShowTree
		{
			get => this.groupManager.UseCadTree;
			set => this.groupManager.UseCadTree = value;
		}
		public RelayCommand ToggleTreeList { get; }

		public RelayCommand RenameCommand { get; }
		public RelayCommand<ObservableEventArgs> TreeSelectionChangedCommand { get; }
		public RelayCommand<ObservableEventArgs> ListSelectionChangedCommand { get; }

		#region Private Methods

		private void onModelTreeChanged()
		{
			this.treeSubscription?.Dispose();
			this.treeSubscription = null;

			this.ListRootItem.Children
				.OfType<IDisposable>()
				.ToList()
				.ForEach(item => item.Dispose());
			this.ListRootItem.RemoveAllChildren();

			if (this.TreeRootItem != null)
			{
				// The tree items are materialized once, so the list copies and the name
				// subscription use the same set.
				List<ItemBase> items = this.TreeRootItem.GetItems()
					.ToList();

				// The list gets new LinkedGroupItems that share each LinkedGroup but not the
				// tree's nodes.
				items.OfType<LinkedGroupItem>()
					.Select(item => new LinkedGroupItem(item.LinkedGroup, null))
					.ToList()
					.ForEach(item => this.ListRootItem.Host(item));

				// Skip(1) drops the first value of each name stream, so only later changes count.
				// Throttle collapses a burst into one SetDirty call; for example, three renames 5
				// ms apart give a single call 20 ms after the last one.
				this.treeSubscription = items.Select(item => item.DisplayNameObservable.Skip(1))
											.Merge()
											.Throttle(TimeSpan.FromMilliseconds(20))
											.ObserveOnDispatcher()
											.Subscribe(_ => this.groupManager.UndoService?.SetDirty());
			}

			this.OnPropertyChanged(nameof(TreeRootItem));
		}

		private void onTreeSelectionChanged(ObservableEventArgs e)
		{
			// The previous selection is disposed before it is replaced; this only applies to the
			// wrapper view models created here.
			if (this.SelectedItem is IDisposable disposable)
				disposable.Dispose();

			if (e.NewSelection is LinkedGroupItem linkedGroupItem)
				this.SelectedItem = new MeasGroupViewModel(linkedGroupItem.LinkedGroup);
			else if (e.NewSelection != null)
				this.SelectedItem = e.NewSelection;
			else
				this.SelectedItem = null;
		}

		private void onListSelectionChanged(ObservableEventArgs e)
		{
			if (this.SelectedItem is IDisposable disposable)
				disposable.Dispose();

			// The list holds only LinkedGroupItems, so any other selection clears it.
			if (e.NewSelection is LinkedGroupItem linkedGroupItem)
				this.SelectedItem = new MeasGroupViewModel(linkedGroupItem.LinkedGroup);
			else
				this.SelectedItem = null;
		}

		private void toggleTreeList()
		{
			this.ShowTree = !this.ShowTree;
			// The other view has its own selection, so the old one is disposed and cleared instead
			// of carried over.
			if (this.SelectedItem is IDisposable disposable)
				disposable.Dispose();
			this.SelectedItem = null;
		}

		private void rename()
		{
			// Mirrors RenameCommand's CanExecute for calls that bypass the predicate.
			if (this.SelectedItem == null)
				return;

			this.renameItem.OnNext(this.ShowTree);
		}

		#endregion
	}
}

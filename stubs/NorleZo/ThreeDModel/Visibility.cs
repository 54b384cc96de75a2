// Stand-in for the host's 3D graphic framework (NorleZo.ThreeDModel.UI): the visibility of the
// model's structures and of the measurement groups. Not the real library.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using NorleZo.ApplicationFramework;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.ThreeDModel.SDK.UI;

namespace NorleZo.ThreeDModel.UI
{
    /// <summary>
    /// A node of a visibility tree: a name, whether it is shown, and its children.
    /// </summary>
    public class VisibilityItemBase : IComposite
    {
        private readonly Action<bool> visibilityChanged;
        private bool isVisible;

        /// <summary>A changed visibility is handed to visibilityChanged.</summary>
        public VisibilityItemBase(string name, bool isVisible, Action<bool> visibilityChanged)
        {
            Name = name;
            this.isVisible = isVisible;
            this.visibilityChanged = visibilityChanged;
        }

        public string Name { get; }

        public bool IsVisible
        {
            get => isVisible;
            set
            {
                if (isVisible != value)
                {
                    isVisible = value;
                    visibilityChanged(value);
                }
            }
        }

        public ObservableCollection<VisibilityItemBase> Children { get; } = new ObservableCollection<VisibilityItemBase>();

        IEnumerable<IComposite> IComposite.Children() => Children;
    }

    /// <summary>
    /// The plain row view model of a visibility item.
    /// </summary>
    public class ItemViewModel : ItemViewModelBase<VisibilityItemBase>
    {
        public string DisplayName => Item?.Name;

        public bool IsVisible
        {
            get => Item?.IsVisible ?? false;
            set
            {
                if (Item != null && Item.IsVisible != value)
                {
                    Item.IsVisible = value;
                    OnPropertyChanged(nameof(IsVisible));
                }
            }
        }
    }

    /// <summary>
    /// The visibility of the items of a model tree.
    /// </summary>
    public sealed class VisibilityTreeViewModel : IDisposable
    {
        /// <summary>The roots of the model trees in which a visibility item changed a visibility.</summary>
        private static readonly Subject<ItemBase> changedTrees = new Subject<ItemBase>();

        private readonly ModelTreeItem rootItem;
        private readonly Subject<Unit> disposed = new Subject<Unit>();

        public VisibilityTreeViewModel(ModelTreeItem rootItem)
        {
            this.rootItem = rootItem;
        }

        /// <summary>Emits when a visibility item changes a visibility in this tree, until disposed.</summary>
        public IObservable<Unit> VisibilityObservable => changedTrees.Where(root => root == rootItem).Select(_ => Unit.Default).TakeUntil(disposed);

        /// <summary>The items that are visible together with all their ancestors.</summary>
        public IEnumerable<ItemBase> VisibleItems => visibleItems(rootItem);

        public void Dispose()
        {
            disposed.OnNext(Unit.Default);
            disposed.OnCompleted();
        }

        /// <summary>Shows or hides the item and tells the view models of its tree.</summary>
        internal static void SetVisible(ModelTreeItem item, bool isVisible)
        {
            item.IsVisible = isVisible;
            ItemBase root = item;
            while (root.Parent != null)
            {
                root = root.Parent;
            }

            changedTrees.OnNext(root);
        }

        private static IEnumerable<ItemBase> visibleItems(ModelTreeItem item)
        {
            return item.IsVisible
                ? item.Children.OfType<ModelTreeItem>().SelectMany(visibleItems).Prepend(item)
                : Enumerable.Empty<ItemBase>();
        }
    }

    /// <summary>
    /// The visibility of what a graphic shows: the tree of its model (slot 0) and the groups of
    /// its skeleton's points (slot 1), each rebuilt when its slot is set.
    /// </summary>
    public sealed class VisibilityManagerViewModel
    {
        private readonly Subject<Unit> visibilityChanged = new Subject<Unit>();
        private List<(IMeasGroup group, VisibilityItemBase item)> groupItems = new List<(IMeasGroup, VisibilityItemBase)>();

        /// <summary>Follows the data sources; without any (null) it shows nothing.</summary>
        public VisibilityManagerViewModel(ThreeDDataSources dataSources)
        {
            if (dataSources == null)
            {
                return;
            }

            dataSources.SlotChanged.Subscribe(slot => update(slot, dataSources.Slots));
            var slots = dataSources.Slots;
            foreach (int slot in slots.Keys)
            {
                update(slot, slots);
            }
        }

        /// <summary>The groups whose item and the groups' root are ticked.</summary>
        public IEnumerable<IMeasGroup> VisibleGroups => groupItems
            .Where(entry => UserDefinedGroupsRootItem?.IsVisible == true && entry.item.IsVisible)
            .Select(entry => entry.group)
            .ToList();

        /// <summary>Emits when an item is ticked or unticked and when a slot is set.</summary>
        public IObservable<Unit> VisibilityObservable => visibilityChanged.AsObservable();

        public bool HasModelGroups => ModelGroupsRootItem != null;

        public bool HasUserDefinedGroups => UserDefinedGroupsRootItem != null;

        /// <summary>The model's tree; each item shows and hides its model tree item.</summary>
        public VisibilityItemBase ModelGroupsRootItem { get; private set; }

        /// <summary>One item per group of the skeleton's points; null without points.</summary>
        public VisibilityItemBase UserDefinedGroupsRootItem { get; private set; }

        private void update(int slot, IReadOnlyDictionary<int, (IThreeDDataSource source, IThreeDDataConfig config)> slots)
        {
            IThreeDDataSource source = slots.TryGetValue(slot, out var entry) ? entry.source : null;
            if (slot == ThreeDDataSourceType.ThreeDModel)
            {
                ModelGroupsRootItem = source is ThreeDModel model ? createModelItem(model.RootItem) : null;
            }
            else if (slot == ThreeDDataSourceType.RegularMeasurement)
            {
                List<IMeasGroup> groups = (source as ThreeDSkeleton)?.MeasurablePoints.Select(point => point.Group()).Distinct().ToList() ?? new List<IMeasGroup>();
                groupItems = groups.Select(group => (group, new VisibilityItemBase(group.Name, true, onVisibilityChanged))).ToList();
                UserDefinedGroupsRootItem = groups.Count == 0 ? null : new VisibilityItemBase("Groups", true, onVisibilityChanged);
                groupItems.ForEach(groupItem => UserDefinedGroupsRootItem.Children.Add(groupItem.item));
            }

            visibilityChanged.OnNext(Unit.Default);
        }

        private VisibilityItemBase createModelItem(ModelTreeItem modelItem)
        {
            var item = new VisibilityItemBase(modelItem.DisplayName, modelItem.IsVisible, isVisible =>
            {
                VisibilityTreeViewModel.SetVisible(modelItem, isVisible);
                onVisibilityChanged(isVisible);
            });
            foreach (ModelTreeItem child in modelItem.Children.OfType<ModelTreeItem>())
            {
                item.Children.Add(createModelItem(child));
            }

            return item;
        }

        private void onVisibilityChanged(bool isVisible) => visibilityChanged.OnNext(Unit.Default);
    }
}

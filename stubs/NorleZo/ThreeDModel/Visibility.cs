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

namespace NorleZo.ThreeDModel.UI
{
    /// <summary>
    /// A node of a visibility tree: a name, whether it is shown, and its children.
    /// </summary>
    public class VisibilityItemBase : IComposite
    {
        public VisibilityItemBase(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public bool IsVisible { get; set; } = true;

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
        private readonly ModelTreeItem rootItem;
        private readonly Subject<Unit> visibilityChanged = new Subject<Unit>();

        public VisibilityTreeViewModel(ModelTreeItem rootItem)
        {
            this.rootItem = rootItem;
        }

        /// <summary>Emits when a visibility is changed in the tree; this stand-in shows no tree, so it never does.</summary>
        public IObservable<Unit> VisibilityObservable => visibilityChanged.AsObservable();

        /// <summary>The items that are visible together with all their ancestors.</summary>
        public IEnumerable<ItemBase> VisibleItems => visibleItems(rootItem);

        public void Dispose() => visibilityChanged.OnCompleted();

        private static IEnumerable<ItemBase> visibleItems(ModelTreeItem item)
        {
            return item.IsVisible
                ? item.Children.OfType<ModelTreeItem>().SelectMany(visibleItems).Prepend(item)
                : Enumerable.Empty<ItemBase>();
        }
    }

    /// <summary>
    /// The visibility of the measurement groups; in this stand-in every group is visible.
    /// </summary>
    public sealed class VisibilityManagerViewModel
    {
        /// <summary>A collection that contains every group.</summary>
        public IEnumerable<IMeasGroup> VisibleGroups { get; } = new AllGroups();

        /// <summary>Never emits: nothing changes a visibility here.</summary>
        public IObservable<Unit> VisibilityObservable => Observable.Never<Unit>();

        public bool HasModelGroups => false;

        public bool HasUserDefinedGroups => false;

        public VisibilityItemBase ModelGroupsRootItem => null;

        public VisibilityItemBase UserDefinedGroupsRootItem => null;

        /// <summary>
        /// Empty when enumerated, but Contains is true for every group.
        /// </summary>
        private sealed class AllGroups : ICollection<IMeasGroup>
        {
            public int Count => 0;

            public bool IsReadOnly => true;

            public bool Contains(IMeasGroup item) => true;

            public void CopyTo(IMeasGroup[] array, int arrayIndex)
            {
            }

            public IEnumerator<IMeasGroup> GetEnumerator() => Enumerable.Empty<IMeasGroup>().GetEnumerator();

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

            public void Add(IMeasGroup item) => throw new NotSupportedException();

            public void Clear() => throw new NotSupportedException();

            public bool Remove(IMeasGroup item) => throw new NotSupportedException();
        }
    }
}

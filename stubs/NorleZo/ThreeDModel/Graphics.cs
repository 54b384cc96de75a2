// Stand-in for the host's 3D graphic framework and its Direct3D renderer (NorleZo.ThreeDModel
// configs, NorleZo.ThreeDModel.SDK.UI, NorleZo.SlimDx.Controls, NorleZo.SlimDx.SDK). Not the real
// renderer: these plain stand-ins draw nothing. The 3D view plays the host's part toward the
// module's painter (input, interactions, a fitted orthographic camera, adorners, group visibility),
// so that the module's painter and graphic code runs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Xml.Linq;
using NorleZo.ApplicationFramework;
using NorleZo.ApplicationFramework.Undo;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.SlimDx.Controls;
using NorleZo.SlimDx.SDK;
using NorleZo.ThreeDModel.SDK.UI;
using NorleZo.ThreeDModel.UI;
using NorleZo.UI.Framework;
using NorleZo.UI.Framework.Infrastructure;
using NorleZo.Xml;

namespace NorleZo.ThreeDModel
{
    /// <summary>
    /// How a data source is shown; stored with the graphic.
    /// </summary>
    public interface IThreeDDataConfig
    {
        void ToXml(XElement rootElement, IStorageContext context);

        void FromXml(XElement rootElement, ITypeRepository typeRepository, IStorageContext context);

        IObservable<bool> DirtyObservable { get; }
    }

    public enum DrawMode
    {
        Solid,
        Transparent,
        SkeletonsOnly,
        SkeletonsAndMissingMeshParts
    }

    /// <summary>
    /// How a 3D model is shown: its draw mode.
    /// </summary>
    public sealed class ThreeDModelConfig : IThreeDDataConfig
    {
        private const string drawModeAttribute = "DrawMode";

        private readonly BehaviorSubject<DrawMode> drawMode = new BehaviorSubject<DrawMode>(DrawMode.Solid);
        private readonly Subject<bool> dirty = new Subject<bool>();

        /// <summary>A new config with the default draw mode; each call gives its own instance.</summary>
        public static ThreeDModelConfig Default => new ThreeDModelConfig();

        /// <summary>The current draw mode, then each change.</summary>
        public IObservable<DrawMode> DrawModeObservable => drawMode.AsObservable();

        /// <summary>Emits true when the draw mode is changed.</summary>
        public IObservable<bool> DirtyObservable => dirty.AsObservable();

        /// <summary>
        /// Draws a model with triangles solid and shows only the skeletons for a model without
        /// triangles (or no model).
        /// </summary>
        public void SetAppropriateConfig(ThreeDModel model)
        {
            bool hasTriangles = model != null && model.RootItem.GetModelStructures().Any(structure => structure.ModelTriangles.Any());
            setDrawMode(hasTriangles ? DrawMode.Solid : DrawMode.SkeletonsOnly);
        }

        public void ToXml(XElement rootElement, IStorageContext context)
        {
            rootElement.SetAttributeValue(drawModeAttribute, drawMode.Value);
        }

        /// <summary>
        /// Restores the stored draw mode; loading does not mark the config dirty.
        /// </summary>
        public void FromXml(XElement rootElement, ITypeRepository typeRepository, IStorageContext context)
        {
            if (Enum.TryParse((string)rootElement.Attribute(drawModeAttribute), out DrawMode mode) && mode != drawMode.Value)
            {
                drawMode.OnNext(mode);
            }
        }

        private void setDrawMode(DrawMode mode)
        {
            if (mode != drawMode.Value)
            {
                drawMode.OnNext(mode);
                dirty.OnNext(true);
            }
        }
    }

    /// <summary>
    /// How a skeleton is shown; this stand-in has nothing to store.
    /// </summary>
    public sealed class ThreeDSkeletonConfig : IThreeDDataConfig
    {
        /// <summary>A new config; each call gives its own instance.</summary>
        public static ThreeDSkeletonConfig Default => new ThreeDSkeletonConfig();

        /// <summary>Never emits: there is nothing to change.</summary>
        public IObservable<bool> DirtyObservable => Observable.Never<bool>();

        public void ToXml(XElement rootElement, IStorageContext context)
        {
        }

        public void FromXml(XElement rootElement, ITypeRepository typeRepository, IStorageContext context)
        {
        }
    }

    /// <summary>
    /// The 3D view's colours and sizes.
    /// </summary>
    public static class ThreeDProperties
    {
        public static Color HoveredMeasurablePointColor => Color.FromRgb(255, 200, 0);

        public static Color SelectedMeasurablePointColor => Color.FromRgb(230, 40, 40);

        public static Color HoveredSelectedMeasurablePointColor => Color.FromRgb(255, 120, 0);

        public static Color MeasurablePointColor => Color.FromRgb(0, 110, 200);

        public static Color SkeletonLineColor => Color.FromRgb(60, 60, 60);

        public static Color SensorDirectionColor => Color.FromRgb(0, 160, 0);

        /// <summary>Never 0: the module divides by it.</summary>
        public static float MeasurablePointSize => 4f;

        public static float MinMeasurablePointSizeInPercentageOfMaxWorldSize => 0.5f;

        public static float MaxMeasurablePointSizeInPercentageOfMaxWorldSize => 2f;

        public static float SkeletonLineWidth => 2f;
    }
}

namespace NorleZo.ThreeDModel.UI
{
    public interface IColorProvider
    {
        IObservable<Unit> ColorChangedObservable { get; }

        Color Color { get; }
    }

    /// <summary>
    /// Base of the row view models of an item tree.
    /// </summary>
    public class ItemViewModelBase<T> : ViewModelBase
    {
        private T item;
        private IDisposable itemSubscription = Disposable.Empty;

        /// <summary>
        /// The item of the row. Setting it ends the subscription made for the previous item and
        /// makes a new one through addItemSubscription.
        /// </summary>
        public T Item
        {
            get => item;
            set
            {
                itemSubscription.Dispose();
                item = value;
                itemSubscription = addItemSubscription(value) ?? Disposable.Empty;
                OnPropertyChanged(nameof(Item));
            }
        }

        public IUndoService UndoService { get; set; }

        /// <summary>
        /// Subscribes to the new item; the result is disposed when the item is replaced or the view
        /// model is disposed.
        /// </summary>
        protected virtual IDisposable addItemSubscription(T newItem) => Disposable.Empty;

        protected override void OnDispose()
        {
            itemSubscription.Dispose();
            base.OnDispose();
        }
    }

    /// <summary>
    /// The entries of the 3D view's context menu, ordered by MenuEntry.Order. Entries may be added
    /// or removed from any thread; the change is made on the thread that created the menu.
    /// </summary>
    public sealed class ContextMenuViewModel
    {
        private readonly ObservableCollection<MenuEntry> menuEntries = new ObservableCollection<MenuEntry>();
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

        /// <summary>The visibility manager follows the data sources (null for none).</summary>
        public ContextMenuViewModel(ThreeDDataSources dataSources)
        {
            MenuEntries = new ReadOnlyObservableCollection<MenuEntry>(menuEntries);
            VisibilityManagerViewModel = new VisibilityManagerViewModel(dataSources);
        }

        /// <summary>The entries, shown by ThreeDGraphicControl.</summary>
        public ReadOnlyObservableCollection<MenuEntry> MenuEntries { get; }

        public VisibilityManagerViewModel VisibilityManagerViewModel { get; }

        /// <summary>Inserts the entry after those of lower or equal order; an entry already there is left alone.</summary>
        public void AddMenuEntry(MenuEntry entry) => dispatcher.Invoke(() =>
        {
            if (menuEntries.Contains(entry))
            {
                return;
            }

            int index = 0;
            while (index < menuEntries.Count && menuEntries[index].Order <= entry.Order)
            {
                index++;
            }

            menuEntries.Insert(index, entry);
        });

        public void RemoveMenuEntry(MenuEntry entry) => dispatcher.Invoke(() => menuEntries.Remove(entry));
    }

    /// <summary>
    /// The view model of a 3D view: its graphic and context menu.
    /// </summary>
    public sealed class ThreeDGraphicViewModel : ViewModelBase
    {
        private bool isContextMenuEnabled;

        public ThreeDGraphicViewModel(IThreeDGraphic graphic, bool showContextMenu)
        {
            Graphic = graphic;
            isContextMenuEnabled = showContextMenu;
            ContextMenuViewModel = new ContextMenuViewModel((graphic as IThreeDDataSourcesProvider)?.DataSources);
        }

        /// <summary>The graphic shown; it stays owned by the caller.</summary>
        public IThreeDGraphic Graphic { get; }

        /// <summary>Its visibility manager follows the data sources of a graphic that has them.</summary>
        public ContextMenuViewModel ContextMenuViewModel { get; }

        public bool IsContextMenuEnabled
        {
            get => isContextMenuEnabled;
            set
            {
                if (isContextMenuEnabled != value)
                {
                    isContextMenuEnabled = value;
                    OnPropertyChanged(nameof(IsContextMenuEnabled));
                }
            }
        }
    }

    /// <summary>
    /// The 3D view of a ThreeDGraphicViewModel (its DataContext). This stand-in draws nothing, but
    /// plays the host's part toward the graphic's painters: while it is loaded it creates one
    /// painter per data source of the graphic (again when a slot is replaced), feeds them the mouse
    /// and the keyboard, the chosen interaction and a camera that fits their volumes, keeps their
    /// adorners in its adorner layer and lets them draw when they ask. Its context menu shows the
    /// view model's entries, the interactions of a graphic that offers them and the visibility of
    /// the measurement groups.
    /// </summary>
    public class ThreeDGraphicControl : UserControl
    {
        private readonly Dictionary<int, (ThreeDGraphicPainter painter, IDisposable subscription)> painters = new Dictionary<int, (ThreeDGraphicPainter, IDisposable)>();
        private readonly SlimDxDevice device = new SlimDxDevice();
        private readonly object drawLock = new object();
        private readonly CollectionContainer menuEntries = new CollectionContainer();
        private readonly List<MenuItem> interactionItems = new List<MenuItem>();
        private readonly ObservableCollection<object> interactionEntries = new ObservableCollection<object>();
        private readonly ObservableCollection<Control> groupEntries = new ObservableCollection<Control>();
        private readonly HashSet<MeasGroup> hiddenGroups = new HashSet<MeasGroup>();
        private ThreeDGraphicViewModel viewModel;
        private RoomManager roomManager;
        private ThreeDInteractionServices interactionServices;
        private IDisposable graphicSubscription = Disposable.Empty;
        private Interaction interaction = Interaction.Select;
        private int drawPending;
        private int fitPending;

        public ThreeDGraphicControl()
        {
            Content = new Border
            {
                Background = Brushes.WhiteSmoke,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = "No 3D renderer is available here.",
                    Foreground = Brushes.Gray,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            Focusable = true;

            foreach ((string header, Interaction value) in new[] { ("Select", Interaction.Select), ("Create points", Interaction.MeasPoint), ("Link points", Interaction.Link) })
            {
                var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = value == interaction, Tag = value, Style = new Style(typeof(MenuItem)) };
                item.Click += (_, _) => setInteraction(value);
                interactionItems.Add(item);
            }

            var itemStyle = new Style(typeof(MenuItem));
            itemStyle.Setters.Add(new Setter(HeaderedItemsControl.HeaderProperty, new Binding(nameof(MenuEntry.Header))));
            itemStyle.Setters.Add(new Setter(MenuItem.CommandProperty, new Binding(nameof(MenuEntry.Command))));

            ContextMenu = new ContextMenu
            {
                ItemContainerStyle = itemStyle,
                ItemsSource = new CompositeCollection
                {
                    menuEntries,
                    new CollectionContainer { Collection = interactionEntries },
                    new CollectionContainer { Collection = groupEntries },
                },
            };
            SetBinding(ContextMenuService.IsEnabledProperty, new Binding(nameof(ThreeDGraphicViewModel.IsContextMenuEnabled)));

            Loaded += (_, _) => attach(DataContext as ThreeDGraphicViewModel);
            Unloaded += (_, _) => attach(null);
            DataContextChanged += (_, _) => attach(IsLoaded ? DataContext as ThreeDGraphicViewModel : null);
            SizeChanged += (_, _) => requestFit();
            MouseDown += (_, _) => Focus();
        }

        /// <summary>
        /// Ends the painters of the previous view model and creates those of the new one (none for
        /// null).
        /// </summary>
        private void attach(ThreeDGraphicViewModel newViewModel)
        {
            if (newViewModel == viewModel)
            {
                return;
            }

            graphicSubscription.Dispose();
            graphicSubscription = Disposable.Empty;
            painters.Keys.ToList().ForEach(removePainter);
            viewModel = newViewModel;
            menuEntries.Collection = viewModel?.ContextMenuViewModel.MenuEntries;
            interactionEntries.Clear();
            if (viewModel?.Graphic is not IThreeDDataSourcesProvider provider)
            {
                return;
            }

            if (viewModel.Graphic is IInteractionsProvider)
            {
                interactionEntries.Add(new Separator { Style = new Style(typeof(Separator)) });
                interactionItems.ForEach(interactionEntries.Add);
            }

            ThreeDGraphicViewModel attached = viewModel;
            roomManager = (viewModel.Graphic as IRoomManagerProvider)?.RoomManager ?? new RoomManager();
            interactionServices = new ThreeDInteractionServices(this);
            graphicSubscription = new CompositeDisposable
            {
                provider.DataSources.SlotChanged.Subscribe(slot => Dispatcher.BeginInvoke(() =>
                {
                    if (viewModel == attached)
                    {
                        replacePainter(slot);
                    }
                })),
                roomManager.ResetRequested.Subscribe(_ => requestFit()),
            };
            provider.DataSources.Slots.Keys.ToList().ForEach(replacePainter);
        }

        /// <summary>
        /// Replaces the painter of a slot by one for the slot's current data source, made by the
        /// graphic's painter factory and started as the host starts its painters.
        /// </summary>
        private void replacePainter(int slot)
        {
            removePainter(slot);
            var dataSources = ((IThreeDDataSourcesProvider)viewModel.Graphic).DataSources;
            if (!dataSources.Slots.TryGetValue(slot, out var slotContent))
            {
                return;
            }

            ThreeDGraphicPainter painter = viewModel.Graphic.PainterFactory.Create(slotContent.source, slotContent.config, roomManager, drawLock);
            painter.RenderRequested += requestDraw;
            painter.RoomSizeChanged += requestFit;
            painter.CursorChanged += () => Dispatcher.BeginInvoke(() => Cursor = painter.Cursor);
            painter.CreatePainters(device, new DispatcherScheduler(Dispatcher));
            painter.StartInteractionServices(interactionServices);
            painter.SetInteraction(interaction, null);
            AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(this);
            foreach (Adorner adorner in painter.CreateAdorners(this))
            {
                adornerLayer?.Add(adorner);
            }

            IDisposable subscription = painter is IGroupVisibilityItemsProvider groups
                ? groups.GroupVisibilityItemsChanged.ObserveOn(new DispatcherScheduler(Dispatcher)).Subscribe(_ => listGroups(groups.GroupVisibilityItems))
                : Disposable.Empty;
            painters[slot] = (painter, subscription);
            requestFit();
            requestDraw();
        }

        private void removePainter(int slot)
        {
            if (!painters.Remove(slot, out var entry))
            {
                return;
            }

            entry.subscription.Dispose();
            entry.painter.StopInteractionServices();
            AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(this);
            foreach (Adorner adorner in entry.painter.RemoveAdorners())
            {
                adornerLayer?.Remove(adorner);
            }

            entry.painter.RemovePainters();
            entry.painter.Dispose();
            if (entry.painter is IGroupVisibilityItemsProvider)
            {
                groupEntries.Clear();
            }
        }

        private void setInteraction(Interaction newInteraction)
        {
            interaction = newInteraction;
            interactionItems.ForEach(item => item.IsChecked = (Interaction)item.Tag == interaction);
            painters.Values.ToList().ForEach(entry => entry.painter.SetInteraction(interaction, null));
        }

        /// <summary>
        /// Lists the groups as check entries; a group the user has hidden stays hidden when the
        /// painter renews its items.
        /// </summary>
        private void listGroups(IEnumerable<MeasGroupVisibilityItem> items)
        {
            groupEntries.Clear();
            foreach (MeasGroupVisibilityItem item in items)
            {
                item.IsVisible = !hiddenGroups.Contains(item.Group);
                var entry = new MenuItem { Header = string.IsNullOrEmpty(item.Group.Name) ? "(no group)" : item.Group.Name, IsCheckable = true, IsChecked = item.IsVisible, Style = new Style(typeof(MenuItem)) };
                entry.Click += (_, _) =>
                {
                    item.IsVisible = entry.IsChecked;
                    if (item.IsVisible)
                    {
                        hiddenGroups.Remove(item.Group);
                    }
                    else
                    {
                        hiddenGroups.Add(item.Group);
                    }
                };
                if (groupEntries.Count == 0)
                {
                    groupEntries.Add(new Separator { Style = new Style(typeof(Separator)) });
                }

                groupEntries.Add(entry);
            }
        }

        /// <summary>Painters may ask from any thread; they draw once on this one.</summary>
        private void requestDraw()
        {
            if (Interlocked.Exchange(ref drawPending, 1) == 0)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
                {
                    drawPending = 0;
                    painters.Values.ToList().ForEach(entry => entry.painter.Draw(device));
                });
            }
        }

        /// <summary>
        /// The camera shows the painters' whole volume: it is fitted after a reset, a new painter, a
        /// changed room or size, once the pending changes of the painters are made.
        /// </summary>
        private void requestFit()
        {
            if (Interlocked.Exchange(ref fitPending, 1) == 0)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
                {
                    fitPending = 0;
                    roomManager?.Fit(painters.Values.Select(entry => entry.painter.Volume), ActualWidth, ActualHeight);
                    requestDraw();
                });
            }
        }
    }

    /// <summary>
    /// Whether the points of a measurement group are shown; the host's view sets it.
    /// </summary>
    public sealed class MeasGroupVisibilityItem
    {
        private readonly BehaviorSubject<bool> isVisible = new BehaviorSubject<bool>(true);

        public MeasGroupVisibilityItem(MeasGroup group)
        {
            Group = group;
        }

        internal MeasGroup Group { get; }

        public bool IsVisible
        {
            get => isVisible.Value;
            set
            {
                if (isVisible.Value != value)
                {
                    isVisible.OnNext(value);
                }
            }
        }

        /// <summary>The current visibility, then each change.</summary>
        public IObservable<bool> IsVisibleObservable => isVisible.AsObservable();

        /// <summary>Emits when the group's colour changes.</summary>
        public IObservable<Unit> ColorChangedObservable => Group.ColorObservable.Skip(1).Select(_ => Unit.Default);
    }
}

namespace NorleZo.ThreeDModel.SDK.UI
{
    public interface IThreeDGraphic : IDisposable
    {
        IThreeDGraphicPainterFactory PainterFactory { get; }

        VisibilityManager VisibilityManager { get; }

        IThreeDGraphic Clone();
    }

    public interface IRoomManagerProvider
    {
        RoomManager RoomManager { get; }
    }

    public interface IInteractionsProvider
    {
        InteractionManager Interactions { get; }
    }

    public interface IThreeDDataSourcesProvider
    {
        ThreeDDataSources DataSources { get; }
    }

    public interface IContextMenuActionsProvider
    {
        IEnumerable<ContextMenuAction> ContextMenuActions { get; }
    }

    public class ContextMenuAction
    {
    }

    public static class ThreeDDataSourceType
    {
        public const int ThreeDModel = 0;

        public const int RegularMeasurement = 1;
    }

    /// <summary>
    /// The data sources of a graphic and their configs, one per slot.
    /// </summary>
    public class ThreeDDataSources
    {
        private readonly Func<IThreeDDataSource, IThreeDDataConfig, bool> isConfigValid;
        private readonly Func<IThreeDDataSource, IThreeDDataConfig> createDefaultConfig;
        private readonly Dictionary<int, (IThreeDDataSource source, IThreeDDataConfig config)> slots = new Dictionary<int, (IThreeDDataSource, IThreeDDataConfig)>();
        private readonly Subject<int> slotChanged = new Subject<int>();

        public ThreeDDataSources(Func<IThreeDDataSource, IThreeDDataConfig, bool> isConfigValid, Func<IThreeDDataSource, IThreeDDataConfig> createDefaultConfig)
        {
            this.isConfigValid = isConfigValid;
            this.createDefaultConfig = createDefaultConfig;
        }

        /// <summary>
        /// Puts the source into the slot; a null source empties it. Without a config the default
        /// one is created; a config that does not fit the source is refused.
        /// </summary>
        public void Set(int slot, IThreeDDataSource source, IThreeDDataConfig config = null)
        {
            if (source == null)
            {
                lock (slots)
                {
                    slots.Remove(slot);
                }
            }
            else
            {
                config ??= createDefaultConfig(source);
                if (!isConfigValid(source, config))
                {
                    throw new ArgumentException("The config does not fit the data source.", nameof(config));
                }

                lock (slots)
                {
                    slots[slot] = (source, config);
                }
            }

            slotChanged.OnNext(slot);
        }

        /// <summary>The filled slots with their sources and configs, for the host's views.</summary>
        internal IReadOnlyDictionary<int, (IThreeDDataSource source, IThreeDDataConfig config)> Slots
        {
            get
            {
                lock (slots)
                {
                    return new Dictionary<int, (IThreeDDataSource, IThreeDDataConfig)>(slots);
                }
            }
        }

        /// <summary>Emits the slot that was set or emptied, on the thread that set it.</summary>
        internal IObservable<int> SlotChanged => slotChanged.AsObservable();
    }

    /// <summary>
    /// Which parts of a graphic are shown; this stand-in holds nothing.
    /// </summary>
    public class VisibilityManager
    {
        public VisibilityManager Clone() => new VisibilityManager();
    }

    public enum Interaction
    {
        Highlight,
        Select,
        Hover,
        Source,
        MeasPoint,
        Link
    }

    /// <summary>
    /// The interactions a graphic offers.
    /// </summary>
    public sealed class InteractionManager : IDisposable
    {
        private readonly HashSet<Interaction> enabledInteractions = new HashSet<Interaction>();

        public void EnableInteraction(Interaction interaction) => enabledInteractions.Add(interaction);

        public void Dispose() => enabledInteractions.Clear();
    }

    /// <summary>
    /// A graphic that shows a 3D model in slot 0 and a skeleton in slot 1. Clones share the data
    /// sources and get their own room and visibility managers.
    /// </summary>
    public class ThreeDGraphic : IThreeDGraphic, IThreeDDataSourcesProvider, IRoomManagerProvider
    {
        public ThreeDGraphic()
            : this(new RoomManager(), new ThreeDDataSources(isConfigValid, createDefaultConfig), new VisibilityManager())
        {
        }

        private ThreeDGraphic(RoomManager roomManager, ThreeDDataSources dataSources, VisibilityManager visibilityManager)
        {
            RoomManager = roomManager;
            DataSources = dataSources;
            VisibilityManager = visibilityManager;
        }

        public RoomManager RoomManager { get; }

        public ThreeDDataSources DataSources { get; }

        public IThreeDGraphicPainterFactory PainterFactory { get; } = new DefaultPainterFactory();

        public VisibilityManager VisibilityManager { get; }

        public IThreeDGraphic Clone() => new ThreeDGraphic(RoomManager.Clone(), DataSources, VisibilityManager.Clone());

        public void Dispose() => RoomManager.Dispose();

        private static bool isConfigValid(IThreeDDataSource source, IThreeDDataConfig config)
        {
            return source is ThreeDModel ? config is ThreeDModelConfig : source is ThreeDSkeleton && config is ThreeDSkeletonConfig;
        }

        private static IThreeDDataConfig createDefaultConfig(IThreeDDataSource source)
        {
            return source is ThreeDModel ? ThreeDModelConfig.Default : source is ThreeDSkeleton ? ThreeDSkeletonConfig.Default : null;
        }

        private sealed class DefaultPainterFactory : IThreeDGraphicPainterFactory
        {
            public ThreeDGraphicPainter Create(IThreeDDataSource threeDDataSource, IThreeDDataConfig threeDDataConfig, RoomManager roomManager, object drawLock)
                => ThreeDGraphicPainterFactory.Create(threeDDataSource, threeDDataConfig, roomManager, drawLock);
        }
    }

    public interface IThreeDGraphicPainterFactory
    {
        ThreeDGraphicPainter Create(IThreeDDataSource threeDDataSource, IThreeDDataConfig threeDDataConfig, RoomManager roomManager, object drawLock);
    }

    /// <summary>
    /// The library's painters for its own data sources; here a painter that draws nothing and
    /// reports the volume of its model or skeleton, so that the view can fit it.
    /// </summary>
    public static class ThreeDGraphicPainterFactory
    {
        public static ThreeDGraphicPainter Create(IThreeDDataSource threeDDataSource, IThreeDDataConfig threeDDataConfig, RoomManager roomManager, object drawLock) => new EmptyPainter(threeDDataSource);

        private sealed class EmptyPainter : ThreeDGraphicPainter
        {
            private readonly IThreeDDataSource dataSource;

            public EmptyPainter(IThreeDDataSource dataSource)
            {
                this.dataSource = dataSource;
            }

            protected override void onCreatePainters(SlimDxDevice device, IScheduler scheduler)
            {
            }

            protected override void onRemovePainters()
            {
            }

            protected override void onDrawPainters(SlimDxDevice device)
            {
            }

            protected override Tuple<Vector3D, Vector3D> getVolume() => dataSource switch
            {
                ThreeDModel model => model.RootItem.GetVolume(),
                ThreeDSkeleton skeleton => skeleton.MeasurablePoints.Where(point => point.HasPosition()).Select(point => point.GetPosition()).GetVolume(),
                _ => null,
            };
        }
    }

    public interface IGroupVisibilityItemsProvider
    {
        IEnumerable<MeasGroupVisibilityItem> GroupVisibilityItems { get; }

        IObservable<Unit> GroupVisibilityItemsChanged { get; }
    }

    public interface IInteractionControllerViewModel
    {
    }

    public class PointMovementControllerViewModel : IInteractionControllerViewModel
    {
    }

    /// <summary>
    /// The mouse and keyboard input of a 3D view, taken from the view's element.
    /// </summary>
    public class ThreeDInteractionServices
    {
        internal ThreeDInteractionServices(UIElement element)
        {
            IObservable<Point> mouseMove = Observable.FromEventPattern<MouseEventHandler, MouseEventArgs>(h => element.MouseMove += h, h => element.MouseMove -= h)
                .Select(e => e.EventArgs.GetPosition(element));
            MouseMoveObservable = mouseMove.Select(position => new Vector3D(position.X, position.Y, 0));
            IObservable<Point> leftButtonUp = Observable.FromEventPattern<MouseButtonEventHandler, MouseButtonEventArgs>(h => element.MouseLeftButtonUp += h, h => element.MouseLeftButtonUp -= h)
                .Select(e => e.EventArgs.GetPosition(element));
            // A click is a press and release of the left button with no move between them: the
            // painter clears the hover on any move with the button held, so a moved press is none.
            MouseClickObservable = Observable.FromEventPattern<MouseButtonEventHandler, MouseButtonEventArgs>(h => element.MouseLeftButtonDown += h, h => element.MouseLeftButtonDown -= h)
                .Select(e => e.EventArgs.GetPosition(element))
                .Select(down => leftButtonUp.Take(1).TakeUntil(mouseMove.Where(position => position != down)).Where(up => up == down))
                .Switch()
                .Select(_ => Unit.Default);
            PreviewKeyDownObservable = Observable.FromEventPattern<KeyEventHandler, KeyEventArgs>(h => element.PreviewKeyDown += h, h => element.PreviewKeyDown -= h).Select(e => e.EventArgs);
            PreviewKeyUpObservable = Observable.FromEventPattern<KeyEventHandler, KeyEventArgs>(h => element.PreviewKeyUp += h, h => element.PreviewKeyUp -= h).Select(e => e.EventArgs);
            MouseLeaveObservable = Observable.FromEventPattern<MouseEventHandler, MouseEventArgs>(h => element.MouseLeave += h, h => element.MouseLeave -= h).Select(_ => Unit.Default);
        }

        /// <summary>The mouse position in pixels in X and Y, Z = 0.</summary>
        public IObservable<Vector3D> MouseMoveObservable { get; }

        public IObservable<Unit> MouseClickObservable { get; }

        public IObservable<KeyEventArgs> PreviewKeyDownObservable { get; }

        public IObservable<KeyEventArgs> PreviewKeyUpObservable { get; }

        public IObservable<Unit> MouseLeaveObservable { get; }
    }

    /// <summary>
    /// A key, with modifiers, and what it does in the view.
    /// </summary>
    public class HelpEntry
    {
        public HelpEntry(Key key, ModifierKeys modifiers, string text)
        {
            Key = key;
            Modifiers = modifiers;
            Text = text;
        }

        public Key Key { get; }

        public ModifierKeys Modifiers { get; }

        public string Text { get; }
    }

    public enum SkeletonMode
    {
        Complete,
        LinesOnly,
        PointsOnly,
        Hidden
    }

    public enum LabelPatternType
    {
        None,
        Number,
        Name,
        NumberAndName
    }

    public static class LabelPatternTypeExtensions
    {
        /// <summary>The following value, after the last one the first.</summary>
        public static LabelPatternType Next(this LabelPatternType type)
            => type == LabelPatternType.NumberAndName ? LabelPatternType.None : type + 1;
    }

    /// <summary>
    /// How a skeleton is shown: which parts and which labels.
    /// </summary>
    public sealed class ThreeDSkeletonControlViewModel : IDisposable
    {
        private readonly BehaviorSubject<SkeletonMode> skeletonMode = new BehaviorSubject<SkeletonMode>(SkeletonMode.Complete);
        private readonly BehaviorSubject<LabelPatternType> labelPatternType = new BehaviorSubject<LabelPatternType>(LabelPatternType.None);

        public SkeletonMode SkeletonMode
        {
            get => skeletonMode.Value;
            set
            {
                if (skeletonMode.Value != value)
                {
                    skeletonMode.OnNext(value);
                }
            }
        }

        /// <summary>The current mode, then each change.</summary>
        public IObservable<SkeletonMode> SkeletonModeObservable => skeletonMode.AsObservable();

        public LabelPatternType LabelPatternType
        {
            get => labelPatternType.Value;
            set
            {
                if (labelPatternType.Value != value)
                {
                    labelPatternType.OnNext(value);
                }
            }
        }

        /// <summary>The current label pattern, then each change.</summary>
        public IObservable<LabelPatternType> LabelPatternTypeObservable => labelPatternType.AsObservable();

        public void Dispose()
        {
            skeletonMode.OnCompleted();
            labelPatternType.OnCompleted();
        }
    }

    /// <summary>
    /// Moves the selected points with the mouse while a controller view model is set; this
    /// stand-in only holds what it is given and draws nothing.
    /// </summary>
    public sealed class PointMovementControl
    {
        private readonly Action roomSizeChanged;
        private List<MeasurablePoint> selectedPoints = new List<MeasurablePoint>();
        private PointMovementControllerViewModel controllerViewModel;
        private Tuple<Vector3D, Vector3D> volume;

        public PointMovementControl(Action roomSizeChanged)
        {
            this.roomSizeChanged = roomSizeChanged;
        }

        /// <summary>The volume to keep in view; null while no controller view model is set.</summary>
        public Tuple<Vector3D, Vector3D> Volume => controllerViewModel == null ? null : volume;

        /// <summary>Never emits: nothing is moved here.</summary>
        public IObservable<Unit> DirtyObservable => Observable.Never<Unit>();

        public void CreatePainter(SlimDxDevice device)
        {
        }

        public void RemovePainters()
        {
        }

        public void Draw(RoomManager roomManager)
        {
        }

        /// <summary>The points to move; null for none.</summary>
        public void SetSelectedPoints(List<MeasurablePoint> points) => selectedPoints = points ?? new List<MeasurablePoint>();

        /// <summary>Sets the controller (null for none); Volume may change, so the room is told.</summary>
        public void SetControllerViewModel(PointMovementControllerViewModel controllerViewModel)
        {
            this.controllerViewModel = controllerViewModel;
            roomSizeChanged?.Invoke();
        }

        public void ClearControllerViewModel() => SetControllerViewModel(null);

        public void UpdateVolume(Tuple<Vector3D, Vector3D> volume) => this.volume = volume;
    }

    /// <summary>
    /// Draws the labels of the points; this stand-in only holds the points.
    /// </summary>
    public sealed class MeasurablePointLabelsPainter : IDisposable
    {
        private List<MeasurablePoint> points = new List<MeasurablePoint>();

        public MeasurablePointLabelsPainter(SlimDxDevice device)
        {
        }

        public void UpdateMeasurablePointLabels(IEnumerable<MeasurablePoint> points) => this.points = points?.ToList() ?? new List<MeasurablePoint>();

        public void Draw(LabelPatternType pattern)
        {
        }

        public void Dispose() => points.Clear();
    }

    /// <summary>
    /// Base of the painters that draw a data source in a 3D graphic. The host's view
    /// (ThreeDGraphicControl) calls the hooks through the internal entry points and follows the
    /// painter's requests, which may come from any thread.
    /// </summary>
    public abstract class ThreeDGraphicPainter : IDisposable
    {
        private bool disposed;

        protected ICollection<ThreeDSkeletonControlViewModel> threeDControlViewModels { get; } = new Collection<ThreeDSkeletonControlViewModel>();

        /// <summary>The painter asks to be drawn.</summary>
        internal event Action RenderRequested;

        /// <summary>The painter's volume changed.</summary>
        internal event Action RoomSizeChanged;

        /// <summary>The painter set another cursor, see Cursor.</summary>
        internal event Action CursorChanged;

        /// <summary>The cursor to show; null for the default one.</summary>
        internal Cursor Cursor { get; private set; }

        internal Tuple<Vector3D, Vector3D> Volume => getVolume();

        /// <summary>Calls onDispose once.</summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            onDispose();
        }

        internal void CreatePainters(SlimDxDevice device, IScheduler scheduler) => onCreatePainters(device, scheduler);

        internal void RemovePainters() => onRemovePainters();

        internal void Draw(SlimDxDevice device) => onDrawPainters(device);

        internal void StartInteractionServices(ThreeDInteractionServices interactionServices) => onStartInteractionServices(interactionServices);

        internal void StopInteractionServices() => onStopInteractionServices();

        internal void SetInteraction(Interaction interaction, IInteractionControllerViewModel interactionControllerViewModel) => onInteractionChanged(interaction, interactionControllerViewModel);

        internal IEnumerable<Adorner> CreateAdorners(UIElement adornedElement) => onCreateAdorners(adornedElement).ToList();

        /// <summary>Lazy: the caller detaches each adorner before the painter goes on to dispose it.</summary>
        internal IEnumerable<Adorner> RemoveAdorners() => onRemoveAdorners();

        protected void renderRequest() => RenderRequested?.Invoke();

        protected void roomSizeChanged() => RoomSizeChanged?.Invoke();

        /// <summary>Sets the cursor to show; null for the default one.</summary>
        protected void setCursor(Cursor cursor)
        {
            Cursor = cursor;
            CursorChanged?.Invoke();
        }

        protected abstract void onCreatePainters(SlimDxDevice device, IScheduler scheduler);

        protected abstract void onRemovePainters();

        protected abstract void onDrawPainters(SlimDxDevice device);

        protected virtual void onStartInteractionServices(ThreeDInteractionServices interactionServices)
        {
        }

        protected virtual void onStopInteractionServices()
        {
        }

        protected virtual void onInteractionChanged(Interaction interaction, IInteractionControllerViewModel interactionControllerViewModel)
        {
        }

        protected abstract Tuple<Vector3D, Vector3D> getVolume();

        /// <summary>The world position under a screen position; null here, as no surface is hit.</summary>
        protected virtual Vector3D? getIntersectedWorldPosition(Vector3D screenPosition) => null;

        protected virtual IEnumerable<HelpEntry> getHelpEntries() => Array.Empty<HelpEntry>();

        protected virtual int getDrawOrderNumber() => 0;

        protected virtual IEnumerable<Adorner> onCreateAdorners(UIElement adornedElement) => Array.Empty<Adorner>();

        protected virtual IEnumerable<Adorner> onRemoveAdorners() => Array.Empty<Adorner>();

        protected virtual void onDispose()
        {
        }
    }
}

namespace NorleZo.SlimDx.Controls
{
    /// <summary>
    /// The camera and room of a 3D view. This stand-in has an orthographic camera that looks along
    /// +Z: the view that shows the room fits the box around its painters' volumes into its size in
    /// pixels (screen X to the right, screen Y down, world Y up), and every mapping below follows
    /// that one fit. The depth runs from 0 at a near plane in front of the box to 1 at a far plane
    /// behind it, each a diagonal and one unit away.
    /// </summary>
    public sealed class RoomManager : IDisposable
    {
        private readonly BehaviorSubject<Unit> view = new BehaviorSubject<Unit>(Unit.Default);
        private readonly Subject<Unit> resetRequested = new Subject<Unit>();
        private volatile Camera camera = new Camera(new SlimDX.Vector3(), 1, 0, 0, -1000, 1000);

        /// <summary>Emits once on subscribe and after each fit.</summary>
        public IObservable<Unit> ViewObservable => view.AsObservable();

        /// <summary>Emits when the room is reset, for the view that shows it.</summary>
        internal IObservable<Unit> ResetRequested => resetRequested.AsObservable();

        public RoomManager Clone() => new RoomManager();

        /// <summary>Asks the view to fit the room again; there is no rotation, zoom or pan to reset.</summary>
        public void Reset(bool resetRotation, bool resetZoom, bool resetPan) => resetRequested.OnNext(Unit.Default);

        /// <summary>The ray through a pixel, from the near plane (depth 0) along +Z.</summary>
        public SlimDX.Ray ScreenWorldRay(float x, float y)
        {
            Camera current = camera;
            SlimDX.Vector3 world = View2World(Unproject(x, y));
            return new SlimDX.Ray
            {
                Position = new SlimDX.Vector3(world.X, world.Y, current.NearZ),
                Direction = new SlimDX.Vector3(0, 0, 1),
            };
        }

        /// <summary>Pixel X and Y and the depth of a world position, 0 at the near plane and 1 at the far plane.</summary>
        public SlimDX.Vector3 ProjectWorld(SlimDX.Vector3 world)
        {
            Camera current = camera;
            return new SlimDX.Vector3(
                (world.X - current.Center.X) * current.Scale + current.HalfWidth,
                current.HalfHeight - (world.Y - current.Center.Y) * current.Scale,
                (world.Z - current.NearZ) / (current.FarZ - current.NearZ));
        }

        /// <summary>A pixel in view space: world units around the centre of the room.</summary>
        public SlimDX.Vector3 Unproject(float x, float y)
        {
            Camera current = camera;
            return new SlimDX.Vector3((x - current.HalfWidth) / current.Scale, (current.HalfHeight - y) / current.Scale, 0);
        }

        public SlimDX.Vector3 View2World(SlimDX.Vector3 view) => view + camera.Center;

        public void Dispose()
        {
            view.OnCompleted();
            resetRequested.OnCompleted();
        }

        /// <summary>
        /// Fits the box around the volumes (null ones left out) into a view of the given size, with
        /// a margin; without a volume or a size the camera stays. The view is announced only when
        /// the camera changed.
        /// </summary>
        internal void Fit(IEnumerable<Tuple<Vector3D, Vector3D>> volumes, double width, double height)
        {
            List<Vector3D> corners = volumes.Where(volume => volume != null).SelectMany(volume => new[] { volume.Item1, volume.Item2 }).ToList();
            if (!corners.Any() || width <= 0 || height <= 0)
            {
                return;
            }

            Tuple<Vector3D, Vector3D> box = NorleZo.ThreeDModel.VolumeExtensions.GetVolume(corners);
            Vector3D size = box.Item2 - box.Item1;
            double extent = Math.Max(size.X / width, size.Y / height);
            var fitted = new Camera(
                NorleZo.SlimDx.Utilities.VectorConversions.ToVector3((box.Item1 + box.Item2) / 2),
                extent > 0 ? (float)(0.9 / extent) : 1,
                (float)width / 2,
                (float)height / 2,
                (float)(box.Item1.Z - size.Length - 1),
                (float)(box.Item2.Z + size.Length + 1));
            if (fitted != camera)
            {
                camera = fitted;
                view.OnNext(Unit.Default);
            }
        }

        private sealed record Camera(SlimDX.Vector3 Center, float Scale, float HalfWidth, float HalfHeight, float NearZ, float FarZ);
    }
}

namespace NorleZo.SlimDx.SDK
{
    /// <summary>
    /// The Direct3D device; empty here.
    /// </summary>
    public class SlimDxDevice
    {
    }

    /// <summary>
    /// Draws spheres; this stand-in holds the last points and draws nothing.
    /// </summary>
    public sealed class SpherePainter : IDisposable
    {
        private (Vector3D position, Color color)[] points = Array.Empty<(Vector3D, Color)>();

        private SpherePainter()
        {
        }

        public static SpherePainter CreateClipped(SlimDxDevice device, float size, float minPercentage, float maxPercentage) => new SpherePainter();

        public static SpherePainter CreateScaled(SlimDxDevice device, SpherePainter template, float scale, float alpha, int drawOrder) => new SpherePainter();

        public void UpdatePoints(params (Vector3D position, Color color)[] points) => this.points = points ?? Array.Empty<(Vector3D, Color)>();

        public void ClearPoints() => points = Array.Empty<(Vector3D, Color)>();

        public void Draw(RoomManager roomManager)
        {
        }

        public void Dispose() => ClearPoints();
    }

    /// <summary>
    /// Draws lines as cylinders; this stand-in holds the last lines and draws nothing.
    /// </summary>
    public sealed class CylinderPainter : IDisposable
    {
        private (Vector3D, Vector3D, Color)[] lines = Array.Empty<(Vector3D, Vector3D, Color)>();

        private CylinderPainter()
        {
        }

        public static CylinderPainter CreateClipped(SlimDxDevice device, float width, float minPercentage, float maxPercentage) => new CylinderPainter();

        public static CylinderPainter CreateScaled(SlimDxDevice device, CylinderPainter template, float scale, float alpha, int drawOrder) => new CylinderPainter();

        public void UpdateLines((Vector3D, Vector3D, Color)[] lines) => this.lines = lines ?? Array.Empty<(Vector3D, Vector3D, Color)>();

        public void ClearLines() => lines = Array.Empty<(Vector3D, Vector3D, Color)>();

        public void Draw(RoomManager roomManager)
        {
        }

        public void Dispose() => ClearLines();
    }

    /// <summary>
    /// Draws flat lines; this stand-in holds the last lines and draws nothing.
    /// </summary>
    public sealed class LinePainter : IDisposable
    {
        private List<Tuple<Vector3D, Vector3D, Color>> lines = new List<Tuple<Vector3D, Vector3D, Color>>();

        public LinePainter(SlimDxDevice device, float width, int effectLevel)
        {
            Width = width;
        }

        public int Pattern { get; set; }

        public float PatternScale { get; set; }

        public float Width { get; set; }

        /// <summary>The lines to draw; null for none.</summary>
        public void UpdatePoints(IEnumerable<Tuple<Vector3D, Vector3D, Color>> lines) => this.lines = lines?.ToList() ?? new List<Tuple<Vector3D, Vector3D, Color>>();

        public void Draw()
        {
        }

        public void Dispose() => lines.Clear();
    }

    /// <summary>
    /// Draws arrows; this stand-in holds the last arrows and draws nothing.
    /// </summary>
    public sealed class ArrowPainter : IDisposable
    {
        private (Vector3D origin, Vector3D direction, Color color)[] arrows = Array.Empty<(Vector3D, Vector3D, Color)>();

        public ArrowPainter(SlimDxDevice device)
        {
        }

        public void UpdateArrows((Vector3D origin, Vector3D direction, Color color)[] arrows) => this.arrows = arrows ?? Array.Empty<(Vector3D, Vector3D, Color)>();

        public void ClearArrows() => arrows = Array.Empty<(Vector3D, Vector3D, Color)>();

        public void Draw(RoomManager roomManager)
        {
        }

        public void Dispose() => ClearArrows();
    }
}

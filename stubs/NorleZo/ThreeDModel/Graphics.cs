// Stand-in for the host's 3D graphic framework and its Direct3D renderer (NorleZo.ThreeDModel
// configs, NorleZo.ThreeDModel.SDK.UI, NorleZo.SlimDx.Controls, NorleZo.SlimDx.SDK). Not the real
// renderer: these plain stand-ins hold what they are given, raise nothing by themselves and draw
// nothing, so that the module's painter and graphic code runs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Xml.Linq;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.SlimDx.Controls;
using NorleZo.SlimDx.SDK;
using NorleZo.ThreeDModel.UI;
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

    public sealed class ThreeDModelConfig : IThreeDDataConfig
    {
        public static ThreeDModelConfig Default => throw new NotImplementedException();

        public IObservable<DrawMode> DrawModeObservable => throw new NotImplementedException();

        public IObservable<bool> DirtyObservable => throw new NotImplementedException();

        public void SetAppropriateConfig(ThreeDModel model) => throw new NotImplementedException();

        public void ToXml(XElement rootElement, IStorageContext context) => throw new NotImplementedException();

        public void FromXml(XElement rootElement, ITypeRepository typeRepository, IStorageContext context) => throw new NotImplementedException();
    }

    public sealed class ThreeDSkeletonConfig : IThreeDDataConfig
    {
        public static ThreeDSkeletonConfig Default => throw new NotImplementedException();

        public IObservable<bool> DirtyObservable => throw new NotImplementedException();

        public void ToXml(XElement rootElement, IStorageContext context) => throw new NotImplementedException();

        public void FromXml(XElement rootElement, ITypeRepository typeRepository, IStorageContext context) => throw new NotImplementedException();
    }

    /// <summary>
    /// The 3D view's colours and sizes.
    /// </summary>
    public static class ThreeDProperties
    {
        public static Color HoveredMeasurablePointColor => throw new NotImplementedException();

        public static Color SelectedMeasurablePointColor => throw new NotImplementedException();

        public static Color HoveredSelectedMeasurablePointColor => throw new NotImplementedException();

        public static Color MeasurablePointColor => throw new NotImplementedException();

        public static Color SkeletonLineColor => throw new NotImplementedException();

        public static Color SensorDirectionColor => throw new NotImplementedException();

        public static float MeasurablePointSize => throw new NotImplementedException();

        public static float MinMeasurablePointSizeInPercentageOfMaxWorldSize => throw new NotImplementedException();

        public static float MaxMeasurablePointSizeInPercentageOfMaxWorldSize => throw new NotImplementedException();

        public static float SkeletonLineWidth => throw new NotImplementedException();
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
    public class ItemViewModelBase<T> : NorleZo.UI.Framework.Infrastructure.ViewModelBase
    {
        public T Item => throw new NotImplementedException();

        public NorleZo.ApplicationFramework.Undo.IUndoService UndoService => throw new NotImplementedException();

        protected virtual IDisposable addItemSubscription(T newItem) => throw new NotImplementedException();
    }

    public class VisibilityItemBase
    {
    }

    public class ItemViewModel : ItemViewModelBase<VisibilityItemBase>
    {
    }

    public sealed class VisibilityTreeViewModel : IDisposable
    {
        public VisibilityTreeViewModel(ModelTreeItem rootItem) => throw new NotImplementedException();

        public IObservable<Unit> VisibilityObservable => throw new NotImplementedException();

        public IEnumerable<ItemBase> VisibleItems => throw new NotImplementedException();

        public void Dispose() => throw new NotImplementedException();
    }

    public sealed class VisibilityManagerViewModel
    {
        public IEnumerable<IMeasGroup> VisibleGroups => throw new NotImplementedException();

        public IObservable<Unit> VisibilityObservable => throw new NotImplementedException();

        public bool HasModelGroups => throw new NotImplementedException();

        public bool HasUserDefinedGroups => throw new NotImplementedException();

        public VisibilityItemBase ModelGroupsRootItem => throw new NotImplementedException();

        public VisibilityItemBase UserDefinedGroupsRootItem => throw new NotImplementedException();
    }

    public sealed class ContextMenuViewModel
    {
        public VisibilityManagerViewModel VisibilityManagerViewModel => throw new NotImplementedException();

        public void AddMenuEntry(NorleZo.UI.Framework.MenuEntry entry) => throw new NotImplementedException();

        public void RemoveMenuEntry(NorleZo.UI.Framework.MenuEntry entry) => throw new NotImplementedException();
    }

    public sealed class ThreeDGraphicViewModel : IDisposable
    {
        public ThreeDGraphicViewModel(NorleZo.ThreeDModel.SDK.UI.IThreeDGraphic graphic, bool showContextMenu) => throw new NotImplementedException();

        public ContextMenuViewModel ContextMenuViewModel => throw new NotImplementedException();

        public bool IsContextMenuEnabled { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        public void Dispose() => throw new NotImplementedException();
    }

    /// <summary>
    /// The 3D view of a ThreeDGraphicViewModel.
    /// </summary>
    public class ThreeDGraphicControl : System.Windows.Controls.UserControl
    {
    }

    public sealed class MeasGroupVisibilityItem
    {
        public MeasGroupVisibilityItem(MeasGroup group) => throw new NotImplementedException();

        public bool IsVisible => throw new NotImplementedException();

        public IObservable<bool> IsVisibleObservable => throw new NotImplementedException();

        public IObservable<Unit> ColorChangedObservable => throw new NotImplementedException();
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

    public class ThreeDDataSources
    {
        public ThreeDDataSources(Func<IThreeDDataSource, IThreeDDataConfig, bool> isConfigValid, Func<IThreeDDataSource, IThreeDDataConfig> createDefaultConfig) => throw new NotImplementedException();

        public void Set(int slot, IThreeDDataSource source, IThreeDDataConfig config = null) => throw new NotImplementedException();
    }

    public class VisibilityManager
    {
        public VisibilityManager Clone() => throw new NotImplementedException();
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

    public sealed class InteractionManager : IDisposable
    {
        public void EnableInteraction(Interaction interaction) => throw new NotImplementedException();

        public void Dispose() => throw new NotImplementedException();
    }

    public class ThreeDGraphic : IThreeDGraphic
    {
        public RoomManager RoomManager => throw new NotImplementedException();

        public ThreeDDataSources DataSources => throw new NotImplementedException();

        public IThreeDGraphicPainterFactory PainterFactory => throw new NotImplementedException();

        public VisibilityManager VisibilityManager => throw new NotImplementedException();

        public IThreeDGraphic Clone() => throw new NotImplementedException();

        public void Dispose() => throw new NotImplementedException();
    }

    public interface IThreeDGraphicPainterFactory
    {
        ThreeDGraphicPainter Create(IThreeDDataSource threeDDataSource, IThreeDDataConfig threeDDataConfig, RoomManager roomManager, object drawLock);
    }

    public static class ThreeDGraphicPainterFactory
    {
        public static ThreeDGraphicPainter Create(IThreeDDataSource threeDDataSource, IThreeDDataConfig threeDDataConfig, RoomManager roomManager, object drawLock) => throw new NotImplementedException();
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

    public class ThreeDInteractionServices
    {
        public IObservable<Vector3D> MouseMoveObservable => throw new NotImplementedException();

        public IObservable<Unit> MouseClickObservable => throw new NotImplementedException();

        public IObservable<KeyEventArgs> PreviewKeyDownObservable => throw new NotImplementedException();

        public IObservable<KeyEventArgs> PreviewKeyUpObservable => throw new NotImplementedException();

        public IObservable<Unit> MouseLeaveObservable => throw new NotImplementedException();
    }

    public class HelpEntry
    {
        public HelpEntry(Key key, ModifierKeys modifiers, string text) => throw new NotImplementedException();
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
        public static LabelPatternType Next(this LabelPatternType type) => throw new NotImplementedException();
    }

    public sealed class ThreeDSkeletonControlViewModel : IDisposable
    {
        public SkeletonMode SkeletonMode { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        public IObservable<SkeletonMode> SkeletonModeObservable => throw new NotImplementedException();

        public LabelPatternType LabelPatternType { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        public IObservable<LabelPatternType> LabelPatternTypeObservable => throw new NotImplementedException();

        public void Dispose() => throw new NotImplementedException();
    }

    public sealed class PointMovementControl
    {
        public PointMovementControl(Action roomSizeChanged) => throw new NotImplementedException();

        public Tuple<Vector3D, Vector3D> Volume => throw new NotImplementedException();

        public IObservable<Unit> DirtyObservable => throw new NotImplementedException();

        public void CreatePainter(SlimDxDevice device) => throw new NotImplementedException();

        public void RemovePainters() => throw new NotImplementedException();

        public void Draw(RoomManager roomManager) => throw new NotImplementedException();

        public void SetSelectedPoints(List<MeasurablePoint> points) => throw new NotImplementedException();

        public void SetControllerViewModel(PointMovementControllerViewModel controllerViewModel) => throw new NotImplementedException();

        public void ClearControllerViewModel() => throw new NotImplementedException();

        public void UpdateVolume(Tuple<Vector3D, Vector3D> volume) => throw new NotImplementedException();
    }

    public sealed class MeasurablePointLabelsPainter : IDisposable
    {
        public MeasurablePointLabelsPainter(SlimDxDevice device) => throw new NotImplementedException();

        public void UpdateMeasurablePointLabels(IEnumerable<MeasurablePoint> points) => throw new NotImplementedException();

        public void Draw(LabelPatternType pattern) => throw new NotImplementedException();

        public void Dispose() => throw new NotImplementedException();
    }

    /// <summary>
    /// Base of the painters that draw a data source in a 3D graphic.
    /// </summary>
    public abstract class ThreeDGraphicPainter : IDisposable
    {
        protected ICollection<ThreeDSkeletonControlViewModel> threeDControlViewModels { get; } = new Collection<ThreeDSkeletonControlViewModel>();

        public void Dispose() => throw new NotImplementedException();

        protected void renderRequest() => throw new NotImplementedException();

        protected void roomSizeChanged() => throw new NotImplementedException();

        protected void setCursor(Cursor cursor) => throw new NotImplementedException();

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

        protected virtual Vector3D? getIntersectedWorldPosition(Vector3D screenPosition) => throw new NotImplementedException();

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
    /// The camera and room of a 3D view.
    /// </summary>
    public sealed class RoomManager : IDisposable
    {
        public IObservable<Unit> ViewObservable => throw new NotImplementedException();

        public RoomManager Clone() => throw new NotImplementedException();

        public void Reset(bool resetRotation, bool resetZoom, bool resetPan) => throw new NotImplementedException();

        public SlimDX.Ray ScreenWorldRay(float x, float y) => throw new NotImplementedException();

        public SlimDX.Vector3 ProjectWorld(SlimDX.Vector3 world) => throw new NotImplementedException();

        public SlimDX.Vector3 Unproject(float x, float y) => throw new NotImplementedException();

        public SlimDX.Vector3 View2World(SlimDX.Vector3 view) => throw new NotImplementedException();

        public void Dispose() => throw new NotImplementedException();
    }
}

namespace NorleZo.SlimDx.SDK
{
    public class SlimDxDevice
    {
    }

    public sealed class SpherePainter : IDisposable
    {
        public static SpherePainter CreateClipped(SlimDxDevice device, float size, float minPercentage, float maxPercentage) => throw new NotImplementedException();

        public static SpherePainter CreateScaled(SlimDxDevice device, SpherePainter template, float scale, float alpha, int drawOrder) => throw new NotImplementedException();

        public void UpdatePoints(params (Vector3D position, Color color)[] points) => throw new NotImplementedException();

        public void ClearPoints() => throw new NotImplementedException();

        public void Draw(RoomManager roomManager) => throw new NotImplementedException();

        public void Dispose() => throw new NotImplementedException();
    }

    public sealed class CylinderPainter : IDisposable
    {
        public static CylinderPainter CreateClipped(SlimDxDevice device, float width, float minPercentage, float maxPercentage) => throw new NotImplementedException();

        public static CylinderPainter CreateScaled(SlimDxDevice device, CylinderPainter template, float scale, float alpha, int drawOrder) => throw new NotImplementedException();

        public void UpdateLines((Vector3D, Vector3D, Color)[] lines) => throw new NotImplementedException();

        public void ClearLines() => throw new NotImplementedException();

        public void Draw(RoomManager roomManager) => throw new NotImplementedException();

        public void Dispose() => throw new NotImplementedException();
    }

    public sealed class LinePainter : IDisposable
    {
        public LinePainter(SlimDxDevice device, float width, int effectLevel) => throw new NotImplementedException();

        public int Pattern { get; set; }

        public float PatternScale { get; set; }

        public float Width { get; set; }

        public void UpdatePoints(IEnumerable<Tuple<Vector3D, Vector3D, Color>> lines) => throw new NotImplementedException();

        public void Draw() => throw new NotImplementedException();

        public void Dispose() => throw new NotImplementedException();
    }

    public sealed class ArrowPainter : IDisposable
    {
        public ArrowPainter(SlimDxDevice device) => throw new NotImplementedException();

        public void UpdateArrows((Vector3D origin, Vector3D direction, Color color)[] arrows) => throw new NotImplementedException();

        public void ClearArrows() => throw new NotImplementedException();

        public void Draw(RoomManager roomManager) => throw new NotImplementedException();

        public void Dispose() => throw new NotImplementedException();
    }
}

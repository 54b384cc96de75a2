// Stand-in for the host's property-page framework (NorleZo.PropertyPages); not the real host, only
// the contracts this module uses.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Windows;
using NorleZo.Globalization;

namespace NorleZo.PropertyPages
{
    /// <summary>
    /// A page the host shows for a selected object of one type.
    /// </summary>
    public interface IPropertyPage
    {
        string Title { get; }

        FrameworkElement FrameworkElement { get; }

        OnlineHelpTopic HelpTopic { get; }

        object SelectedObject { get; set; }

        bool IsCollapsed { get; set; }
    }

    /// <summary>
    /// Exports a property page for the objects of one type.
    /// </summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class)]
    public class ExportPropertyPageAttribute : ExportAttribute
    {
        public ExportPropertyPageAttribute(Type selectedObjectType)
            : base(typeof(IPropertyPage))
        {
            SelectedObjectType = selectedObjectType;
        }

        public Type SelectedObjectType { get; }

        public int StackOrder { get; set; }
    }

    public enum PropertyPageGroups
    {
        Default,
        MeasurablePoint,
        MeasurablePointGroup,
        CoordinateSystems
    }

    /// <summary>
    /// Splits a composite selection into the objects the property pages are shown for.
    /// </summary>
    public abstract class CompositionMediator<T>
    {
        public abstract IEnumerable<object> FindSubObjects(T composition);

        public virtual PropertyPageGroups GetGroup(object subObject) => PropertyPageGroups.Default;
    }

    /// <summary>
    /// Exports a composition mediator for selections of one type.
    /// </summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class)]
    public class ExportCompositionMediatorAttribute : ExportAttribute
    {
        public ExportCompositionMediatorAttribute(Type compositionType)
            : base("CompositionMediator")
        {
            CompositionType = compositionType;
        }

        public Type CompositionType { get; }
    }

    /// <summary>
    /// The host's viewer for files referenced by a point.
    /// </summary>
    public interface IFileViewerService
    {
        void ShowInFileViewer(FileInfo file);
    }

    /// <summary>A coordinate-system descriptor being edited on a property page.</summary>
    public class DescriptorForEditing
    {
    }

    /// <summary>What a property page does when an edited item changes.</summary>
    public interface IBaseSearchBehaviour<T>
    {
    }

    /// <summary>The state a property page's user control shares with its view model.</summary>
    public interface IUserControlState
    {
    }
}

/*
 * Maps a point's selection state to its display color, and makes a renamed copy of a coordinate
 * system descriptor.
 */
using NorleZo.Fundamentals.CoordinateSystem;
using NorleZo.MeasurementPointLibrary.Properties;
using System.Windows.Media;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Miscellaneous
{
    internal static class InternalExtensions
    {
        /// <summary>
        /// Only the exact values Hovered, Selected and their combination get special colors. Any
        /// other value, including other flag combinations, falls to the default color.
        /// </summary>
        internal static Color GetColor(this SelectionState state)
        {
            switch (state)
            {
                case SelectionState.Hovered:
                    return ConstValues.ColorHovered;
                case SelectionState.Selected:
                    return ConstValues.ColorSelected;
                case SelectionState.Selected | SelectionState.Hovered:
                    return ConstValues.ColorHoveredSelected;
                default:
                    return ConstValues.ColorDefault;
            }
        }

        /// <summary>
        /// The copy keeps the system type and the direction names and gets a new name. A name
        /// "Base" becomes "Base_" followed by the copy label, and an empty or null name becomes the
        /// copy label alone. No other descriptor properties are transferred.
        /// </summary>
        internal static CoordinateSystemDescriptor Copy(this CoordinateSystemDescriptor descriptorToCopy)
        {
            var systemType = descriptorToCopy.SystemType;

            // create copy with a different name
            var name = string.IsNullOrEmpty(descriptorToCopy.Name) ?
                MeasurementPointLibrary_Strings.Label_CopyIdentifier :
                $"{ descriptorToCopy.Name }_{MeasurementPointLibrary_Strings.Label_CopyIdentifier}";

            // create CoordinateSystemDesriptor

            var descriptorCopy =
                new CoordinateSystemDescriptor(systemType, name);

            foreach (var directionDescriptor in descriptorToCopy.DirectionDescriptors)
            {
                descriptorCopy.SetDirectionName(directionDescriptor.MeasDirection, directionDescriptor.DirectionName);
            }

            return descriptorCopy;
        }
    }
}

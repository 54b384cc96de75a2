using NorleZo.ThreeDModel;
using System.Windows.Media;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Miscellaneous
{
    /// <summary>
    /// Display and interaction constants, mostly taken once from ThreeDProperties at type
    /// initialization.
    /// </summary>
    internal static class ConstValues
    {
        // Colors of the objects.
        public static readonly Color ColorHovered = ThreeDProperties.HoveredMeasurablePointColor;
        public static readonly Color ColorSelected = ThreeDProperties.SelectedMeasurablePointColor;
        public static readonly Color ColorHoveredSelected = ThreeDProperties.HoveredSelectedMeasurablePointColor;
        public static readonly Color ColorDefault = ThreeDProperties.MeasurablePointColor;
        public static readonly Color SkeletonLineColor = ThreeDProperties.SkeletonLineColor;

        public static readonly Color SensorDirectionColorDefault = ThreeDProperties.SensorDirectionColor;
        /// <summary>
        /// Selected sensor directions reuse the selected point color so they look the same.
        /// </summary>
        public static readonly Color SensorDirectionColorSelected = ColorSelected;

        // Size of the points and linewidths
        public static readonly float DefaultPointSize = ThreeDProperties.MeasurablePointSize;

        public static readonly float MinPointSizeInPercentageOfMaxWorldSize =
               ThreeDProperties.MinMeasurablePointSizeInPercentageOfMaxWorldSize;
        public static readonly float MaxPointSizeInPercentageOfMaxWorldSize =
            ThreeDProperties.MaxMeasurablePointSizeInPercentageOfMaxWorldSize;

        public static readonly float DefaultLineWidth = ThreeDProperties.SkeletonLineWidth;

        /// <summary>
        /// Line width limits scale the point size limits by the default width-to-size ratio. For
        /// example, a 1% min point size, a 2 line width and a 4 point size give a 0.5% min line
        /// width.
        /// </summary>
        public static readonly float MinLineWidthInPercentageOfMaxWorldSize =
            MinPointSizeInPercentageOfMaxWorldSize * DefaultLineWidth / DefaultPointSize;
        /// <summary>
        /// If DefaultPointSize were zero, this float division would give infinity or NaN instead of
        /// throwing.
        /// </summary>
        public static readonly float MaxLineWidthInPercentageOfMaxWorldSize =
            MaxPointSizeInPercentageOfMaxWorldSize * DefaultLineWidth / DefaultPointSize;

        // Style of the line
        public static readonly int DefaultLinePattern = -1;
        /// <summary>
        /// The ghost line style is used in place of the default pattern value.
        /// </summary>
        public static readonly int GhostLinePattern = 500;
        public static readonly float GhostLinePatternScale = 0.9f;
        public static readonly float GhostLineWidth = 5;

        /// <summary>
        /// Buffer distance in pixels when snapping is utilized.
        /// Mouse and points need to be closer than this distance 
        /// if the point should be taken as snapping candidate.
        /// </summary>
        public static readonly int SnappingPointScreenDistance = 20;

        /// <summary>
        /// Buffer distance in pixels when snapping to lines is utilzied.
        /// Mouse and lines need to be closer than this distance
        /// if the line should be taken as snapping candidate.
        /// </summary>
        public static readonly int SnappingLineScreenDistance = 15;

        /// <summary>
        /// Minimum angle for a new line in the skeleton.
        /// If the angle of 3 consecutive lines is smaller than this value, the first point is removed.
        /// </summary>
        public static readonly int AngleLineIsEdge = 30;

        /// <summary>
        /// Max. distance of a ray towards a measurablepoint (pixel on the screen)
        /// </summary>
        public static readonly float HoveringDistanceOnScreen = 20;
    }
}

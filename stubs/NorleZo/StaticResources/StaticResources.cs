// Stand-in for the host's static resources (NorleZo.StaticResources, .UI and NorleZo.Globalization);
// not the real library: the file types with real extensions and filters, blank icons and colours.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorleZo.StaticResources
{
    /// <summary>
    /// A kind of file, known by its extensions.
    /// </summary>
    public interface IFileType
    {
        /// <summary>The main extension with its dot, such as ".stl".</summary>
        string Extension { get; }

        string StarredExtension { get; }

        string Description { get; }

        /// <summary>A file dialog filter, such as "STL (*.stl)|*.stl".</summary>
        string Filter { get; }

        /// <summary>The text part of the filter, such as "STL (*.stl)".</summary>
        string FilterText { get; }
    }

    public static class FileTypes
    {
        public static IFileType MeasurementPointLibrary { get; } = new FileType("Measurement Point Library", ".mplib");

        public static IFileType CadModel { get; } = new FileType("CAD Model", ".stl", ".stp", ".step", ".igs", ".iges", ".jt");

        public static IFileType MeScopeProject { get; } = new FileType("ME'scope Project", ".vts");

        public static IFileType ExcelWorkbook { get; } = new FileType("Excel Workbook", ".xlsx");

        public static IFileType Uff { get; } = new FileType("Universal File", ".uff", ".unv");

        public static IFileType Pch { get; } = new FileType("Nastran Punch File", ".pch");

        public static IFileType Out { get; } = new FileType("Output File", ".out");

        public static IFileType DatoGz { get; } = new FileType("Compressed Data File", ".dat.gz");

        public static IFileType Jt { get; } = new FileType("JT", ".jt");

        public static IFileType Stl { get; } = new FileType("STL", ".stl");

        public static IFileType Iges { get; } = new FileType("IGES", ".igs", ".iges");

        public static IFileType Step { get; } = new FileType("STEP", ".stp", ".step");

        /// <summary>The file types measurement points can be read from.</summary>
        public static IEnumerable<IFileType> AllGridModelFileTypes { get; } = new[] { Uff, MeScopeProject, ExcelWorkbook, Pch, Out, DatoGz };

        /// <summary>The file types a 3D model can be read from.</summary>
        public static IEnumerable<IFileType> AllModelFileTypes { get; } = new[] { CadModel, MeScopeProject, ExcelWorkbook, Uff };

        public static bool IsValidFile(this string path, IFileType type)
        {
            return !string.IsNullOrEmpty(path) && extensionsOf(type).Any(extension => path.EndsWith(extension, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsValidFile(this string path, IEnumerable<IFileType> types)
        {
            return types.Any(type => path.IsValidFile(type));
        }

        /// <summary>
        /// Joins the filters of the types for a file dialog, optionally led by one entry for all of
        /// them.
        /// </summary>
        public static string CreateFilter(this IEnumerable<IFileType> types, bool includeAllSupportedEntry)
        {
            List<IFileType> typeList = types.ToList();
            IEnumerable<string> filters = typeList.Select(type => type.Filter);
            if (includeAllSupportedEntry)
            {
                string all = string.Join(";", typeList.SelectMany(extensionsOf).Distinct().Select(extension => "*" + extension));
                filters = filters.Prepend($"All supported files ({all})|{all}");
            }

            return string.Join("|", filters);
        }

        private static IEnumerable<string> extensionsOf(IFileType type) => (type as FileType)?.Extensions ?? new[] { type.Extension };

        private sealed class FileType : IFileType
        {
            public FileType(string description, params string[] extensions)
            {
                Description = description;
                Extensions = extensions;
            }

            public string Extension => Extensions[0];

            public string StarredExtension => "*" + Extension;

            public string Description { get; }

            public string FilterText => $"{Description} ({string.Join(";", Extensions.Select(extension => "*" + extension))})";

            public string Filter => $"{FilterText}|{string.Join(";", Extensions.Select(extension => "*" + extension))}";

            public IReadOnlyList<string> Extensions { get; }
        }
    }
}

namespace NorleZo.StaticResources.UI
{
    /// <summary>
    /// The host's icons; here each is a blank image.
    /// </summary>
    public static class ImageSources
    {
        public static ImageSource MeasurementPointLibrary_16 => blank(16);

        public static ImageSource MeasurementPointLibrary_48 => blank(48);

        public static ImageSource ImportModel_16 => blank(16);

        public static ImageSource ActionDelete_16 => blank(16);

        public static ImageSource ExportMenu_16 => blank(16);

        private static ImageSource blank(int size) => BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, new byte[size * size * 4], size * 4);
    }

    /// <summary>
    /// The host's colour palette.
    /// </summary>
    public static class Colors
    {
        public static Color Black => System.Windows.Media.Colors.Black;

        public static Color Transparent => System.Windows.Media.Colors.Transparent;

        public static Color MultiSelectionAdornerBackground => Color.FromArgb(0x40, 0x33, 0x99, 0xFF);

        public static Color MultiSelectionAdornerBorder => Color.FromArgb(0xFF, 0x33, 0x99, 0xFF);
    }
}

namespace NorleZo.Globalization
{
    public enum HelpTopic
    {
        ASM_MeasurementPointLibrary
    }

    public enum OnlineHelpTopic
    {
        UserInterface_CoordSysDesrPropPage,
        ArtemiSuite_MeasPointLibrary
    }

    /// <summary>
    /// Names the help topic the host opens for a document type.
    /// </summary>
    public interface IHelpTopicIdProvider
    {
        HelpTopic HelpTopicId { get; }
    }
}

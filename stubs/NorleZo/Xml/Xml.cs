// Stand-in for the host's XML storage library (NorleZo.Xml); not the real library, only the
// members this module uses.
using System;
using System.Xml;
using System.Xml.Linq;

namespace NorleZo.Xml
{
    public static class XElementExtensions
    {
        public static XElement AddStringToElement(this XElement parent, string name, string value)
        {
            parent.Add(new XElement(name, value ?? string.Empty));
            return parent;
        }

        public static XElement AddBoolToElement(this XElement parent, string name, bool value)
        {
            parent.Add(new XElement(name, XmlConvert.ToString(value)));
            return parent;
        }

        public static XElement AddDateTimeToElement(this XElement parent, string name, DateTime value, XmlDateTimeSerializationMode mode)
        {
            parent.Add(new XElement(name, XmlConvert.ToString(value, mode)));
            return parent;
        }
    }

    /// <summary>
    /// Where a stored document keeps its data.
    /// </summary>
    public interface IStorageContext
    {
    }

    /// <summary>
    /// Resolves stored type names.
    /// </summary>
    public interface ITypeRepository
    {
    }

    /// <summary>
    /// The container (a workbook) that holds stored documents.
    /// </summary>
    public interface IStorageContextParent
    {
    }

    /// <summary>
    /// A document stored in one file of a container.
    /// </summary>
    public class FileStorageContext : IStorageContext
    {
        public FileStorageContext(string filePath, IStorageContextParent parent)
        {
            FilePath = filePath;
            Parent = parent;
        }

        public string FilePath { get; }

        public IStorageContextParent Parent { get; }
    }
}

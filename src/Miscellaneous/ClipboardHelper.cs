/*
 * Packs measurable points into a clipboard data object as one XML string under a custom format,
 * and rebuilds them from that string. Writing sorts the points into one bucket per coordinate
 * system descriptor and one bucket for points without a descriptor, and it collects their groups.
 * The root element holds the groups first, then one wrapper per descriptor, then the points
 * without a descriptor. Reading rebuilds the groups before any point, so each point can be linked
 * to the shared group list.
 */
using NorleZo.Fundamentals.CoordinateSystem;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.Xml;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Linq;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Miscellaneous
{
    public static class ClipboardHelper
    {
        /// <summary>
        /// The writer, the reader and the clipboard check all use this format name, so they must
        /// keep the same string.
        /// </summary>
        private const string measurablePointsDataFormat = "MeasuringSetup.MeasurablePoints";

        //Descriptor
        private const string measurablePointsWithCoordinateSystemDescriptorXML = "MeasurablePointsWithDescriptor";
        private const string measurablePointsWithoutDescriptorXML = "MeasurablePointsWithoutDescriptor";
        private const string coordinateSystemDescriptorXML = "coordinateSystemDescriptor";
        private const string measurablePointsXML = "MeasurablePointsXML";
        private const string measGroupsXML = "MeasGroupsXML";

        public static IDataObject MeasurablePointsToDataObject(IEnumerable<IMeasurablePoint> measurablePoints)
        {
            // Points are bucketed by the descriptor's own equality, so points whose descriptors
            // compare equal are written under a single descriptor element.
            var measurablePointsByCoordinateSystemDescriptor = new Dictionary<ICoordinateSystemDescriptor, List<IMeasurablePoint>>();

            var measurablePointsWithoutCoordinateSystemDescriptor = new List<IMeasurablePoint>();
            var measGroups = new List<IMeasGroup>();
            foreach (var measurablePoint in measurablePoints)
            {
                if (measurablePoint.HasICoordinateSystemDescriptor())
                {
                    var coordinateSystemDescriptor = measurablePoint.GetICoordinateSystemDescriptor();
                    if (measurablePointsByCoordinateSystemDescriptor.ContainsKey(coordinateSystemDescriptor))
                    {
                        measurablePointsByCoordinateSystemDescriptor[coordinateSystemDescriptor].Add(measurablePoint);
                    }
                    else
                    {
                        measurablePointsByCoordinateSystemDescriptor.Add(coordinateSystemDescriptor, new List<IMeasurablePoint>() { measurablePoint });
                    }
                }
                else
                {
                    measurablePointsWithoutCoordinateSystemDescriptor.Add(measurablePoint);
                }

                // The group is collected whether or not the point has a descriptor. Every point
                // adds its group, so three points in group G give the list [G, G, G], and the
                // Distinct call below writes G once.
                if(measurablePoint.HasGroup())
                {
                    measGroups.Add(measurablePoint.GetGroup());
                }
            }

            var dataObject = new DataObject();

            var all = new XElement(measurablePointsXML);
            var groups = new XElement(measGroupsXML);
            // Groups are written before the points so that the reader can rebuild them before it
            // resolves any point that refers to them.
            foreach (var measGroup in measGroups.Distinct())
            {
                groups.Add(measGroup.ToXml());
            }
            all.Add(groups);
            foreach (var keyValuePair in measurablePointsByCoordinateSystemDescriptor)
            {
                // Each wrapper holds the descriptor's XML followed by a child element that lists
                // its points. The reader expects exactly this nesting.
                var descriptor = new XElement(coordinateSystemDescriptorXML, keyValuePair.Key.ToXml());

                var measPointsPerDescriptor = new XElement(measurablePointsWithCoordinateSystemDescriptorXML);
                foreach (var mp in keyValuePair.Value)
                {
                    measPointsPerDescriptor.Add(mp.ToXml(null));
                }
                descriptor.Add(measPointsPerDescriptor);
                // The XElement copy constructor adds a copy of the wrapper, not the wrapper
                // itself.
                all.Add(new XElement(descriptor));
            }

            var measPointsWithoutDescriptorXML = new XElement(ClipboardHelper.measurablePointsWithoutDescriptorXML);
            foreach (var value in measurablePointsWithoutCoordinateSystemDescriptor)
            {
                measPointsWithoutDescriptorXML.Add(value.ToXml(null));
            }
            // The element for points without a descriptor is always written, even when it is
            // empty.
            all.Add(measPointsWithoutDescriptorXML);

            // Put measurable points into the data object.
            dataObject.SetData(measurablePointsDataFormat, all.ToString());

            return dataObject;
        }

        public static (Dictionary<CoordinateSystemDescriptor, List<MeasurablePoint>> measurablePointsByCoordinateSystemDescriptor,
            IEnumerable<MeasurablePoint> measurablePointsWithoutCoordinateSystemDescriptors)
            DataObjectToMeasurablePointsAndCoordinateSystemDescriptors(IDataObject data)
        {
            string str = data.GetData(measurablePointsDataFormat) as string;
            if (str == null)
            {
                // This is returned when the data object has nothing under the format or the data
                // is not a string. Callers must check both tuple items for null.
                return (null, null);
            }

            // A malformed string makes XElement.Parse throw, because nothing here catches the
            // error.
            var allPoints = XElement.Parse(str);
            // If there is no groups element, the list is null, the ForEach is skipped and the
            // group list stays empty.
            var measGroupsXmlElements = allPoints.Element(measGroupsXML)?.Elements().ToList();
            var groups = new List<NorleZo.MeasuringSetup.Sensors.MeasGroup>(); 
            measGroupsXmlElements?.ForEach(group =>
            {
                groups.Add(NorleZo.MeasuringSetup.Sensors.MeasGroup.FromXml(group));
            });


            var coordinateSystemsAndMeasPoints = allPoints.Elements(coordinateSystemDescriptorXML).ToList();

            var coordinateSystemDescriptorMeasurablePointsMappings = new Dictionary<CoordinateSystemDescriptor, List<MeasurablePoint>>();

            if (coordinateSystemsAndMeasPoints.Any())
            {
                foreach (var coordinateSystemAndMeasPoints in coordinateSystemsAndMeasPoints)
                {
                    var descriptor =
                        CoordinateSystemDescriptor.FromXml(coordinateSystemAndMeasPoints.Element("CoordSysDescriptor"));

                    // Dictionary.Add throws if two wrappers parse to descriptors that compare
                    // equal.
                    coordinateSystemDescriptorMeasurablePointsMappings.Add(descriptor, new List<MeasurablePoint>());

                    var measPointsForCoordinateSystemDescriptor = coordinateSystemAndMeasPoints
                        .Element(measurablePointsWithCoordinateSystemDescriptorXML)?.Elements().ToList();

                    if (measPointsForCoordinateSystemDescriptor != null)
                    {
                        // AddRange enumerates the lazy Select at once, so every point is built
                        // with this iteration's descriptor and the full group list.
                        coordinateSystemDescriptorMeasurablePointsMappings[descriptor].AddRange(measPointsForCoordinateSystemDescriptor
                            .Select(xPoint => MeasurablePoint.FromXml(xPoint, descriptor, groups, null)));
                    }
                }
            }

            var measPointsWithoutCoordinateSystemDescriptors = new List<MeasurablePoint>();

            var measPointsWithoutCoordinateSystemDescriptorsXML = allPoints.Element(measurablePointsWithoutDescriptorXML)?.Elements().ToList();

            // Points without a descriptor are linked to the shared group list as well.
            measPointsWithoutCoordinateSystemDescriptorsXML?.ForEach(point => measPointsWithoutCoordinateSystemDescriptors
                    .Add(MeasurablePoint.FromXml(point, null, groups, null)));

            return (coordinateSystemDescriptorMeasurablePointsMappings, measPointsWithoutCoordinateSystemDescriptors);
        }

        /// <summary>
        /// This queries the system clipboard directly, not a passed-in data object, and only checks
        /// that the custom format is present.
        /// </summary>
        public static bool ClipboardContainsMeasurablePointsData()
        {
            return Clipboard.ContainsData(measurablePointsDataFormat);
        }
    }
}

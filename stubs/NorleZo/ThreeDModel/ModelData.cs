// Stand-in for the host's 3D model library (NorleZo.ThreeDModel, .SDK, .UI): the model's data and
// tree. Not the real library; WPF value types are kept out of the fields so that the data can be
// used where WPF does not run.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Windows.Media.Media3D;
using NorleZo.ApplicationFramework;
using NorleZo.ThreeDModel.SDK;
using NorleZo.ThreeDModel.UI;

namespace NorleZo.ThreeDModel
{
    /// <summary>
    /// Marks data that a 3D graphic can show.
    /// </summary>
    public interface IThreeDDataSource
    {
    }

    /// <summary>
    /// A 3D model: a tree of model structures.
    /// </summary>
    public sealed class ThreeDModel : IThreeDDataSource
    {
        private ThreeDModel(ModelTreeItem rootItem)
        {
            RootItem = rootItem;
        }

        public ModelTreeItem RootItem { get; }

        /// <summary>True when any structure of the model has points.</summary>
        public bool ContainsModelData => RootItem.GetModelStructures().Any(structure => structure.ModelPoints.Any());

        public static ThreeDModel Create(ModelTreeItem rootItem) => new ThreeDModel(rootItem);

        /// <summary>
        /// A model whose root, named after the model, holds one item per structure.
        /// </summary>
        public static ThreeDModel Create(IEnumerable<ModelStructure> structures, string name)
        {
            var root = new ModelTreeItem(name, name);
            foreach (ModelStructure structure in structures)
            {
                root.Host(new ModelStructureItem(structure));
            }

            return new ThreeDModel(root);
        }

        /// <summary>
        /// Takes over the display names that were given to the nodes of the previous model (those
        /// that differ from the node's name) for the nodes this model has too. A node is found by
        /// its path of names below the root, or else by its ID.
        /// </summary>
        public void UpdateNodeNames(ThreeDModel previous)
        {
            var previousByPath = new Dictionary<string, ItemBase>();
            var previousById = new Dictionary<string, ItemBase>();
            foreach (ItemBase item in previous.RootItem.GetItems())
            {
                previousByPath.TryAdd(namePath(item, previous.RootItem), item);
                previousById.TryAdd(item.ID ?? string.Empty, item);
            }

            foreach (ItemBase item in RootItem.GetItems())
            {
                if (previousByPath.TryGetValue(namePath(item, RootItem), out ItemBase match)
                    || previousById.TryGetValue(item.ID ?? string.Empty, out match))
                {
                    if (match.DisplayName != match.Name)
                    {
                        item.DisplayName = match.DisplayName;
                    }
                }
            }
        }

        /// <summary>
        /// A copy of the model with about factor times its points, and the map from the copy's
        /// structure ids to this model's ones. Each structure with triangles is reduced by vertex
        /// clustering: the points in one cell of a grid become one point at their mean, the
        /// triangles are re-indexed and those that collapse are dropped. Structures without
        /// triangles (measurement nodes only) are copied. The copies get new ids.
        /// </summary>
        public Tuple<ThreeDModel, Dictionary<int, int>> Reduce(double factor, CancellationToken cancellationToken)
        {
            var idMap = new Dictionary<int, int>();
            int nextId = RootItem.GetModelStructures().Select(structure => structure.ID).DefaultIfEmpty(0).Max() + 1;
            ModelTreeItem reducedRoot = copyTree(RootItem, structure =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                int id = nextId++;
                idMap.Add(id, structure.ID);
                return structure.ModelTriangles.Count == 0 || factor >= 1
                    ? structure.Clone(id)
                    : reduceStructure(structure, id, factor, cancellationToken);
            });
            return Tuple.Create(new ThreeDModel(reducedRoot), idMap);
        }

        private static string namePath(ItemBase item, ItemBase root)
        {
            var names = new List<string>();
            for (ItemBase current = item; current != null && current != root; current = current.Parent)
            {
                names.Insert(0, current.Name);
            }

            return string.Join("/", names);
        }

        private static ModelTreeItem copyTree(ModelTreeItem item, Func<ModelStructure, ModelStructure> copyStructure)
        {
            ModelTreeItem copy = item is ModelStructureItem structureItem
                ? new ModelStructureItem(copyStructure(structureItem.ModelStructure))
                : new ModelTreeItem(item.Name, item.ID);
            copy.DisplayName = item.DisplayName;
            copy.IsVisible = item.IsVisible;
            foreach (ModelTreeItem child in item.Children.OfType<ModelTreeItem>())
            {
                copy.Host(copyTree(child, copyStructure));
            }

            return copy;
        }

        private static ModelStructure reduceStructure(ModelStructure structure, int id, double factor, CancellationToken cancellationToken)
        {
            IReadOnlyList<ModelPoint> points = structure.ModelPoints;
            int target = Math.Max(1, (int)Math.Round(points.Count * factor));
            double minX = points.Min(point => point.X);
            double minY = points.Min(point => point.Y);
            double minZ = points.Min(point => point.Z);
            double size = Math.Max(points.Max(point => point.X) - minX, Math.Max(points.Max(point => point.Y) - minY, points.Max(point => point.Z) - minZ));

            // Bisection on the cell size: the best one gives the cluster count nearest the target.
            double low = 0;
            double high = size * 2 + 1e-9;
            int[] best = null;
            int bestCount = 0;
            for (int iteration = 0; iteration < 30; iteration++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                double cellSize = (low + high) / 2;
                int[] clusters = cluster(points, minX, minY, minZ, cellSize, out int count);
                if (best == null || Math.Abs(count - target) < Math.Abs(bestCount - target))
                {
                    best = clusters;
                    bestCount = count;
                }

                if (count == target)
                {
                    break;
                }

                if (count > target)
                {
                    low = cellSize;
                }
                else
                {
                    high = cellSize;
                }
            }

            var sums = new double[bestCount, 4];
            for (int index = 0; index < points.Count; index++)
            {
                sums[best[index], 0] += points[index].X;
                sums[best[index], 1] += points[index].Y;
                sums[best[index], 2] += points[index].Z;
                sums[best[index], 3]++;
            }

            var newPoints = new List<ModelPoint>();
            for (int index = 0; index < bestCount; index++)
            {
                newPoints.Add(new ModelPoint(sums[index, 0] / sums[index, 3], sums[index, 1] / sums[index, 3], sums[index, 2] / sums[index, 3]));
            }

            var newTriangles = new List<ModelTriangle>();
            foreach (ModelTriangle triangle in structure.ModelTriangles)
            {
                int a = best[triangle.PointIndices[0]];
                int b = best[triangle.PointIndices[1]];
                int c = best[triangle.PointIndices[2]];
                if (a != b && b != c && a != c)
                {
                    var newTriangle = new ModelTriangle(a, b, c, triangle.NormalX, triangle.NormalY, triangle.NormalZ);
                    newTriangles.Add(newTriangle);
                    foreach (int pointIndex in newTriangle.PointIndices)
                    {
                        newPoints[pointIndex].AddNormalReference(new NormalReference(triangle.NormalX, triangle.NormalY, triangle.NormalZ));
                    }
                }
            }

            return new ModelStructure(id, structure.Name, newPoints, newTriangles);
        }

        /// <summary>The cluster index of each point for the given grid cell size.</summary>
        private static int[] cluster(IReadOnlyList<ModelPoint> points, double minX, double minY, double minZ, double cellSize, out int count)
        {
            var cells = new Dictionary<(long, long, long), int>();
            var clusters = new int[points.Count];
            for (int index = 0; index < points.Count; index++)
            {
                ModelPoint point = points[index];
                var cell = ((long)((point.X - minX) / cellSize), (long)((point.Y - minY) / cellSize), (long)((point.Z - minZ) / cellSize));
                if (!cells.TryGetValue(cell, out int clusterIndex))
                {
                    clusterIndex = cells.Count;
                    cells.Add(cell, clusterIndex);
                }

                clusters[index] = clusterIndex;
            }

            count = cells.Count;
            return clusters;
        }
    }
}

namespace NorleZo.ThreeDModel.SDK
{
    /// <summary>
    /// One part of a model: points and the triangles between them, and the measurement nodes and
    /// trace lines that a UFF or Excel file gives it.
    /// </summary>
    public sealed class ModelStructure
    {
        public ModelStructure(int id, string name, IEnumerable<ModelPoint> modelPoints, IEnumerable<ModelTriangle> modelTriangles)
            : this(id, name, modelPoints, modelTriangles, null, null)
        {
        }

        /// <summary>
        /// A structure with measurement nodes on some of its points and lines between points,
        /// each line given by two point indices.
        /// </summary>
        public ModelStructure(int id, string name, IEnumerable<ModelPoint> modelPoints, IEnumerable<ModelTriangle> modelTriangles, IEnumerable<ModelNode> nodes, IEnumerable<(int, int)> lines)
        {
            ID = id;
            Name = name;
            ModelPoints = modelPoints.ToList();
            ModelTriangles = modelTriangles.ToList();
            Nodes = nodes?.ToList() ?? new List<ModelNode>();
            Lines = lines?.ToList() ?? new List<(int, int)>();
        }

        /// <summary>Unique within its model.</summary>
        public int ID { get; }

        public string Name { get; }

        public IReadOnlyList<ModelPoint> ModelPoints { get; }

        public IReadOnlyList<ModelTriangle> ModelTriangles { get; }

        /// <summary>The measurement nodes, each on one of the points.</summary>
        public IReadOnlyList<ModelNode> Nodes { get; }

        /// <summary>Trace lines between two points, given by their indices.</summary>
        public IReadOnlyList<(int, int)> Lines { get; }

        /// <summary>A deep copy with new point and triangle objects.</summary>
        public ModelStructure Clone() => Clone(ID);

        /// <summary>A deep copy with another id.</summary>
        public ModelStructure Clone(int id)
        {
            var points = new List<ModelPoint>();
            foreach (ModelPoint point in ModelPoints)
            {
                var copy = new ModelPoint(point.X, point.Y, point.Z);
                foreach (NormalReference reference in point.NormalReferences)
                {
                    copy.AddNormalReference(new NormalReference(reference.X, reference.Y, reference.Z));
                }

                points.Add(copy);
            }

            IEnumerable<ModelTriangle> triangles = ModelTriangles.Select(triangle => new ModelTriangle(
                triangle.PointIndices[0], triangle.PointIndices[1], triangle.PointIndices[2], triangle.NormalX, triangle.NormalY, triangle.NormalZ));
            return new ModelStructure(id, Name, points, triangles, Nodes, Lines);
        }
    }

    /// <summary>
    /// A measurement node of a structure: a labelled point where a measurement point stands.
    /// </summary>
    public sealed class ModelNode
    {
        public ModelNode(int label, string name, int pointIndex)
        {
            Label = label;
            Name = name;
            PointIndex = pointIndex;
        }

        /// <summary>The node's number in its file.</summary>
        public int Label { get; }

        /// <summary>The node's name; null when the file gives none.</summary>
        public string Name { get; }

        /// <summary>The index of the node's point in the structure's points.</summary>
        public int PointIndex { get; }
    }

    /// <summary>
    /// A point of a structure, in metres.
    /// </summary>
    public sealed class ModelPoint
    {
        private readonly double x;
        private readonly double y;
        private readonly double z;
        private readonly List<NormalReference> normalReferences = new List<NormalReference>();

        public ModelPoint(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public double X => x;

        public double Y => y;

        public double Z => z;

        public Vector3D Position => new Vector3D(x, y, z);

        /// <summary>The normals of the triangles that meet at this point.</summary>
        public IEnumerable<NormalReference> NormalReferences => normalReferences;

        public void AddNormalReference(NormalReference reference) => normalReferences.Add(reference);
    }

    /// <summary>
    /// The normal of a triangle at one of its points.
    /// </summary>
    public sealed class NormalReference
    {
        private readonly double x;
        private readonly double y;
        private readonly double z;

        public NormalReference(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public double X => x;

        public double Y => y;

        public double Z => z;

        public Vector3D Normal => new Vector3D(x, y, z);
    }

    /// <summary>
    /// A triangle given by three indices into its structure's points.
    /// </summary>
    public sealed class ModelTriangle
    {
        private readonly double normalX;
        private readonly double normalY;
        private readonly double normalZ;

        public ModelTriangle(int index0, int index1, int index2, double normalX, double normalY, double normalZ)
        {
            PointIndices = new[] { index0, index1, index2 };
            this.normalX = normalX;
            this.normalY = normalY;
            this.normalZ = normalZ;
        }

        public IReadOnlyList<int> PointIndices { get; }

        public double NormalX => normalX;

        public double NormalY => normalY;

        public double NormalZ => normalZ;

        public Vector3D Normal => new Vector3D(normalX, normalY, normalZ);
    }
}

namespace NorleZo.ThreeDModel.UI
{
    /// <summary>
    /// A node of a tree shown in the UI, with a name that can be changed for display.
    /// </summary>
    public class ItemBase : IComposite
    {
        private readonly ObservableCollection<ItemBase> children = new ObservableCollection<ItemBase>();
        private readonly BehaviorSubject<string> displayName;

        public ItemBase(string name, string id, object tag)
        {
            Name = name;
            ID = id;
            displayName = new BehaviorSubject<string>(name);
        }

        public string Name { get; }

        public string ID { get; }

        public ItemBase Parent { get; private set; }

        public string DisplayName
        {
            get => displayName.Value;
            set
            {
                if (displayName.Value != value)
                {
                    displayName.OnNext(value);
                }
            }
        }

        /// <summary>The current display name, then each change.</summary>
        public IObservable<string> DisplayNameObservable => displayName.AsObservable();

        public IEnumerable<ItemBase> Children => children;

        public bool HasChildren() => children.Count > 0;

        public IEnumerable<ItemBase> GetChildren() => children;

        /// <summary>This item and all items below it.</summary>
        public IEnumerable<ItemBase> GetItems() => children.SelectMany(child => child.GetItems()).Prepend(this);

        public void Host(ItemBase child)
        {
            child.Parent = this;
            children.Add(child);
        }

        public void RemoveChild(ItemBase child)
        {
            if (children.Remove(child))
            {
                child.Parent = null;
            }
        }

        public void RemoveAllChildren()
        {
            foreach (ItemBase child in children)
            {
                child.Parent = null;
            }

            children.Clear();
        }

        IEnumerable<IComposite> IComposite.Children() => children;
    }

    /// <summary>
    /// A node of a model's tree; it can be hidden.
    /// </summary>
    public class ModelTreeItem : ItemBase
    {
        public ModelTreeItem(string name, string id)
            : base(name, id, null)
        {
        }

        public bool IsVisible { get; set; } = true;

        public IEnumerable<ModelStructureItem> GetModelStructureItems() => GetItems().OfType<ModelStructureItem>();

        public IEnumerable<ModelStructure> GetModelStructures() => GetModelStructureItems().Select(item => item.ModelStructure);

        /// <summary>The structures whose item and all its ancestors up to this one are visible.</summary>
        public IEnumerable<ModelStructure> GetVisibleModelStructures()
        {
            if (!IsVisible)
            {
                return Enumerable.Empty<ModelStructure>();
            }

            IEnumerable<ModelStructure> own = this is ModelStructureItem item ? new[] { item.ModelStructure } : Enumerable.Empty<ModelStructure>();
            return own.Concat(Children.OfType<ModelTreeItem>().SelectMany(child => child.GetVisibleModelStructures()));
        }

        public IEnumerable<ModelPoint> GetModelPoints() => GetModelStructures().SelectMany(structure => structure.ModelPoints);
    }

    /// <summary>
    /// The tree node of one model structure.
    /// </summary>
    public class ModelStructureItem : ModelTreeItem
    {
        public ModelStructureItem(ModelStructure modelStructure)
            : base(modelStructure.Name, modelStructure.ID.ToString(System.Globalization.CultureInfo.InvariantCulture))
        {
            ModelStructure = modelStructure;
        }

        public ModelStructure ModelStructure { get; }
    }
}

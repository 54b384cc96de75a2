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
        /// Takes over the display names of the nodes that the previous model has too.
        /// </summary>
        public void UpdateNodeNames(ThreeDModel previous) => throw new NotImplementedException();

        /// <summary>
        /// A copy of the model with about factor times its points, and the map from the copy's
        /// structure ids to this model's ones.
        /// </summary>
        public Tuple<ThreeDModel, Dictionary<int, int>> Reduce(double factor, CancellationToken cancellationToken) => throw new NotImplementedException();
    }
}

namespace NorleZo.ThreeDModel.SDK
{
    /// <summary>
    /// One part of a model: points and the triangles between them.
    /// </summary>
    public sealed class ModelStructure
    {
        public ModelStructure(int id, string name, IEnumerable<ModelPoint> modelPoints, IEnumerable<ModelTriangle> modelTriangles)
        {
            ID = id;
            Name = name;
            ModelPoints = modelPoints.ToList();
            ModelTriangles = modelTriangles.ToList();
        }

        /// <summary>Unique within its model.</summary>
        public int ID { get; }

        public string Name { get; }

        public IReadOnlyList<ModelPoint> ModelPoints { get; }

        public IReadOnlyList<ModelTriangle> ModelTriangles { get; }

        /// <summary>A deep copy with new point and triangle objects.</summary>
        public ModelStructure Clone() => throw new NotImplementedException();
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
            Tag = tag;
            displayName = new BehaviorSubject<string>(name);
        }

        public string Name { get; }

        public string ID { get; }

        public object Tag { get; }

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

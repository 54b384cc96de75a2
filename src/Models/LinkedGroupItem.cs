using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Media;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.StaticResources.UI;
using NorleZo.ThreeDModel.UI;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Models
{
    /// <summary>
    /// MeasGroup item for the three d model tree
    /// </summary>
    /// <seealso cref="ItemBase" />
    /// <seealso cref="IColorProvider" />
    /// <seealso cref="IDisposable" />
    public sealed class LinkedGroupItem : ItemBase, IColorProvider, IDisposable
    {
        private readonly MeasGroup linkedGroup;
        private readonly IDisposable subscriptions;

        public LinkedGroupItem(MeasGroup linkedGroup, string id) : base(linkedGroup?.Name, id, null)
        {
            this.linkedGroup = linkedGroup;
            var disposables = new CompositeDisposable();
            // Names are synchronised in both directions: a group rename updates the tree item and
            // a tree rename updates the group. A model part without a group has nothing to sync.
            if (linkedGroup != null)
            {
                disposables.Add(linkedGroup.NameObservable.Subscribe(name => base.DisplayName = name));
                disposables.Add(this.DisplayNameObservable.Subscribe(name => linkedGroup.Name = name));
            }

            this.subscriptions = disposables;
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Disposing ends both name subscriptions so the group no longer refers back to this
            // item.
            this.subscriptions.Dispose();
        }

        /// <summary>
        /// Gets the linked meas groups.
        /// </summary>
        /// <value>
        /// The linked meas groups.
        /// </value>
        public MeasGroup LinkedGroup => linkedGroup;

        /// <inheritdoc cref="IColorProvider.ColorChangedObservable"/>
        public IObservable<Unit> ColorChangedObservable => this.linkedGroup?.ColorObservable.Select(c => Unit.Default) ?? Observable.Empty<Unit>();

        /// <inheritdoc cref="IColorProvider.Color"/>
        public Color Color => this.linkedGroup?.Color ?? NorleZo.StaticResources.UI.Colors.Transparent;
    }
}

/*
 * Wraps an item for tree and list views, exposing an editable display name and a color, and raises
 * property-change notifications when the wrapped item reports new values. Each rename is recorded
 * with the undo service before it is applied, and names of linked groups are first made unique.
 * The change subscriptions are delivered on the dispatcher and bundled with the base subscription,
 * so all of them are disposed together.
 */
using NorleZo.ApplicationFramework.Undo;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Models;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.StaticResources.UI;
using NorleZo.ThreeDModel.UI;
using NorleZo.UI.Framework.Infrastructure;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Media;

namespace NorleZo.ThreeDModel.UI
{
    public class EditableColoredItemViewModel : ItemViewModelBase<ItemBase>
    {
        public string DisplayName
        {
            get { return Item.DisplayName; }
            set
            {
                // Returning early on a missing item or an unchanged name keeps no-op edits out of
                // the undo history.
                if (Item == null || value == Item.DisplayName) return;

                MeasGroup measGroup = (Item as LinkedGroupItem)?.LinkedGroup;

                // Only items linked to a group get a uniquified name; every other item takes the
                // typed value as is.
                string uniqueName = measGroup != null
                    ? MeasGroupManager.GetUniqueName(measGroup, value)
                    : value;

                // The action records the old name and the adjusted name, so undo restores exactly
                // what was replaced.
                UndoService?.AddAction(new PropertyChangedAction("DisplayName", Item, Item.DisplayName, uniqueName));
                Item.DisplayName = uniqueName;
            }
        }

        /// <summary>
        /// Items that do not provide a color show as transparent.
        /// </summary>
        public Color Color => (Item as IColorProvider)?.Color ?? NorleZo.StaticResources.UI.Colors.Transparent;

        protected override IDisposable addItemSubscription(ItemBase newItem)
        {
            CompositeDisposable disposable = new CompositeDisposable();
            disposable.Add(base.addItemSubscription(newItem));

            disposable.Add(Item.DisplayNameObservable
                             .ObserveOnDispatcher()
                             .Subscribe(_ => OnPropertyChanged(nameof(DisplayName))));

            if (newItem is IColorProvider colorProvider)
                disposable.Add(colorProvider.ColorChangedObservable
                                 .ObserveOnDispatcher()
                                 .Subscribe(_ => OnPropertyChanged(nameof(Color))));

            return disposable;
        }
    }
}

/*
 * Bundles the observables a skeleton editor painter needs: the current 3D model and its draw mode.
 * Nothing is written to or read from XML, so its state comes only from the constructor.
 */
using NorleZo.ThreeDModel;
using NorleZo.Xml;
using System;
using System.Reactive.Linq;
using System.Xml.Linq;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Models
{
    internal sealed class SkeletonEditorConfig : IThreeDDataConfig
    {
        public SkeletonEditorConfig(IObservable<ThreeDModel.ThreeDModel> threeDModelObservable, IObservable<DrawMode> drawModeObservable)
        {
            ThreeDModelObservable = threeDModelObservable;
            DrawModeObservable = drawModeObservable;
        }

        public IObservable<ThreeDModel.ThreeDModel> ThreeDModelObservable { get; }

        public IObservable<DrawMode> DrawModeObservable { get; }

        public void ToXml(XElement rootElement, IStorageContext context)
        {
        }

        public void FromXml(XElement rootElement, ITypeRepository typeRepository, IStorageContext context)
        {
        }

        /// <summary>
        /// Any new model or draw mode marks the config dirty; the stream never emits false.
        /// </summary>
        public IObservable<bool> DirtyObservable => Observable.Merge(
            ThreeDModelObservable.Select(_ => true),
            DrawModeObservable.Select(_ => true)
        );
    }
}

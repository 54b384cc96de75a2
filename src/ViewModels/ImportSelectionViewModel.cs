using System;
using System.Collections.Generic;
using NorleZo.Fundamentals;
using NorleZo.Quantities;
using NorleZo.StaticResources;
using NorleZo.UI;
using NorleZo.UI.Framework.Infrastructure;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.ViewModels
{
    /// <summary>
    /// view model for <see cref="T:NorleZo.ArtemiSuite.MeasurementPointLibrary.Views.ImportSelectionControl"/>
    /// </summary>
    public sealed class ImportSelectionViewModel : ViewModelBase, IDialogDataContext
    {
        private readonly bool hasMeasurablePoints;

        private readonly bool hasModel3D;

        private bool loadMeasurablePoints;

        private bool loadModel3D;

        /// <summary>
        /// The unit list is built once per instance and is never changed afterwards.
        /// </summary>
        private readonly IReadOnlyList<Unit> lengthUnits = new List<Unit>(StaticQuantities.Length.GetCompatibleUnits(true));

        private Unit inputLengthUnit;

        private bool useLengthUnit;

        private int structureIndex;

        private IDialogInteraction dialogHandler;

        /// <summary>
        /// Initializes a new instance of the <see cref="ImportSelectionViewModel"/> class.
        /// </summary>
        /// <param name="filePath">The import file path</param>
        /// <param name="hasMeasurablePoints">True if the database already contains measurable points</param>
        /// <param name="hasModel3D">True if the database already contains a 3D model</param>
        /// <param name="structureNames">Optional. If provided, this defines all structure names that should be imported.</param>
        public ImportSelectionViewModel(string filePath, bool hasMeasurablePoints, bool hasModel3D, IReadOnlyList<string> structureNames = null)
        {
            this.hasMeasurablePoints = hasMeasurablePoints;
            this.hasModel3D = hasModel3D;
            this.CanLoadMeasurablePoints = filePath.IsValidFile(FileTypes.AllGridModelFileTypes);
            this.CanLoadModel3D = filePath.IsValidFile(FileTypes.AllModelFileTypes);
            // Millimetres are the default input unit until the user picks another from
            // LengthUnits.
            this.inputLengthUnit = UnitFactory.Create("mm");
            // Only MeScope project files start with the unit switched off, and only they may
            // switch it off; every other file type always applies the selected unit.
            this.UseLengthUnit = !filePath.IsValidFile(FileTypes.MeScopeProject);
            this.CanDisableUnitUsage = filePath.IsValidFile(FileTypes.MeScopeProject);
            // A single structure needs no choice, so the selector is shown only for two or more
            // names; with null or one name the index stays 0.
            this.ShowStructureSelection = structureNames != null && structureNames.Count > 1;
            this.StructureNames = structureNames;
            this.structureIndex = 0;

            // Operator precedence reads this as (CanLoadMeasurablePoints && !hasMeasurablePoints)
            // || !CanLoadModel3D. Points are preselected only when the file has points and the
            // database has none, or always when the file carries no model. Example: grid file
            // without model, database already has points gives true, so the overwrite warning
            // shows at once.
            this.LoadMeasurablePoints = this.CanLoadMeasurablePoints && !hasMeasurablePoints || !this.CanLoadModel3D;
            // Same rule mirrored for the model. If neither file type matches, both flags end up
            // true, so the accept button is never disabled by an empty initial selection.
            this.LoadModel3D = this.CanLoadModel3D && !hasModel3D || !this.CanLoadMeasurablePoints;
        }

        /// <summary>
        /// Gets a value indicating whether to show warning that the measurable points in the database are about to be overwritten.
        /// </summary>
        public bool ShowOverwriteMeasurablePointsWarning => this.hasMeasurablePoints && this.loadMeasurablePoints;

        /// <summary>
        /// Gets a value indicating whether to show warning that the 3D model in the database are about to be overwritten.
        /// </summary>
        public bool ShowOverwriteModel3DWarning => this.hasModel3D && this.loadModel3D;

        /// <summary>
        /// Gets a value indicating whether the measurable points can be loaded
        /// </summary>
        public bool CanLoadMeasurablePoints { get; }

        /// <summary>
        /// Gets a value indicating whether the 3D model can be loaded
        /// </summary>
        public bool CanLoadModel3D { get; }

        /// <summary>
        /// Gets or sets a value indicating whether to load the measurable points.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the measurable points should be loaded; otherwise, <c>false</c>.
        /// </value>
        public bool LoadMeasurablePoints
        {
            get { return this.loadMeasurablePoints; }

            set
            {
                this.loadMeasurablePoints = value;
                // The validity check runs before the change notifications; the warning property is
                // derived from this flag and must be raised alongside it.
                this.checkSelectionValidState();
                this.OnPropertyChanged(nameof(this.LoadMeasurablePoints));
                this.OnPropertyChanged(nameof(this.ShowOverwriteMeasurablePointsWarning));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to load the 3D model.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the 3D model should be loaded; otherwise, <c>false</c>.
        /// </value>
        public bool LoadModel3D
        {
            get { return this.loadModel3D; }

            set
            {
                this.loadModel3D = value;
                // Same ordering as LoadMeasurablePoints; ShowOverwriteModel3DWarning depends on
                // this flag.
                this.checkSelectionValidState();
                this.OnPropertyChanged(nameof(this.LoadModel3D));
                this.OnPropertyChanged(nameof(this.ShowOverwriteModel3DWarning));
            }
        }

        /// <summary>
        /// Gets all possible length units
        /// </summary>
        public IEnumerable<Unit> LengthUnits => this.lengthUnits;

        /// <summary>
        /// Gets a value indicating whether the unit usage can be disabled
        /// </summary>
        public bool CanDisableUnitUsage { get; }

        /// <summary>
        /// Gets or sets a value indicating whether to use the unit
        /// </summary>
        public bool UseLengthUnit
        {
            get => this.useLengthUnit;

            set
            {
                this.useLengthUnit = value;
                this.OnPropertyChanged(nameof(this.UseLengthUnit));
            }
        }

        /// <summary>
        /// Gets or sets the input length unit
        /// </summary>
        public Unit InputLengthUnit
        {
            get => this.inputLengthUnit;

            set
            {
                this.inputLengthUnit = value;
                this.OnPropertyChanged(nameof(this.InputLengthUnit));
            }
        }

        /// <summary>
        /// Gets a value indicating whether structure name should be shown. This is true if multiple models are to be imported.
        /// </summary>
        public bool ShowStructureSelection { get; }

        /// <summary>
        /// Gets all imported structure names if multiple structures have been imported.
        /// </summary>
        public IEnumerable<string> StructureNames { get; }

        /// <summary>
        /// Gets or sets the selected structure name. Index in <see cref="StructureNames"/> collection.
        /// </summary>
        public int StructureIndex
        {
            get => this.structureIndex;

            set
            {
                this.structureIndex = value;
                this.OnPropertyChanged(nameof(this.StructureIndex));
            }
        }

        /// <inheritdoc/>
        public void DialogOpened(IDialogInteraction dialogInteraction)
        {
            this.dialogHandler = dialogInteraction;
            // The setters ran in the constructor before any handler existed, so the initial
            // selection is applied to the accept button here.
            this.checkSelectionValidState();
        }

        /// <inheritdoc/>
        public void DialogClosed()
        {
            // nothing to do.
        }

        /// <summary>
        /// Accept stays enabled only while at least one of the two loads is selected. Before
        /// DialogOpened the handler is null and the call is skipped, which is why DialogOpened
        /// repeats the check.
        /// </summary>
        private void checkSelectionValidState()
        {
            this.dialogHandler?.SetAcceptEnabled(this.loadModel3D || this.loadMeasurablePoints);
        }
    }
}

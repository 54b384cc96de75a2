/*
 * Hosts the model import dialog: it starts file imports and optional point reductions, receives
 * their results, and turns them into the 3D view, visibility trees, counters and the Accept button
 * state. ImportManager and ReductionManager run the work, and the results come back on the
 * dispatcher through observables subscribed in the constructor. The set* handlers store each
 * result, rebuild visibility wiring and graphic data sources, raise property changes, re-evaluate
 * Accept and hide the overlay. A single cancellation token is shared by imports and reductions and
 * is cancelled when the dialog closes. ThreeDModel shows the reduced model whenever one exists and
 * otherwise the original.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using NorleZo.ApplicationFramework.Commands;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Miscellaneous;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Models;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Properties;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.ThreeDModel;
using NorleZo.ThreeDModel.SDK;
using NorleZo.ThreeDModel.SDK.UI;
using NorleZo.ThreeDModel.UI;
using NorleZo.UI;
using NorleZo.UI.Framework.Infrastructure;
using log4net;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.ViewModels
{
	using ThreeDModel = NorleZo.ThreeDModel.ThreeDModel;

	/// <summary>
	/// This is the root ViewModel for the model import dialog. It's responsiblity 
	/// is to identify the desired model input file source, import the model and report in case of failures.
	/// </summary>
	public sealed class ImportDialogViewModel : ViewModelBase, IDialogDataContext
	{
		/// <summary>
		/// Reduction is offered only above this many points, and updateComplexityViewModels uses it
		/// as the floor for the reduced point count.
		/// </summary>
		private const int MinNumberOfPointsRequiredForReduction = 1000;
		/// <summary>
		/// Above this point count, a large-model warning goes to the user log.
		/// </summary>
		private const int CriticalModelSize = 10000;

		private static readonly ILog userLogger = LogManager.GetLogger(MeasurementPointLibrary_Module_Strings.Label_UserLogger_ModelImport);
		private static readonly ILog logger = LogManager.GetLogger(typeof (ImportDialogViewModel));
		/// <summary>
		/// Complexity levels in descending order, compared as percentages in
		/// updateComplexityViewModels; choosing 100 resets the reduction.
		/// </summary>
		private static readonly List<int> complexityLevels = new List<int> { 100, 90, 80, 70, 60, 50, 40, 30, 20, 10, 5, 1 };

		private IDialogInteraction dialogButtonSvc;
		/// <summary>
		/// Created once and never replaced, so after DialogClosed cancels it, later imports or
		/// reductions receive an already cancelled token.
		/// </summary>
		private readonly CancellationTokenSource cancelTokenSource;
		private readonly IProgressReporting progressReporting;

		private readonly IDisposable subscriptions;
		private IDisposable visibilitySubscriptionThreeDModel;
		private IDisposable visibilitySubscriptionSkeleton;

		private readonly ThreeDGraphic threeDGraphic;
		private VisibilityTreeViewModel visibilityTreeViewModelThreeD;
		private readonly List<ComplexityLevelViewModel> modelComplexityLevelViewModels;
		private readonly VisibilityManagerViewModel visibilityManagerViewModel;

		private ThreeDModel originalThreeDModel;
		private ThreeDModel reducedThreeDModel;
		private readonly ThreeDModelConfig modelConfig;
		/// <summary>
		/// Maps each structure ID of the original model to its point count, so
		/// NumberPointsVisibleOrig can report original counts while a reduced model is shown.
		/// </summary>
		private readonly Dictionary<int, int> originalNumberOfPointsStorage;

		private readonly ThreeDSkeletonConfig skeletonConfig;
		private readonly List<MeasurablePoint> measPointsWithoutPosition;

		private readonly ImportManager importManager;
		private readonly ReductionManager reductionManager;

		private readonly Subject<Unit> importFailed = new Subject<Unit>();
		public IObservable<Unit> ImportFailedObservable => importFailed.AsObservable();

		public ImportDialogViewModel( Func<IProgressReporting> createProgress )
		{
			cancelTokenSource = new CancellationTokenSource( );

			progressReporting = createProgress( );

			this.importManager = new ImportManager( );
			this.reductionManager = new ReductionManager( );

			threeDGraphic = new ThreeDGraphic( );
			ThreeDGraphicViewModel = new ThreeDGraphicViewModel( threeDGraphic, true );

			visibilityManagerViewModel = ThreeDGraphicViewModel.ContextMenuViewModel.VisibilityManagerViewModel;
			modelConfig = ThreeDModelConfig.Default;
			skeletonConfig = ThreeDSkeletonConfig.Default;
			originalNumberOfPointsStorage = new Dictionary<int, int>();

			modelComplexityLevelViewModels = new List<ComplexityLevelViewModel>( complexityLevels.Count );
			complexityLevels.ForEach( level =>
				{
					// At first only levels of 10 and above can be chosen;
					// updateComplexityViewModels sets the real set once a model is loaded.
					modelComplexityLevelViewModels.Add( new ComplexityLevelViewModel( level, level >= 10 ) );
				} );

			// Runs the setter with level 100, which resets the reduction; reduceThreeDModel
			// returns at once because no original model exists yet.
			SelectedComplexityLevel = modelComplexityLevelViewModels.First( );
			measPointsWithoutPosition = new List<MeasurablePoint>( );
			
			OpenExcelCommand = new RelayCommand( openExcel );
			RefreshCommand = new RelayCommand( importManager.ReadExcelFile, () => SourceIsExcel ); 

            var disposables = new CompositeDisposable();
			disposables.Add(importManager.OriginalThreeDModelObservable.ObserveOnDispatcher().Subscribe(setOrigThreeDModel));
            disposables.Add(importManager.SkeletonObservable.ObserveOnDispatcher().Subscribe(setSkeleton));
			disposables.Add(importManager.MeasPointsWithoutPositionObservable.ObserveOnDispatcher().Subscribe(setMeasPointsWithoutPosition));

			// The first value from the reduction observable is skipped, so only later pushes reach
			// setReducedThreeDModel.
			disposables.Add( reductionManager.ReducedThreeDModelObservable.Skip(1).ObserveOnDispatcher().Subscribe( setReducedThreeDModel ) );

			subscriptions = disposables;
		}

		protected override void OnDispose( )
		{
			// Subscriptions are disposed first, so no result handler runs while the remaining
			// objects are torn down.
			subscriptions.Dispose( );
			cancelTokenSource.Dispose( );
			visibilitySubscriptionThreeDModel?.Dispose( );
			visibilitySubscriptionSkeleton?.Dispose( );
			visibilityTreeViewModelThreeD?.Dispose( );

			importManager.Dispose( );

			base.OnDispose( );
		}

		/// <summary>
		/// Called when the dialog is opened.
		/// </summary>
		/// <param name="dialogInteraction">The dialog interaction helper.</param>
		public void DialogOpened( IDialogInteraction dialogInteraction )
		{
			dialogButtonSvc = dialogInteraction;

			// Accept stays disabled until a handler finds something importable through
			// manageCanAccept.
			dialogButtonSvc.SetAcceptEnabled( false );
		}

		/// <summary>
		/// Called when the dialog is closed.
		/// </summary>
		public void DialogClosed( )
		{
			// Cancels any import or reduction still awaiting, which the catch blocks log as a user
			// cancellation.
			cancelTokenSource.Cancel( );
		}

		#region Properties

		/// <summary>
		/// Opens the imported Excel file.
		/// </summary>
		public RelayCommand OpenExcelCommand { get; }

		public RelayCommand RefreshCommand { get; }

		/// <summary>
		/// Counts the points in the visible structures of the displayed model, which is the reduced
		/// one when it exists; 0 without a model.
		/// </summary>
		public int NumberPointsVisible => ThreeDModel?.RootItem
																										.GetVisibleModelStructures( )
																										.SelectMany( structure => structure.ModelPoints )
																										.Count( ) ?? 0;

		/// <summary>
		/// Sums the original point counts of the structures that are visible in the displayed
		/// model.
		/// </summary>
		public int NumberPointsVisibleOrig
		{
			get
			{
				if (visibilityTreeViewModelThreeD == null)
				{
					return 0;
				}

				// Without a reduced model the displayed model is the original, so its own points
				// are counted.
				if (reducedThreeDModel == null)
				{
					return ThreeDModel.RootItem.GetVisibleModelStructures().Sum(modelStructure => modelStructure.ModelPoints.Count());
				}
				
                var modelStructureIds = ThreeDModel.RootItem.GetVisibleModelStructures().Select(structure => structure.ID);

			    var count = 0;
				if (reductionManager.ReducedStructuresIdWrapper == null)
				{
					return count;
				}

				foreach (var id in modelStructureIds)
                {
					// Maps a reduced structure ID back to its original ID; both lookups throw if a
					// visible ID has no entry.
					var revisedStructureId = reductionManager.ReducedStructuresIdWrapper[id];
					count += originalNumberOfPointsStorage[revisedStructureId];
                }

				return count;
			}
		}

		public int NumberModelStructures => ThreeDModel?.RootItem.GetModelStructureItems( ).Count( ) ?? 0;

		public int NumberModelStructuresVisible => ThreeDModel?.RootItem.GetVisibleModelStructures( ).Count( ) ?? 0;

		public int NumberIncludedMeasPoints
		{
			get
			{
				// Points without a position are always counted, and skeleton points only when
				// their group is visible in the visibility manager.
				int numberIncludedMeasPoints = measPointsWithoutPosition.Count;
				if ( Skeleton != null )
					numberIncludedMeasPoints += Skeleton.MeasurablePoints.Count(
						mp => visibilityManagerViewModel.VisibleGroups.Contains( mp.Group() ) );

				return numberIncludedMeasPoints;
			}
		}

		public string ItemTreeTitle => $"{MeasurementPointLibrary_Module_Strings.Title_ModelImport_ModelTreeExpander}  {NumberModelStructuresVisible} / {NumberModelStructures}";

		public bool SourceIsExcel => importManager.ModelImportFileType == ModelImportFileType.Excel;

		/// <summary>
		/// Reduction needs a non-Excel source and an original model with more than
		/// MinNumberOfPointsRequiredForReduction points.
		/// </summary>
		public bool ReductionEnabled =>(
          importManager.ModelImportFileType != ModelImportFileType.Excel
					&& originalThreeDModel != null
					&& originalThreeDModel.RootItem.GetModelPoints( ).Count( ) > MinNumberOfPointsRequiredForReduction);

		public bool ShowOverlay { get; private set; }

		public bool HasReducedModel => reducedThreeDModel != null;

		public string CurrentFileName => Path.GetFileName( CurrentFilePath );

		public string CurrentFilePath => importManager.FilePath ?? string.Empty;

		public ThreeDModel ThreeDModel => reducedThreeDModel == null ? originalThreeDModel : reducedThreeDModel;

		public ThreeDSkeleton Skeleton { get; private set; }

		public IEnumerable<MeasurablePoint> MeasPointsWithoutPosition => measPointsWithoutPosition;

		public VisibilityItemBase TreeRootItem { get; private set; }

		/// <summary>
		/// Gets the 3D graphics view model.
		/// </summary>
		public ThreeDGraphicViewModel ThreeDGraphicViewModel { get; }

		public IEnumerable<ComplexityLevelViewModel> ComplexityLevels => modelComplexityLevelViewModels;

		public ComplexityLevelViewModel SelectedComplexityLevel
		{
			// Throws if the manager's TargetComplexityLevel is not one of complexityLevels, so the
			// setter must only receive items from this list.
			get => modelComplexityLevelViewModels.First( vm => vm.ComplexityLevel == reductionManager.TargetComplexityLevel );

		    set
			{
				reductionManager.TargetComplexityLevel = value.ComplexityLevel;
				// Level 100 means the full model, so the reduction state is cleared before
				// reduceThreeDModel runs.
				if ( value.ComplexityLevel == 100 )
					reductionManager.ResetReduction( );

				// Starts a reduction at the new target level; it returns at once when
				// ReductionEnabled is false.
				reduceThreeDModel( );

				OnPropertyChanged( nameof( SelectedComplexityLevel ) );
			}
		}

		#endregion

		#region ImportDialog Commands

		/// <summary>
		/// Returns before the import finishes, and results arrive through the import manager's
		/// observables.
		/// </summary>
		public void Import( string filePath, bool loadMeasurablePoints, NorleZo.Quantities.Unit inputUnit, int structureIndex ) => importThreeDModel(filePath, loadMeasurablePoints, inputUnit, structureIndex);

		private void setCanAccept( bool canAccept ) => dialogButtonSvc?.SetAcceptEnabled( canAccept );

		private void manageCanAccept( )
		{
			// Accept is enabled when at least one model structure is visible, a skeleton point
			// lies in a visible group, or any point without a position exists; otherwise it is
			// disabled.
			if (ThreeDModel == null 
					&& Skeleton == null 
					&& NumberIncludedMeasPoints == 0 )
				setCanAccept( false );
			else if ( ThreeDModel != null && ThreeDModel.RootItem.GetVisibleModelStructures( ).Any( )
						|| Skeleton != null && Skeleton.MeasurablePoints.Any( 
								mp => visibilityManagerViewModel.VisibleGroups.Contains( mp.Group() ) )
						|| measPointsWithoutPosition.Any( ) )
				setCanAccept( true );
			else
				setCanAccept( false );
		}

		/// <summary>
		/// async void, so every exception must be caught here; on success the overlay is hidden by
		/// the result handlers rather than by this method.
		/// </summary>
		private async void importThreeDModel(string filePath, bool loadMeasurablePoints, NorleZo.Quantities.Unit inputUnit, int structureIndex)
		{
			if (string.IsNullOrWhiteSpace(filePath))
            {
			    return;
			}

			startProgressReportingAndOverlay( );

			try
			{
				// FileNotFoundException and FileLoadException are caught before the general
				// Exception block, so each keeps its own log message.
				await this.importManager.ImportThreeDModel( filePath, loadMeasurablePoints, inputUnit, structureIndex, this.cancelTokenSource.Token) ;
			}
			catch (FileNotFoundException ex)
			{
				userLogger.Error(string.Format(MeasurementPointLibrary_Module_Strings.Descr_UserLogger_ModelImport_FileNotFound, filePath));
				logger.Error( $"ImportFailed: {ex.Message}"  );
				// Failures push importFailed so subscribers can react, while cancellation below
				// pushes nothing.
				this.importFailed.OnNext( Unit.Default ) ;
				stopProgressReportingAndOverlay( );
			}
			catch ( OperationCanceledException )
			{
				logger.Info( "Importing Model canceled by User." );
				stopProgressReportingAndOverlay( );
			}
			catch ( ImportManager.ExcelImportFailedException ex )
			{
				userLogger.Error(MeasurementPointLibrary_Module_Strings.Descr_UserLogger_ModelImport_ImportModelFailed);
				logger.Error( $"ImportFailed: {ex.Message} ", ex );
				this.importFailed.OnNext( Unit.Default ) ;
				stopProgressReportingAndOverlay( );
			}
			catch ( FileLoadException ex )
			{
				userLogger.Error(MeasurementPointLibrary_Module_Strings.Descr_UserLogger_ModelImport_ImportModelFailed);
				logger.Error( $"ImportFailed:{ex.Message}", ex.InnerException );
				this.importFailed.OnNext( Unit.Default ) ;
				stopProgressReportingAndOverlay( );
			}
			catch ( ImportManager.InvalidFileTypeException ex )
			{
				userLogger.Error(MeasurementPointLibrary_Module_Strings.Descr_UserLogger_ModelImport_ImportModelFailed);
				logger.Info( $"ImportFailed: {ex.Message}" );
				this.importFailed.OnNext( Unit.Default ) ;
				stopProgressReportingAndOverlay( );
			}
			catch ( Exception ex )
			{
				userLogger.Error(MeasurementPointLibrary_Module_Strings.Descr_UserLogger_ModelImport_ImportModelFailed);
				logger.Info( "ImportFailed: Unspecified Exception", ex );
				this.importFailed.OnNext( Unit.Default ) ;
				stopProgressReportingAndOverlay( );
			}
		}

		/// <summary>
		/// async void like the import; the reduced model arrives through
		/// ReducedThreeDModelObservable, and setReducedThreeDModel then hides the overlay.
		/// </summary>
		private async void reduceThreeDModel( )
		{
			if ( !ReductionEnabled )
			{
				return;
			}

			startProgressReportingAndOverlay();

			try
			{
				await this.reductionManager.Reduce( this.cancelTokenSource.Token ) ;
			}
			catch ( OperationCanceledException )
			{
				logger.Info( "ImportDialog canceled by User." );
				stopProgressReportingAndOverlay( );
			}
			catch ( Exception ex )
			{
				userLogger.Error( MeasurementPointLibrary_Module_Strings.Descr_UserLogger_ModelImport_ResampleFailed);
				logger.Error( $"Reduction Failed: {ex.Message}" );
				// After a failed reduction the manager's reduction state is reset.
				reductionManager.ResetReduction( );
				stopProgressReportingAndOverlay( );
			}
		}

		private void openExcel( )
		{
			if ( importManager.ModelImportFileType == ModelImportFileType.Excel )
				Process.Start( new ProcessStartInfo( importManager.FilePath ) { UseShellExecute = true } );
		}
		#endregion

		#region private Methods

		private void setOrigThreeDModel( ThreeDModel model  )
		{
			originalThreeDModel = model;

			// Counts are rebuilt for each new model, so IDs from an earlier model never remain; a
			// null model leaves the map empty.
			originalNumberOfPointsStorage.Clear();
			if (model != null)
			{
				foreach (var modelStructure in model.RootItem.GetModelStructures())
				{
					originalNumberOfPointsStorage.Add(modelStructure.ID, modelStructure.ModelPoints.Count());
				}
			}

			// The visibility tree and data sources are rebuilt before the complexity levels are
			// reset, because resetting the level can start a reduction.
			connectVisibilityViewModelThreeD( );

			updateModelThreeDGraphicDataSources( );

			updateComplexityViewModels( );

			// The reduction manager is handed the new original model after the complexity levels
			// have been reset.
			reductionManager.SetOriginalModel( originalThreeDModel );

			OnPropertyChanged( nameof( NumberPointsVisible ) );
			OnPropertyChanged( nameof( NumberPointsVisibleOrig ) );
			OnPropertyChanged( nameof( NumberModelStructuresVisible ) );
			OnPropertyChanged( nameof( NumberModelStructures ) );
			OnPropertyChanged( nameof( ThreeDModel ) );
			OnPropertyChanged( nameof( ReductionEnabled ) );

			manageCanAccept( );

			stopProgressReportingAndOverlay( );
		}

		private void setReducedThreeDModel( ThreeDModel model  )
		{ 
			// Setting the reduced model makes ThreeDModel return it, so the visibility tree and
			// graphic data sources are rebuilt on it.
			reducedThreeDModel = model;

			connectVisibilityViewModelThreeD( );

			updateModelThreeDGraphicDataSources( );

			OnPropertyChanged( nameof( NumberPointsVisible ) );
			OnPropertyChanged( nameof( NumberPointsVisibleOrig ) );
			OnPropertyChanged( nameof( NumberModelStructuresVisible ) );
			OnPropertyChanged( nameof( NumberModelStructures ) );
			OnPropertyChanged( nameof( HasReducedModel ) );
			OnPropertyChanged( nameof( ThreeDModel ) );
			OnPropertyChanged( nameof( ItemTreeTitle ) );

			manageCanAccept( );

			stopProgressReportingAndOverlay( );
		}

		private void setSkeleton(ThreeDSkeleton skeleton )
		{
			Skeleton = skeleton;
			
			connectVisibilityViewModelSkeleton( );

			// For a non-Excel source the room manager is reset before the skeleton is set as a
			// data source.
			if (importManager.ModelImportFileType != ModelImportFileType.Excel)
			{
				threeDGraphic.RoomManager.Reset( true, true, true );
			}

			// The skeleton is shown as the regular measurement data source with the default
			// skeleton config.
			threeDGraphic.DataSources.Set( ThreeDDataSourceType.RegularMeasurement, Skeleton, skeletonConfig );

			OnPropertyChanged( nameof( Skeleton ) );
			OnPropertyChanged( nameof( NumberIncludedMeasPoints ) );

			manageCanAccept( );

			// The skeleton may add groups to the visibility manager, so the tree root is chosen
			// again.
			updateVisibilityTree( );

			stopProgressReportingAndOverlay( );
		}

		private void setMeasPointsWithoutPosition(IEnumerable<MeasurablePoint> measPoints)
		{
			// The list is replaced rather than merged, and a null result leaves it empty.
			measPointsWithoutPosition.Clear( );
			if (measPoints != null)
			{
				measPointsWithoutPosition.AddRange( measPoints );
			}

			OnPropertyChanged( nameof( NumberIncludedMeasPoints ) );

			manageCanAccept( );

			stopProgressReportingAndOverlay( );
		}

		private void connectVisibilityViewModelThreeD( )
		{
			// The old subscription and tree are disposed first, so only one tree observes
			// visibility at a time.
			visibilitySubscriptionThreeDModel?.Dispose( );
			visibilitySubscriptionThreeDModel = null;

			visibilityTreeViewModelThreeD?.Dispose( );
			visibilityTreeViewModelThreeD = null;

			if (ThreeDModel != null)
			{
				// The tree is built on the displayed model, reduced or original, so its visibility
				// changes update the counters shown for that model.
				visibilityTreeViewModelThreeD = new VisibilityTreeViewModel( ThreeDModel.RootItem );

				visibilitySubscriptionThreeDModel = visibilityTreeViewModelThreeD.VisibilityObservable.ObserveOnDispatcher( ).Subscribe( _ =>
				{
					manageCanAccept( );

					OnPropertyChanged( nameof( NumberPointsVisible ) );
					OnPropertyChanged( nameof( NumberPointsVisibleOrig ) );
					OnPropertyChanged( nameof( NumberModelStructuresVisible ) );
					OnPropertyChanged( nameof( ItemTreeTitle ) );
				} );
			}
		}

		private void connectVisibilityViewModelSkeleton( )
		{
			visibilitySubscriptionSkeleton?.Dispose( );
			visibilitySubscriptionSkeleton = null;

			if ( Skeleton != null )
			{
				// Group visibility changes in the visibility manager change which skeleton points
				// count as included and whether Accept is enabled.
				visibilitySubscriptionSkeleton = ThreeDGraphicViewModel.ContextMenuViewModel.VisibilityManagerViewModel.VisibilityObservable.ObserveOnDispatcher( ).Subscribe( _ =>
				{
					manageCanAccept( );
					OnPropertyChanged( nameof( NumberIncludedMeasPoints ) );
				} );
			}
		}


		private void updateModelThreeDGraphicDataSources( )
		{
			// Same non-Excel room reset as in setSkeleton, run whenever the displayed model
			// changes.
			if (importManager.ModelImportFileType != ModelImportFileType.Excel)
			{
				threeDGraphic.RoomManager.Reset( true, true, true );
			}

			// The config is adjusted to the current model before it is passed with the model to
			// the graphic.
			this.modelConfig.SetAppropriateConfig( this.ThreeDModel );
			this.threeDGraphic.DataSources.Set( ThreeDDataSourceType.ThreeDModel, this.ThreeDModel, this.modelConfig );

			updateVisibilityTree( );
		}

		private void updateVisibilityTree( )
		{
			// Model groups take priority over user-defined groups; with neither, the tree has no
			// root.
			if ( visibilityManagerViewModel.HasModelGroups )
				TreeRootItem = visibilityManagerViewModel.ModelGroupsRootItem;
			else if ( visibilityManagerViewModel.HasUserDefinedGroups )
				TreeRootItem = visibilityManagerViewModel.UserDefinedGroupsRootItem;
			else
				TreeRootItem = null;

			OnPropertyChanged( nameof( TreeRootItem ) );
		}

		private void updateComplexityViewModels()
		{
			if (originalThreeDModel == null)
			{
				return;
			}

			int numberPoints = originalThreeDModel.RootItem.GetModelPoints( ).Count( );

			if ( numberPoints > CriticalModelSize)
			{
				userLogger.Warn( string.Format( MeasurementPointLibrary_Module_Strings.Descr_UserLogger_ModelImport_LargeModel, CriticalModelSize ) );
			}

			// This is the share of points that must remain after reduction; for example, 5000
			// points give 1000 / 5000 = 0.2.
			double ptsAvailableForReduction =
					(MinNumberOfPointsRequiredForReduction / (double) numberPoints);

			this.modelComplexityLevelViewModels.ForEach( vm => vm.Enabled = false );

			// With a ratio of 1 or more (at most 1000 points) every level stays disabled. For 5000
			// points, levels 100 through 20 pass the test against 20, and 10 is enabled by the
			// else branch before the loop stops.
			if ( ptsAvailableForReduction < 1 )
			{
				foreach ( var complexityLevelViewModel in modelComplexityLevelViewModels )
				{
					if (complexityLevelViewModel.ComplexityLevel >= ptsAvailableForReduction * 100)
					{
						complexityLevelViewModel.Enabled = true;
					}
					else
					{
						complexityLevelViewModel.Enabled = true;
						break;
					}
				}
			}

			// Goes back to level 100, which resets any reduction from the previous model.
			SelectedComplexityLevel = modelComplexityLevelViewModels.First( );
		}

		private void startProgressReportingAndOverlay( )
		{
			progressReporting.ReportProgress( string.Empty );
			// The progress mode is indeterminate because neither import nor reduction reports a
			// percentage here.
			progressReporting.SetProgressMode( ProgressMode.Indeterminate );

			ShowOverlay = true;
			// ShowOverlay has only a private setter, so the change is raised by hand.
			OnPropertyChanged( nameof(ShowOverlay) );
		}

		private void stopProgressReportingAndOverlay( )
		{
			// Called from each result handler and from each catch block, so the overlay can be
			// hidden more than once per operation.
			progressReporting.SetProgressMode( ProgressMode.Completed );

			ShowOverlay = false;
			OnPropertyChanged( nameof( ShowOverlay ) );
		}
		#endregion

	}
}

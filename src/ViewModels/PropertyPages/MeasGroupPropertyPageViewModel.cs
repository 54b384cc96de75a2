/*
 * Combines two list view models, one for user-defined groups and one for model groups, into one
 * property page. Both are built on the same MeasGroupManager, and the page disposes both before
 * running the base cleanup.
 */
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Models;
using NorleZo.UI.Framework.Infrastructure;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.ViewModels.PropertyPages
{
  public class MeasGroupPropertyPageViewModel : ViewModelBase
  {
    public MeasGroupPropertyPageViewModel(MeasGroupManager groupManager)
    {
      UserDefinedGroupListViewModel = new UserDefinedGroupListViewModel(groupManager: groupManager);
      ModelGroupListViewModel = new ModelGroupListViewModel(groupManager: groupManager);
    }

    protected override void OnDispose()
    {
      UserDefinedGroupListViewModel.Dispose();
      ModelGroupListViewModel.Dispose();
      base.OnDispose();
    }

    public UserDefinedGroupListViewModel UserDefinedGroupListViewModel { get; }

    public ModelGroupListViewModel ModelGroupListViewModel { get; }
  }
}

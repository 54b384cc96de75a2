/*
 * Wraps one complexity level for binding, with an enabled flag whose setter also re-raises
 * ToolTip, so the tooltip built in the constructor shows only while the level is disabled.
 */
using System.Windows.Controls;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Properties;
using NorleZo.UI.Framework.Infrastructure;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.ViewModels
{
	public class ComplexityLevelViewModel : ViewModelBase
	{
		private ToolTip toolTip;
		private bool enabled;

		public int ComplexityLevel { get; }

		public bool Enabled
		{
			get => this.enabled;
			set
			{
				this.enabled = value;
				this.OnPropertyChanged(nameof(Enabled));
				// ToolTip is derived from Enabled, so a binding would keep a stale tooltip without
				// this second notification.
				this.OnPropertyChanged(nameof(ToolTip));
			}
		}
		public ToolTip? ToolTip => this.Enabled ? null : this.toolTip;

		public ComplexityLevelViewModel(int complexityLevel, bool enabled)
		{
			this.ComplexityLevel = complexityLevel;
			this.enabled = enabled;
			this.toolTip = new ToolTip { Content = MeasurementPointLibrary_Module_Strings.Descr_ToolTip_ResamplingFactorDisabled };
		}
	}
}

// Stand-in for the host's wrapped WPF controls (NorleZo.UI.Framework.WrappedControls); not the
// real library: a plain colour picker with the members this module uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NorleZo.UI.Framework.WrappedControls
{
    /// <summary>
    /// A drop-down list of named colours bound to SelectedColor.
    /// </summary>
    public class ColorPicker : ComboBox
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            nameof(SelectedColor), typeof(Color), typeof(ColorPicker),
            new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public ColorPicker()
        {
            foreach (var property in typeof(Colors).GetProperties())
            {
                Items.Add(new ComboBoxItem { Content = property.Name, Tag = property.GetValue(null), Background = new SolidColorBrush((Color)property.GetValue(null)) });
            }

            SelectionChanged += (_, _) =>
            {
                if (SelectedItem is ComboBoxItem item)
                {
                    SelectedColor = (Color)item.Tag;
                }
            };
        }

        public Color SelectedColor
        {
            get => (Color)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }
    }
}

namespace NorleZo.UI.Framework.WrappedControls.Picker
{
    internal static class NamespacePlaceholder
    {
    }
}

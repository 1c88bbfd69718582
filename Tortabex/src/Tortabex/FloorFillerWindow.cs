using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace Tortabex
{
    /// <summary>
    /// Asks for the Floor Filler's tile: floor type, width and height and spacing in metres, and the
    /// rotation of the grid in degrees.
    /// </summary>
    public class FloorFillerWindow : Window
    {
        private readonly ComboBox _type = new() { DisplayMemberPath = nameof(FloorType.Name), Margin = new Thickness(0, 0, 0, 8) };
        private readonly TextBox _width = Field("0.6"), _height = Field("0.6"), _spacing = Field("0"), _angle = Field("0");

        public FloorFillerWindow(List<FloorType> floorTypes)
        {
            Title = "Floor Filler";
            Width = 320;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            _type.ItemsSource = floorTypes;
            _type.SelectedIndex = 0;

            var ok = new Button { Content = "OK", IsDefault = true, Width = 80, Margin = new Thickness(0, 0, 8, 0) };
            ok.Click += (_, _) => DialogResult = true;
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            buttons.Children.Add(ok);
            buttons.Children.Add(new Button { Content = "Cancel", IsCancel = true, Width = 80 });

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = "Floor type" });
            panel.Children.Add(_type);
            foreach (var (label, box) in new[] { ("Tile width (m)", _width), ("Tile height (m)", _height), ("Spacing (m)", _spacing), ("Rotation (°)", _angle) })
            {
                panel.Children.Add(new TextBlock { Text = label });
                panel.Children.Add(box);
            }
            panel.Children.Add(buttons);
            Content = panel;
        }

        public FloorType SelectedFloorType => _type.SelectedItem as FloorType;
        public double TileWidth => Number(_width);
        public double TileHeight => Number(_height);
        public double Spacing => Number(_spacing);
        public double RotationAngle => Number(_angle);

        private static TextBox Field(string text) => new() { Text = text, Margin = new Thickness(0, 0, 0, 8) };

        // Text that is not a number reads as NaN, which the tile layout refuses as not finite.
        private static double Number(TextBox box) =>
            double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) ? value : double.NaN;
    }
}

/*
 * Builds the visual row for one drive entry in a settings list and holds a converter that picks a
 * credential-removal label. The row binds to its DataContext's IsSelected, HealthState,
 * DisplayName and StatusText, and sends taps to cbUnasDrive_Click. The check box only displays
 * selection, so pointer input goes to the surrounding Border.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

using Identity.Net;

namespace MELRAVAN.Avalonia.View.UserControls
{
    public partial class SettingBox : UserControl
    {
        // Builds a selectable drive row: health indicator, drive name and an optional secondary label.
        private Control BuildUnasDriveRow()
        {
            var row = new Border();
            row.Classes.Add("row");
            row.Classes.Add("nested");
            // Registering for both Direct and Bubble lets taps on the dot, name or detail text
            // bubble up to this one handler. Taps already marked handled are skipped.
            row.AddHandler(InputElement.TappedEvent, cbUnasDrive_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

            var checkBox = new CheckBox();
            row.Child = checkBox;
            checkBox.Classes.Add("submenu-row");
            // OneWay means the box never writes back, so the check mark always mirrors IsSelected.
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.OneWay });
            // Without this, clicking would toggle the box locally and swallow the tap before the
            // row handler sees it.
            checkBox.IsHitTestVisible = false;

            // The dot and detail columns size to content, while the star column gives the name all
            // remaining width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto),
                },
            };
            checkBox.Content = grid;

            var healthDot = new Ellipse();
            grid.Children.Add(healthDot);
            Grid.SetColumn(healthDot, 0);
            healthDot.Width = 8;
            healthDot.Height = 8;
            healthDot.Margin = new Thickness(0, 0, 8, 0);
            healthDot.VerticalAlignment = VerticalAlignment.Center;
            healthDot.Bind(Shape.FillProperty, new Binding("HealthState") { Converter = UnasSmbBoxConverters.HealthStateToBrush });

            var nameText = new TextBlock();
            grid.Children.Add(nameText);
            Grid.SetColumn(nameText, 1);
            nameText.Classes.Add("row-text");
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            nameText.VerticalAlignment = VerticalAlignment.Center;

            var detailText = new TextBlock();
            grid.Children.Add(detailText);
            Grid.SetColumn(detailText, 2);
            detailText.Classes.Add("row-text-inactive");
            detailText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            // Hidden controls take no layout space, so rows without a status show no empty label
            // or margin.
            detailText.Bind(Visual.IsVisibleProperty, new Binding("StatusText") { Converter = StringConverters.IsNotNullOrEmpty });
            detailText.VerticalAlignment = VerticalAlignment.Center;
            detailText.Margin = new Thickness(8, 0, 0, 0);

            // The bindings carry no Source, so they resolve against whatever DataContext the row
            // inherits once placed.
            return row;
        }
    }

    // A class that contains converters used for data bindings as their final parameter.
    internal static class SettingBoxConverters
    {
        // Sort of a forced function- determines which string label to isntantiate the RemoveCredentialLabel text object with.
        public static readonly IValueConverter RemoveCredentialLabel = new FuncValueConverter<bool, string>(
            isOrg => Resource.GetString(isOrg ? "setting.sign_out" : "setting.remove_credential") ?? string.Empty);
    }
}

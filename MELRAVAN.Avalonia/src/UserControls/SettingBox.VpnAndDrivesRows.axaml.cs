/*
 * Builds two settings-list rows in code rather than in markup: a VPN row, and a UNAS row followed
 * by its list of drive rows. Every value shown comes from bindings to the current DataContext:
 * Name, IsChecked, HealthState, Status and Drives. The UNAS row sends taps to cbUnasParent_Click,
 * and it creates one row per drive through BuildUnasDriveRow.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using MELRAVAN.ViewModel;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace MELRAVAN.Avalonia.View.UserControls
{
    public partial class SettingBox : UserControl
    {
        /// <summary>
        /// Returns a three-column grid: a checkmark slot, a name that stretches to fill the space,
        /// and an auto-width protocol label on the right.
        /// </summary>
        private Control BuildVpnRow()
        {
            var grid = new Grid();

            var signColumn = new ColumnDefinition();
            // If the resource is missing, or is neither a GridLength nor a double, the sign column
            // keeps its default width.
            if (this.TryFindResource("menu_row_sign_slot", out var slot))
            {
                // Accepting both types lets the slot resource be declared either way; a plain
                // double becomes a fixed pixel width.
                if (slot is GridLength slotLength)
                    signColumn.Width = slotLength;
                else if (slot is double slotWidth)
                    signColumn.Width = new GridLength(slotWidth);
            }
            grid.ColumnDefinitions.Add(signColumn);
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // No stroke brush is set here, so the checkmark's colour depends on a style that
            // matches the vpn-check class.
            var check = new ShapePath
            {
                Width = 9,
                Height = 9,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                StrokeThickness = 1.4,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Opacity = 0.9,
                Data = Geometry.Parse("M1,4.5 L3.5,7 L8,2")
            };
            check.Classes.Add("vpn-check");
            Grid.SetColumn(check, 0);
            grid.Children.Add(check);

            var name = new TextBlock();
            name.Classes.Add("row-text");
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            Grid.SetColumn(name, 1);
            grid.Children.Add(name);

            var protocol = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right
            };
            protocol.Classes.Add("row-text-inactive");
            // A resource observable, rather than a one-time lookup, makes the label follow later
            // changes to the resource value.
            protocol.Bind(TextBlock.TextProperty, protocol.GetResourceObservable("setting.vpn.wireguard"));
            Grid.SetColumn(protocol, 2);
            grid.Children.Add(protocol);

            return grid;
        }

        /// <summary>
        /// Stacks a tappable header row above an ItemsControl that holds the drives, so the drives
        /// always appear under their parent.
        /// </summary>
        private Control BuildUnasRow()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Vertical
            };

            var row = new Border();
            row.Classes.Add("row");
            // Listening with both Direct and Bubble routing lets taps on the border itself, or on
            // anything inside it, reach the handler.
            row.AddHandler(InputElement.TappedEvent, cbUnasParent_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            panel.Children.Add(row);

            // With hit testing off, a click can't toggle the box directly; it passes through to
            // the border, and the tick changes only when the bound IsChecked value changes (the
            // binding is one-way).
            var checkBox = new CheckBox
            {
                IsHitTestVisible = false
            };
            checkBox.Classes.Add("submenu-row");
            checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.OneWay });
            row.Child = checkBox;

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            checkBox.Content = grid;

            var health = new Ellipse
            {
                Width = 8,
                Height = 8,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The dot's fill is worked out from HealthState by the shared converter.
            health.Bind(Shape.FillProperty, new Binding("HealthState") { Converter = UnasSmbBoxConverters.HealthStateToBrush });
            Grid.SetColumn(health, 0);
            grid.Children.Add(health);

            var name = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            name.Classes.Add("row-text");
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            Grid.SetColumn(name, 1);
            grid.Children.Add(name);

            var status = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            status.Classes.Add("row-text-inactive");
            status.Bind(TextBlock.TextProperty, new Binding("Status"));
            Grid.SetColumn(status, 2);
            grid.Children.Add(status);

            var drives = new ItemsControl();
            drives.Bind(ItemsControl.ItemsSourceProperty, new Binding("Drives"));
            // FuncDataTemplate<TrayUnasDriveRowVm> matches only items of that type, and it builds
            // a new control for each item it realises.
            drives.ItemTemplate = new FuncDataTemplate<TrayUnasDriveRowVm>((_, _) => BuildUnasDriveRow());
            panel.Children.Add(drives);

            return panel;
        }
    }
}

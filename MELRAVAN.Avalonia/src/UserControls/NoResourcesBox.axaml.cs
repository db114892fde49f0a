/*
 * A user control that loads its XAML markup when constructed and exposes one bindable boolean
 * styled property, IsUnasDevice, which defaults to false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MELRAVAN.Avalonia.View.UserControls
{
    public partial class NoResourcesBox : UserControl
    {
        /// <summary>
        /// Registering this as a styled property lets XAML bindings and styles set it.
        /// </summary>
        public static readonly StyledProperty<bool> IsUnasDeviceProperty =
            AvaloniaProperty.Register<NoResourcesBox, bool>(nameof(IsUnasDevice), false);

        public bool IsUnasDevice
        {
            get { return GetValue(IsUnasDeviceProperty); }
            set { SetValue(IsUnasDeviceProperty, value); }
        }
        public NoResourcesBox()
        {
            // Loads the matching XAML into this instance.
            AvaloniaXamlLoader.Load(this);
        }
    }
}

/*
 * Code-behind for a user control whose content is defined in markup.
 */
namespace MELRAVAN.Avalonia.View.UserControls.Common{ 
public partial class DotLoadingIndicator: global::Avalonia.Controls.UserControl
{
    public DotLoadingIndicator()
    {
        // Builds the markup content; without this call the control renders empty.
        InitializeComponent();
    }
}
}

/*
 * Code-behind for a user control whose constructor loads its markup-defined content through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace MELRAVAN.Avalonia.View.UserControls.Common;

public partial class ShimmerBorder : UserControl
{
    public ShimmerBorder()
        => this.InitializeComponent();
}

/*
 * Nests a private enum in the window class that names three tray corners, each with an explicit
 * integer value from zero to two.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Identity.Net;
using Product;
using MELRAVAN.Avalonia.View.UserControls;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View;

public partial class StdWindow : Window
{
    private enum TrayCorner
    {
        TopRight = 0,
        BottomRight = 1,
        BottomLeft = 2,
    }
}

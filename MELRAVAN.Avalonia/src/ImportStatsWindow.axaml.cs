using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.ConsoleConnection;
using System.Linq;

namespace MELRAVAN.Avalonia.View;

public partial class ImportStatsWindow : Window
{
    public ImportStatsWindow()
    {
        AvaloniaXamlLoader.Load(this);
        // Removing first keeps the handler from being attached twice if ReadData is already
        // subscribed on the shared ImportContext instance.
        ImportContext.Instance.OnImportCredStats -= ReadData;
        ImportContext.Instance.OnImportCredStats += ReadData;
        Closed += (_, _) =>
        {
            // ImportContext is a singleton, so without unsubscribing it would keep a closed window
            // alive and keep invoking it.
            ImportContext.Instance.OnImportCredStats -= ReadData;
        };
        ReadData();
    }

    private void ReadData()
    {
        // Posted to the UI thread because the event may be raised from another thread.
        Dispatcher.UIThread.Post(() =>
        {
            var itemsControl = this.FindControl<ItemsControl>("listStats");
            if (itemsControl != null)
            {
                // Reverse puts the newest statistics first.
                itemsControl.ItemsSource = ImportContext.Instance.ListImportCredStats
                    .Select(stat => stat.ToItem())
                    .Reverse()
                    .ToList();
            }
        });
    }

    private void OnHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The window has no system title bar, so dragging the header moves it.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}

/*
 * Runs the organisation-loading step of the welcome window. On load and on the retry button it
 * clears the view model's state, then starts the registry-domain sign-in if a domain is set, or
 * the email sign-in otherwise. Cancel signals the view model's token and shows the welcome page
 * again.
 */
using System.CodeDom.Compiler;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Identity.Net.Utils;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View.Pages;

public partial class OrgLoadingPage : UserControl
{
    public OrgLoadingPage()
    {
        InitializeComponent();
    }
    
    private void Page_Loaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not WelcomeWindowModel winModel)
        {
            return;
        }
        
        winModel.ResetProperties();
        // Gives the view model a way back to the first page; only the load handler sets it, and
        // retry reuses it.
        winModel.OnFallbackToWelcomePage = TurnToFirstPage;
        
        if (!winModel.RegistryOrgDomain.IsEmpty())
        {
            winModel.HandleRegistryOrgDomain();
        }
        else
        {
            winModel.HandleEmailSignIn();
        }
    }

    private void OnPositiveClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not WelcomeWindowModel winModel)
        {
            return;
        }
        
        winModel.ResetProperties();
        
        if (!winModel.RegistryOrgDomain.IsEmpty())
        {
            winModel.HandleRegistryOrgDomain();
        }
        else
        {
            winModel.HandleEmailSignIn();
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not WelcomeWindowModel winModel)
        {
            return;
        }
        
        winModel.CancelToken.Cancel();
        TurnToFirstPage();
    }
    
    /// <summary>
    /// Does nothing when the page is not hosted in a WelcomeWindow.
    /// </summary>
    private void TurnToFirstPage()
    {
        (TopLevel.GetTopLevel(this) as WelcomeWindow)?.ChangePage(new WelcomePage());
    }
}

/*
 * Shows a credential error screen whose title, message and two buttons depend on the error type
 * given to the constructor. The constructor stores the type, loads the markup, and then fills the
 * named controls: the text comes from the error handler, and a switch on the type sets button
 * visibility and labels. The click handlers read the same stored type. The negative button cancels
 * through the hosting window. The positive button launches an update, cancels, or returns to a
 * verification page built from the DataContext model.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MELRAVAN.ViewModel;
using Identity.Net;
using Identity.Net.Utils;
using MELRAVAN.Common.Error;

namespace MELRAVAN.Avalonia.View.Pages;

public partial class CredentialErrorPage : UserControl
{
    /// <summary>
    /// Set only by the constructors and read both when filling the controls and on a positive
    /// click, so the labels and the click actions stay in step.
    /// </summary>
    private CredentialErrorType _errorType;

    /// <summary>
    /// Loads the markup but never calls ApplyErrorState, so the text and buttons keep whatever the
    /// markup declares.
    /// </summary>
    public CredentialErrorPage()
    {
        InitializeComponent();
    }

    public CredentialErrorPage(CredentialErrorType errorType)
        : this(errorType, null)
    {
    }

    public CredentialErrorPage(CredentialErrorType errorType, IList<string>? pillItems)
    {
        // Must be assigned before ApplyErrorState runs, because that method switches on it.
        _errorType = errorType;
        // The controls must exist before ApplyErrorState looks them up by name.
        InitializeComponent();
        ApplyErrorState(pillItems);
    }

    private void ApplyErrorState(IList<string>? pillItems)
    {
        // Each lookup may return null if the name is absent from the markup, which is why every
        // use below is null-checked.
        var title = this.FindControl<TextBlock>("tbErrorTitle");
        var message = this.FindControl<TextBlock>("tbErrorMessage");
        var positive = this.FindControl<Button>("bdPositive");
        var negative = this.FindControl<Button>("bdNegative");
        var icPills = this.FindControl<ItemsControl>("icPills");

        bool isUnknown = false;
        var tips = ErrorHandler.GetErrorTipMessage(_errorType);

        // When the handler gives neither a title nor a message, a generic load-failed title and
        // network-error message are shown instead, and isUnknown lets the default case offer a
        // retry.
        if (tips.Item1.IsEmpty() && tips.Item2.IsEmpty())
        {
            isUnknown = true;
            tips = new System.Tuple<string, string>(
                Resource.GetString("error.credential.title.load_failed") ?? string.Empty,
                Resource.GetString("error.network_error") ?? string.Empty);
        }

        if (title != null)
            title.Text = tips.Item1;

        if (message != null)
            message.Text = tips.Item2;

        // OK is the default negative label; the cases below may replace it or hide the button.
        if (negative != null)
            negative.Content = Resource.GetString("common.button.ok");

        switch (_errorType)
        {
            case CredentialErrorType.Update:
                if (positive != null)
                {
                    positive.IsVisible = true;
                    positive.Content = Resource.GetString("common.button.update");
                }
                if (negative != null)
                    negative.Content = Resource.GetString("common.button.cancel");
                break;

            case CredentialErrorType.NetworkTimeout:
                if (positive != null)
                {
                    positive.IsVisible = true;
                    positive.Content = Resource.GetString("common.button.try_again");
                }
                if (negative != null)
                    negative.Content = Resource.GetString("common.button.cancel");
                break;

            case CredentialErrorType.Deactivated:
            case CredentialErrorType.Revoked:
            case CredentialErrorType.Deactivated_Revoked:
                // No positive action is offered for these types, so the user can only dismiss.
                if (positive != null) positive.IsVisible = false;
                if (negative != null) negative.IsVisible = true;
                break;

            case CredentialErrorType.ServiceDeactivated:
                if (positive != null) positive.IsVisible = false;
                if (negative != null)
                {
                    negative.IsVisible = true;
                    negative.Content = Resource.GetString("common.button.close");
                }
                break;

            case CredentialErrorType.EnforcementRemoval:
                if (positive != null)
                {
                    positive.IsVisible = true;
                    positive.Content = Resource.GetString("common.button.close");
                }
                if (negative != null) negative.IsVisible = false;
                // The pills appear only for a non-empty list; for example, two strings give two
                // items. A null or empty list leaves icPills as the markup declares it.
                if (pillItems != null && pillItems.Count > 0 && icPills != null)
                {
                    icPills.ItemsSource = pillItems;
                    icPills.IsVisible = true;
                }
                break;

            default:
                // Known types without their own case keep the OK button and the markup's
                // visibility. Only the fallback-text path gains Try again and Cancel.
                if (isUnknown && positive != null && negative != null)
                {
                    positive.IsVisible = true;
                    positive.Content = Resource.GetString("common.button.try_again");
                    negative.Content = Resource.GetString("common.button.cancel");
                }
                break;
        }
    }

    private void OnNegativeClick(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless the page is hosted in a CredentialWindow.
        if (TopLevel.GetTopLevel(this) is CredentialWindow window)
            window.OnVerifyCancel?.Invoke();
    }

    private void OnPositiveClick(object? sender, RoutedEventArgs e)
    {
        if (_errorType == CredentialErrorType.Update)
        {
            UpdateLauncher.Launch(false);
        }
        else if (_errorType == CredentialErrorType.EnforcementRemoval)
        {
            // Here the positive button, labelled Close, behaves like the negative one.
            if (TopLevel.GetTopLevel(this) is CredentialWindow window)
                window.OnVerifyCancel?.Invoke();
        }
        else if (DataContext is CredentialWindowModel model)
        {
            // Covers NetworkTimeout and the fallback retry, and reopens verification with the
            // window's model. Nothing happens if the DataContext is not a CredentialWindowModel.
            if (TopLevel.GetTopLevel(this) is CredentialWindow window)
                window.TurnPage(new CredentialVerifyPage(model, model.PropNeedCode, true));
        }
    }
}

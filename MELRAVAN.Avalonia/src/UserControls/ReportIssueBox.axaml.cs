/*
 * Code-behind for a foldable issue-report form that links its radio buttons, text box and unfold
 * checkbox to a ReportIssueModel. When the model is attached, its NotifyRefresh and NotifyCanceled
 * callbacks are set to reselect the default issue type and to reset the form on the UI thread.
 * Submit builds an Issue from the checked radio button and the text, then runs the model's submit
 * command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MELRAVAN.ViewModel.ReportIssue;

namespace MELRAVAN.Avalonia.View.UserControls;

public partial class ReportIssueBox : UserControl
{
    // MARK: Life cycle
    public ReportIssueBox()
    {
        InitializeComponent();
        // Cleared here so the control does not inherit a parent's DataContext by default;
        // OnAttached wires the callbacks when a ReportIssueModel is given, before or after the
        // control joins the visual tree.
        DataContext = null;
        AttachedToVisualTree += OnAttached;
        DataContextChanged += OnAttached;
    }

    private void OnAttached(object? sender, EventArgs e)
    {
        // The callbacks are reassigned on every attach or DataContext change, replacing any
        // earlier ones; without a ReportIssueModel only SelectDefaultType runs, and it returns at
        // once.
        if (DataContext is ReportIssueModel vm)
        {
            vm.NotifyRefresh = () =>
            {
                // Post queues the call on the UI thread, so the model may invoke these callbacks
                // from any thread.
                Dispatcher.UIThread.Post(SelectDefaultType);
            };

            vm.NotifyCanceled = () =>
            {
                Dispatcher.UIThread.Post(OnCancelClicked);
            };
        }

        SelectDefaultType();
    }

    // MARK: Header action
    private void Header_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Only a left-button release toggles the fold; other buttons leave the event unhandled.
        if (e.InitialPressMouseButton != MouseButton.Left)
            return;

        e.Handled = true;

        var checkBox = this.FindControl<CheckBox>("cbUnfold");

        if (checkBox == null)
            return;

        // A null IsChecked counts as unchecked, so it becomes checked.
        checkBox.IsChecked = !(checkBox.IsChecked ?? false);

        if (checkBox.IsChecked == true)
        {
            // Focus is queued at Render priority rather than set right away, so it runs after this
            // input handler returns.
            Dispatcher.UIThread.Post(() =>
            {
                this.FindControl<TextBox>("tbContent")
                    ?.Focus();
            }, DispatcherPriority.Render);
        }
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e)
    {
        OnCancelClicked();
    }

    private void OnCancelClicked()
    {
        // no event needed, due to we only need to reset the state of issue report
        (DataContext as ReportIssueModel)?.ResetState();

        // and we need to reset the states of textboxs by hand.
        var tb = this.FindControl<TextBox>("tbContent");
        if (tb != null)
            tb.Text = string.Empty;

        var cb = this.FindControl<CheckBox>("cbUnfold");
        if (cb != null)
            cb.IsChecked = false;
    }

    private void OnSubmitClicked(object? sender, RoutedEventArgs e)
    {
        // Create the issue here
        if (DataContext is not ReportIssueModel vm)
            return;

        var rbwifi = this.FindControl<RadioButton>("rbWifi");
        var rbvpn = this.FindControl<RadioButton>("rbVpn");
        var rbother = this.FindControl<RadioButton>("rbOther");
        var tb = this.FindControl<TextBox>("tbContent");
        // Wi-Fi wins over VPN, and any other state, including no checked button or missing
        // controls, yields Other.
        var type = rbwifi?.IsChecked == true
            ? ReportIssueType.WiFi
            : rbvpn?.IsChecked == true
                ? ReportIssueType.VPN
                : ReportIssueType.Other;

        // A missing text box gives an empty description rather than null.
        vm.Issue = new Issue { type = type, description = tb?.Text ?? string.Empty};
        vm.CmdSubmit?.Execute(null);
    }

    private void SelectDefaultType()
    {
        if (DataContext is not ReportIssueModel vm)
            return;

        var rbwifi = this.FindControl<RadioButton>("rbWifi");
        var rbvpn = this.FindControl<RadioButton>("rbVpn");
        var rbother = this.FindControl<RadioButton>("rbOther");
        var group = this.FindControl<UniformGrid>("ugReportIssueType");

        // If any control is missing, the current selection and visibility are left as they are.
        if (rbwifi is null || rbvpn is null || rbother is null || group is null)
            return;

        // Wi-Fi is preferred over VPN; when neither may be shown, Other is checked and the whole
        // type group is hidden.
        if (vm.PropCanShowWifiType)
        {
            rbwifi.IsChecked = true;
            rbvpn.IsChecked = false;
            rbother.IsChecked = false;
            group.IsVisible = true;
        }
        else if(vm.PropCanShowVpnType)
        {
            rbwifi.IsChecked = false;
            rbvpn.IsChecked = true;
            rbother.IsChecked = false;
            group.IsVisible = true;
        }
        else
        {
            rbwifi.IsChecked = false;
            rbvpn.IsChecked = false;
            rbother.IsChecked = true;
            group.IsVisible = false;
        }
    }
}

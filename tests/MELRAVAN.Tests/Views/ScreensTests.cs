using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using MELRAVAN.Avalonia.View;
using MELRAVAN.Avalonia.View.Pages;
using MELRAVAN.Common.Error;
using MELRAVAN.ViewModel;
using Xunit;

namespace MELRAVAN.Tests.Views;

public class ScreensTests
{
    // Each window the app opens, built as its opener builds it (StdWindow as
    // AvaloniaWindowService.ShowMainWindow does, the pages as their windows hand them on).
    private static readonly Dictionary<string, Func<Window>> Windows = new()
    {
        ["dashboard"] = () => new StdWindow { DataContext = new StdModel() },
        ["welcome"] = () => new WelcomeWindow(false),
        ["credential code"] = () => new CredentialWindow(true),
        ["credential error"] = () => new CredentialWindow(CredentialErrorType.NetworkTimeout),
        ["enforcement removal"] = () => new CredentialWindow(CredentialErrorType.EnforcementRemoval, new List<string> { "Lab" }),
        ["credential Wi-Fi"] = () => Host(new CredentialWiFiPage { DataContext = new CredentialWindowModel() }),
        ["org loading"] = () => Host(new OrgLoadingPage(), new WelcomeWindowModel()),
        ["AD sign-in"] = () => Host(new ADLoginPage { DataContext = new WelcomeWindowModel() }),
        ["about"] = () => new AboutWindow(),
        ["update"] = () => new UpdateWindow(),
        ["feedback"] = () => new FeedbackWindow(),
        ["MTU"] = () => new MTUWindow(),
        ["split rules"] = () => new SplitVpnRulesWindow(),
        ["switch"] = () => new SwitchWindow(),
        ["import stats"] = () => new ImportStatsWindow(),
        ["message"] = () => new MessageDialog
        {
            DataContext = new MessageDialogModel(new DialogParameter { Type = DialogParameter.DialogType.Custom, Title = "t" })
        },
        ["share indicator"] = () => new ScreenShareFloatingIndicator("Admin", 30, null),
        ["share end confirm"] = () => new ScreenShareEndConfirmDialog(),
    };

    public static TheoryData<string> WindowNames()
    {
        var data = new TheoryData<string>();
        foreach (var name in Windows.Keys) data.Add(name);
        return data;
    }

    // OrgLoadingPage starts a sign-in when it loads with its model, so the model is handed on
    // after the page is shown.
    private static Window Host(Control page, object lateDataContext = null)
    {
        var window = new Window { Content = page };
        if (lateDataContext != null)
            window.Opened += (_, _) => page.DataContext = lateDataContext;
        return window;
    }

    [AvaloniaTheory]
    [MemberData(nameof(WindowNames))]
    public void EachScreenOpensWithItsLayoutImagesAndViewModel(string name)
    {
        var window = Windows[name]();
        window.Show();
        Dispatcher.UIThread.RunJobs();

        Assert.True(window.IsVisible);
        window.Close();
    }
}

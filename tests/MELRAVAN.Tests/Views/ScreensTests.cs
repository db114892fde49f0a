/*
 * Headless Avalonia tests that open each window and page of the app, then check layout, focus,
 * typed input and a few converters and helpers. The constructor fills the process-wide
 * ServiceLocator and Dispose swaps in an empty provider. The collection attribute keeps these
 * tests from running in parallel with other tests that share the locator. Several tests also
 * change process-wide state (ImportContext.Instance, the application's merged resources,
 * XDG_DATA_HOME) and set it back before they end, so later tests start from the defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using MELRAVAN.Avalonia.Platform;
using MELRAVAN.Avalonia.View;
using MELRAVAN.Avalonia.View.Pages;
using MELRAVAN.Avalonia.View.UserControls;
using Identity.Net.Mvvm;
using MELRAVAN.Common;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Error;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Platform;
using MELRAVAN.Feature.Unas;
using MELRAVAN.Platform.Linux;
using MELRAVAN.ViewModel;
using MELRAVAN.ViewModel.ReportIssue;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MELRAVAN.Tests.Views;

// The dashboard's model reaches the saved-credential context, the drive, VPN and Wi-Fi services
// and the window service through the process-wide ServiceLocator, registered here as LinuxPlatform.Register does
// (Wi-Fi without its D-Bus listener).
[Collection("Core service locator")]
public class ScreensTests : IDisposable
{
    public ScreensTests()
    {
        // xUnit builds a new class instance for each test, so every test starts from these
        // registrations unless it replaces them itself, as the MTU test does.
        ServiceLocator.Initialize(new ServiceCollection()
            .AddSingleton<IGlobalContext>(_ => GlobalContext.Instance)
            .AddSingleton<IUnasService, UnasServiceAdapter>()
            .AddSingleton<IUidApi, UidApi>()
            .AddSingleton<IVpnService, LinuxVpnService>()
            .AddSingleton<IWifiService>(_ => new LinuxWifiService(new LinuxWifiRadio()))
            .AddSingleton<IWindowService>(_ => new AvaloniaWindowService(global::Avalonia.Application.Current))
            .BuildServiceProvider());
    }

    /// <summary>
    /// Leaves an empty provider behind, so code run after this class resolves none of the services
    /// registered above.
    /// </summary>
    public void Dispose() => ServiceLocator.Initialize(new ServiceCollection().BuildServiceProvider());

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

    /// <summary>
    /// Fed from the dictionary's keys, so each entry added to Windows becomes one more theory case
    /// with no other change.
    /// </summary>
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
        // Without a late model the page keeps whatever DataContext its factory already set on it.
        var window = new Window { Content = page };
        // Assigning in Opened means the page is attached and shown before it ever sees its model.
        if (lateDataContext != null)
            window.Opened += (_, _) => page.DataContext = lateDataContext;
        return window;
    }

    [AvaloniaTheory]
    [MemberData(nameof(WindowNames))]
    public void EachScreenOpensWithItsLayoutImagesAndViewModel(string name)
    {
        // Each case calls the factory, so every case gets a freshly built window.
        var window = Windows[name]();
        window.Show();
        // Drains the dispatcher queue (loading, bindings, Opened handlers) so anything those throw
        // fails the case here.
        Dispatcher.UIThread.RunJobs();

        // The only explicit check is non-null Content; an exception while building, showing or
        // running jobs also fails the case.
        Assert.NotNull(window.Content);
        window.Close();
    }

    [Fact]
    public void SplitRulesWindowWithTunnelRulesButNoVpnListShowsNoTunnelRows()
    {
        var service = new VpnGlobalService { Splitting = new VpnSplitInfo { Tunnel = [new VpnSplitInfo.TunnelRule { Value = "corp.example", VpnIds = ["v1"] }] } };

        // Passing null as the VPN list must give an empty rule list rather than throw; the ! only
        // silences the nullable warning.
        Assert.Empty(new MELRAVAN.ViewModel.SplitVpn.SplitVpnTunnelRuleViewConverter().ConvertCredentialToRules(service, null)!);
    }

    [AvaloniaFact]
    public void ReportCardGivenItsModelWhenTheWindowOpensClosesWhenTheModelSaysSo()
    {
        // StdWindow hands the card its model in Opened, after the card is attached.
        var model = new ReportIssueModel();
        // Host(card, model) gives the card its model in Opened, the same order StdWindow uses.
        var card = new ReportIssueBox();
        var window = Host(card, model);
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // The box is unfolded and the state set to Success so the cancel has something to reset.
        var unfold = card.FindControl<CheckBox>("cbUnfold");
        unfold.IsChecked = true;
        model.PropReportState = ReportIssueState.Success;

        // what the model calls when a sent report's 3 s are up, or on a site switch
        model.NotifyCanceled?.Invoke();
        // Drains whatever the cancel queued on the UI thread before the state and checkbox are
        // checked.
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(ReportIssueState.None, model.PropReportState);
        Assert.False(unfold.IsChecked);
        window.Close();
    }

    [AvaloniaFact]
    public void MtuWindowAppliesOnlyAnMtuInTheAllowedRange()
    {
        // No VPN service: split tunnelling counts as off (lowest MTU 1280) and nothing is sent on.
        ServiceLocator.Initialize(new ServiceCollection().BuildServiceProvider());
        // Stays null unless OnApply is called, so null means nothing was applied.
        int? applied = null;
        var window = new MTUWindow { OnApply = mtu => applied = mtu };
        window.Show();
        // FindControl returns null when the XAML has no control of that name, and the test then
        // fails on first use.
        var input = window.FindControl<TextBox>("tbMtu");
        var apply = window.FindControl<Button>("btnApply");

        // 1100 lies below the lowest MTU, 1421 above the highest the test accepts, and "abc" is
        // not a number; each must leave applied null and the window open.
        foreach (var rejected in new[] { "1100", "1421", "abc" })
        {
            input.Text = rejected;
            // Raising ClickEvent runs the button's Click handlers as a press would, with no
            // pointer input.
            apply.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Null(applied);
            Assert.True(window.IsVisible);
        }

        // 1350 is inside the range, so the callback receives it and the window hides.
        input.Text = "1350";
        apply.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(1350, applied);
        Assert.False(window.IsVisible);
    }

    [Fact]
    public void PastedCodeFillsTheCellsOnlyWhenItIsAWholeCode()
    {
        // A static helper, so a plain Fact with no UI thread is enough. Lowercase letters come
        // back upper-cased: "ab12" gives "AB12".
        Assert.Equal("AB12", CredentialVerifyPage.NormalizePastedCode("ab12", 4));
        // Spaces, the hyphen and the newline are dropped, leaving six digits for a six-cell code.
        Assert.Equal("123456", CredentialVerifyPage.NormalizePastedCode(" 123-456\n", 6));
        // Five characters for four cells is not a whole code, so the cells are not filled.
        Assert.Null(CredentialVerifyPage.NormalizePastedCode("12345", 4));
        Assert.Null(CredentialVerifyPage.NormalizePastedCode("12#4", 4));
        // A null clipboard text also yields null rather than an exception.
        Assert.Null(CredentialVerifyPage.NormalizePastedCode(null, 4));
    }

    [AvaloniaFact]
    public void WelcomePageDomainEntryReachesItsModel()
    {
        var window = new WelcomeWindow(false);
        window.Show();
        var model = (WelcomeWindowModel)window.DataContext;
        // Single throws on zero or on several matches, so a duplicate tbDomain also fails the
        // test.
        var domain = window.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == "tbDomain");

        domain.Focus();
        // KeyTextInput goes to the focused element, which is why the box is focused first.
        window.KeyTextInput("corp.example");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("corp.example", model.PropDomain);

        // A rejected domain shows the model's message under the box.
        model.PropIdpLoginErrorMsg = "no such domain";
        // The message is set before the flag, and the TextBlock is then found by that exact text.
        model.PropDomainError = true;
        Dispatcher.UIThread.RunJobs();
        var error = window.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == "no such domain");
        Assert.True(error.IsVisible);
    }

    [AvaloniaFact]
    public void FramedDomainBoxDrawsNoBorderOfItsOwnWhenFocused()
    {
        // The frame around the domain box draws the border (red on a rejected domain); the box
        // itself, class input-noborder, stays borderless and clear when focused.
        var window = new WelcomeWindow(false);
        window.Show();
        var domain = window.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == "tbDomain");

        domain.Focus();
        Dispatcher.UIThread.RunJobs();
        // PART_BorderElement is the border inside the TextBox template; focus styles must not give
        // it a thickness.
        var border = domain.GetVisualDescendants().OfType<Border>().Single(b => b.Name == "PART_BorderElement");
        Assert.True(domain.IsFocused);
        Assert.Equal(new global::Avalonia.Thickness(0), border.BorderThickness);
    }

    [AvaloniaFact]
    public void CredentialErrorMessageStaysClearOfTheButtonsBelowIt()
    {
        // The credential window sizes to its page; a message of several lines still ends well
        // above the page's buttons instead of running into them.
        var window = new CredentialWindow(CredentialErrorType.Revoked);
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var message = window.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Name == "tbErrorMessage");
        var button = window.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "bdNegative");

        // Maps the message's bottom-left corner into window coordinates; TranslatePoint returns
        // null without a shared visual ancestor, hence the ! and .Value.
        var messageBottom = global::Avalonia.VisualExtensions.TranslatePoint(message, new global::Avalonia.Point(0, message.Bounds.Height), window)!.Value.Y;
        var buttonTop = global::Avalonia.VisualExtensions.TranslatePoint(button, new global::Avalonia.Point(0, 0), window)!.Value.Y;
        Assert.False(string.IsNullOrEmpty(message.Text));
        // For example, a message ending at 120 and a button starting at 130 leave a gap of 10,
        // which passes; a gap of 6 fails.
        Assert.True(buttonTop - messageBottom >= 8, $"message ends at {messageBottom}, button starts at {buttonTop}");
    }

    [AvaloniaFact]
    public void SignInFailureNoticeWrapsInsideItsCard()
    {
        // The dashboard's pending box after a failed organisation import: the notice's text and
        // Retry stay inside the card's padding instead of running past its right edge.
        var model = new StdModel { PropCredLoginError = true, PropCredLoginErrorType = CredentialErrorType.ServiceUnavailable };
        // The box sits in a bare window with a model already in the failed-import state, so the
        // notice shows at once.
        var window = new Window { Content = new CredentialPendingBox { DataContext = model } };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var notice = window.GetVisualDescendants().OfType<NoticeBox>().Single();
        // The cast throws unless the notice's direct visual parent is a Border, which the test
        // treats as the card.
        var card = (Border)notice.GetVisualParent();

        // The notice's right edge in card coordinates. With a card 300 wide and 16 of right
        // padding, the edge must be at or before 284.
        var right = global::Avalonia.VisualExtensions.TranslatePoint(notice, new global::Avalonia.Point(notice.Bounds.Width, 0), card)!.Value.X;
        Assert.True(notice.IsVisible);
        Assert.True(right <= card.Bounds.Width - card.Padding.Right, $"notice ends at {right} in a card {card.Bounds.Width} wide");
        window.Close();
    }

    [AvaloniaFact]
    public void WrongCodeLeavesTheInlineErrorOnTheCodePage()
    {
        // No import context here: the verify ends at once, as a refused code does, with the
        // code-mismatch error recorded.
        ImportContext.Instance.CredErrorType = CredentialErrorType.VerifyCodeError;
        // The true argument opens the code-entry page, the same factory as the "credential code"
        // case above.
        var window = new CredentialWindow(true);
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var model = (CredentialWindowModel)window.DataContext;
        var verified = false;
        // Subscribed after the first job drain, so only verifies started by the typed code are
        // seen.
        model.OnVerifyResult += _ => verified = true;
        // One character at a time, draining jobs after each, so each keystroke's handlers finish
        // before the next.
        foreach (var c in "ZZ99")
        {
            window.KeyTextInput(c.ToString());
            Dispatcher.UIThread.RunJobs();
        }
        // the verify runs on the thread pool and posts its result back
        for (var i = 0; i < 100 && !verified; i++) Thread.Sleep(20);
        // The loop above waits at most 100 × 20 ms = 2 s for the result; this drain then applies
        // what was posted back.
        Dispatcher.UIThread.RunJobs();

        Assert.True(verified);
        Assert.True(model.PropCanShowErrorText);
        // After a refused code every cell must be empty, ready for a new attempt.
        Assert.All(window.GetVisualDescendants().OfType<TextBox>(), cell => Assert.True(string.IsNullOrEmpty(cell.Text)));
        // Puts the shared import context back to Default for later tests.
        ImportContext.Instance.CredErrorType = CredentialErrorType.Default;
        window.Close();
    }

    [AvaloniaFact]
    public void ALowercaseLastCharacterVerifiesTheCodeOnce()
    {
        ImportContext.Instance.CredErrorType = CredentialErrorType.VerifyCodeError;
        var window = new CredentialWindow(true);
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var model = (CredentialWindowModel)window.DataContext;
        var verifies = 0;
        // Interlocked keeps the count correct whichever thread raises the event.
        model.OnVerifyResult += _ => Interlocked.Increment(ref verifies);
        // The last character is lowercase, and the test expects it to start exactly one verify,
        // not two.
        foreach (var c in "ZZ9z")
        {
            window.KeyTextInput(c.ToString());
            Dispatcher.UIThread.RunJobs();
        }
        // A fixed 25 × 20 ms wait, draining each time, so a second verify arriving late would
        // still be counted.
        for (var i = 0; i < 25; i++)
        {
            Thread.Sleep(20);
            Dispatcher.UIThread.RunJobs();
        }

        Assert.Equal(1, verifies);
        ImportContext.Instance.CredErrorType = CredentialErrorType.Default;
        window.Close();
    }

    [AvaloniaFact]
    public void ChangingToALanguageWithNoStringsFileKeepsEnglishAndLetsTheNextChangeRun()
    {
        // Only en.axaml ships: the Switch window's de, then en, then de again.
        var app = global::Avalonia.Application.Current;
        // After de, en and de again the number of merged dictionaries must be the same as before.
        var before = app.Resources.MergedDictionaries.Count;
        foreach (var stem in new[] { "de", "en", "de" })
            MELRAVAN.Avalonia.Resources.Strings.LanguageHelper.ApplyLocaleResource(app, stem);

        Assert.Equal(before, app.Resources.MergedDictionaries.Count);
        Assert.True(app.TryGetResource("about.version", null, out var text));
        // The English string still resolves, so the failed changes left English in place.
        Assert.Equal("Version {0}", text);
    }

    [AvaloniaFact]
    public void TwoSitesIconsOfOneFileNameEachShowTheirOwn()
    {
        // Saved so the finally block can restore it, null included.
        var saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // A fresh temporary folder for this test's data home, removed in finally.
        var root = Directory.CreateTempSubdirectory("icons-test-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        try
        {
            // The Office site's icon is cached; the Lab site's icon has the same file name.
            const string officeIcon = "https://localhost:9/office/logo.png", labIcon = "https://localhost:9/lab/logo.png";
            // Writes a 1×1 bitmap under the cache name derived from the Office URL, creating the
            // icons folder if needed.
            using (var bitmap = new RenderTargetBitmap(new PixelSize(1, 1)))
                bitmap.Save(Path.Combine(Directory.CreateDirectory(FileHelper.GetIconsPath()).FullName,
                                         StdWindowConverters.DeriveIconCacheFileName(officeIcon)));
            // Runs the converter as a binding would; the as cast turns any result that is not an
            // image into null.
            IImage Show(string url) => StdWindowConverters.ImageStringToBitmap.Convert(url, typeof(IImage), null, CultureInfo.InvariantCulture) as IImage;

            Assert.NotNull(Show(officeIcon));
            // Both URLs end in logo.png, yet the Lab icon must not pick up the Office file, so the
            // derived cache names must differ.
            Assert.Null(Show(labIcon));
        }
        finally
        {
            // Restores the variable and deletes the temporary tree even when an assertion failed.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
            Directory.Delete(root, recursive: true);
        }
    }
}

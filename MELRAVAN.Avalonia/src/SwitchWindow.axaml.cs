/*
 * Settings window that shows the stored log, MDM and remote-import flags, the default schema
 * version, the environment choice and the current language, and writes each change back when its
 * control fires. The constructor builds the view, sets a SwitchWindowModel as data context and
 * then reads state into the controls, so toggles, radios and the schema box start out matching
 * what FileHelper and Product.FeatureControl hold. A quick run of right-click releases on the body
 * reveals the schema-version and test panels, and pressing the header with the left button drags
 * the window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using MELRAVAN.ViewModel;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using MELRAVAN.Common;
using MELRAVAN.Common.Platform;
using System.Globalization;
using Identity.Net.Time;
using MELRAVAN.Avalonia.Resources.Strings;

namespace MELRAVAN.Avalonia.View;

public partial class SwitchWindow:Window
{

    /// <summary>
    /// Count of quick right-click releases toward revealing the hidden panels.
    /// </summary>
    private int _rightClickCount = 0;
    /// <summary>
    /// Reference time for the quick-click check; it moves only when a release comes later than the
    /// threshold.
    /// </summary>
    private long _lastRightClickTimestamp = TimeHelper.GetTimestamp();

    public SwitchWindow()
    {
        InitializeComponent();
        this.DataContext =new SwitchWindowModel();
        InitToggles();
        InitSchemaVersion();
        InitUnasEnvOption();
        InitLanguageOption();
    }

    private void InitToggles()
    {
        cbLog.IsChecked = FileHelper.IsLogEnable();
        cbMdm.IsChecked = FileHelper.IsMdmEnable();
        cbOnlyRemoteImport.IsChecked = FileHelper.IsOnlyRemoteImportEnable();
    }

    private void InitSchemaVersion()
    {
        tbSchema.Text = Product.FeatureControl.DefaultSchemaVersion;
    }

    private void InitUnasEnvOption()
    {
        // Stg wins over Dev when both report enabled, and Prd is the fallback when neither does.
        if (FileHelper.IsUnasStgEnable())
            unas_env_stg.IsChecked = true;
        else if (FileHelper.IsUnasDevEnable())
            unas_env_dev.IsChecked = true;
        else
            unas_env_prd.IsChecked = true;
    }

    private void InitLanguageOption()
    {
        var cultureInfo = System.Globalization.CultureInfo.CurrentCulture;
        var languageCode = cultureInfo.TwoLetterISOLanguageName;
        // A radio is matched by its text being exactly the two-letter ISO code, so "en" matches
        // but "EN" or "en-US" does not.
        var match = FindLanguageRadios().FirstOrDefault(r =>
            string.Equals(r.Content as string, languageCode, StringComparison.Ordinal));
        if (match != null)
            match.IsChecked = true;
        else
            lang_en.IsChecked = true;
    }

    private IEnumerable<RadioButton> FindLanguageRadios()
    {
        // Only radios nested one level inside Panel children of spLangRow are yielded, so a radio
        // placed directly in spLangRow is skipped.
        foreach (var child in spLangRow.Children)
        {
            if (child is Panel panel)
            foreach (var rb in panel.Children.OfType<RadioButton>())
                yield return rb;
        }
    }

    private void OnLogIsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        // The pattern skips a null (indeterminate) IsChecked, so only a real true or false is
        // saved.
        if (sender is CheckBox checkBox && checkBox.IsChecked is {} check)
            FileHelper.EnableLog(check);
    }

    private void OnMdmIsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        if (sender is CheckBox checkBox && checkBox.IsChecked is {} check)
            FileHelper.EnableMdm(check);
    }

    private void OnOnlyRemoteImportIsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        if (sender is CheckBox checkBox && checkBox.IsChecked is {} check)
            FileHelper.EnableOnlyRemoteImportEnable(check);
    }

    private void OnChangeSchemaClick(object? sender, RoutedEventArgs e)
    {
        // A null text box value is stored as an empty string.
        Product.FeatureControl.DefaultSchemaVersion = tbSchema.Text ?? string.Empty;
    }

    private void OnChangeUnasEnvClick(object? sender, RoutedEventArgs e)
    {
        var selected = spUnasEnv.Children.OfType<RadioButton>()
            .FirstOrDefault(r => r.IsChecked == true);

        // The radio's text content is passed on as the environment name, and nothing is sent when
        // no radio is checked.
        if (selected?.Content is string env)
            FileHelper.ChangeUnasEnvDebug(env);
    }

    private void OnChangeLangClick(object? sender, RoutedEventArgs e)
    {
        var selected = FindLanguageRadios()
            .FirstOrDefault(r => r.IsChecked == true);

        if (selected?.Content is not string lang)
            return;

        try
        {
            // An unknown culture name is ignored, and the locale resources and stored config below
            // are still updated with the same code.
            CultureInfo.CurrentCulture = new CultureInfo(lang);
        }
        catch (CultureNotFoundException)
        {
        }

        LanguageHelper.ApplyLocaleResource(lang);
        var config = PlatformServices.AppConfig;
        if (config != null)
            config.Language = lang;
    }

    private void OnResetSmbClick(object? sender, RoutedEventArgs e)
    {
    }

    private void OnCheckClick(object? sender, RoutedEventArgs e)
    {
        var ns = PlatformServices.Notifications;
        if (ns==null)
            return;
        // Raises all three notification kinds in a row so each can be seen.
        ns.ShowUnasSmbSuccess(5);
        ns.ShowUnasSmbFail(3);
        ns.ShowUnasSmbLimit();
    }

    private void OnBodyPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton!=MouseButton.Right)
            return;

        long now = TimeHelper.GetTimestamp();
        long delta = now - _lastRightClickTimestamp;

        // A release later than 600 after the reference time only moves the reference and is not
        // counted.
        if (delta>600)
        {
            _lastRightClickTimestamp = now;
            return;
        }

        _rightClickCount++;
        // The count must pass 6, so starting from zero the seventh counted release shows the
        // panels and resets the count.
        if (_rightClickCount>6)
        {
            _rightClickCount = 0;
            spSchemaVersion.IsVisible = true;
            spTestRTC.IsVisible = true;
        }

    }

    private void OnHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        if (point.Properties.IsLeftButtonPressed)
        {
            this.BeginMoveDrag(e);
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        this.Close();
    }
}

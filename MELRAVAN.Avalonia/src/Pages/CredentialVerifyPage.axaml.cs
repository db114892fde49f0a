/*
 * Drives a credential code-entry page that reads a short code from six single-character cells,
 * sends it to a CredentialWindowModel for verification and reacts to the result. Typed characters
 * are checked and upper-cased in each cell, and focus moves forward as cells fill. A full set of
 * cells disables input, joins the characters into one code and runs the model's VerifyCode on the
 * thread pool. The model reports back through OnVerifyResult, which hides the window on success or
 * clears the cells and shows an error. A Ctrl/Cmd+V shortcut or a context menu item fills every
 * cell from the clipboard, and all these steps share the _cells and _borders arrays that
 * ResolveControls builds in the model constructor.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Identity.Net;
using System;
using System.Threading.Tasks;
using MELRAVAN.Common;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Error;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View.Pages;

public partial class CredentialVerifyPage : UserControl
{
    /// <summary>
    /// Code cells in left-to-right order, so an array index is the character position in the code.
    /// The array stays empty until ResolveControls runs, so IndexOf returns -1 and the key and text
    /// handlers ignore every sender.
    /// </summary>
    private TextBox[] _cells = Array.Empty<TextBox>();
    /// <summary>
    /// Parallel to _cells: _borders[i] frames _cells[i], and its "error" class is switched by
    /// SetCodeBorderError.
    /// </summary>
    private Border[] _borders = Array.Empty<Border>();

    /// <summary>
    /// Loads the XAML only; with no model as DataContext, CodeLength falls back to 4 and the cell
    /// arrays stay empty.
    /// </summary>
    public CredentialVerifyPage()
    {
        InitializeComponent();
    }

    /// <param name="needCode">否需要輸入驗證碼（false:表示不需要輸入，直接驗證）</param>
    public CredentialVerifyPage(CredentialWindowModel model, bool needCode, bool autoLoadWhenNeedCode = false)
    {
        _cells = Array.Empty<TextBox>();
        _borders = Array.Empty<Border>();

        // The XAML must be loaded before ResolveControls, because FindControl looks controls up by
        // name in the loaded tree.
        InitializeComponent();
        ResolveControls();

        this.DataContext = model;

        // VerifyCode is run through Task.Run, so this callback can arrive off the UI thread;
        // OnVerifyResult posts its work to the dispatcher for that reason.
        model.OnVerifyResult = OnVerifyResult;
        model.Load();

        // === UCS-import：依被接受的網站名稱覆寫描述文字 ===
        if (model.PropIsUcsNonIdpImport)
        {
            var tbDescUcs = this.FindControl<TextBlock>("tbDescUcs");
            // If the layout has no tbDescUcs element, it keeps its default text.
            if (tbDescUcs != null)
            {
                // The fallback template is used when the resource lookup gives null; {0} receives
                // the site name.
                var template = Resource.GetString("ucs.login.code.description")
                               ?? "This will authenticate your site credential for {0}.";
                tbDescUcs.Text = string.Format(template, model.PropSiteName);
            }
        }
        // Non-interactive path: the code comes from the invite data in ImportContext rather than
        // from the cells. The cells stay empty and enabled, and VerifyCode is called with null.
        if (!needCode)
        {
          
            model.PropIsVerifying = true;
            model.PropCode = ImportContext.Instance.InviteData?.VerifyCode;

            // The constructor returns at once; any exception from VerifyCode is only logged by
            // FireAndLog.
            FireAndLog(() => model.VerifyCode(null));
            // async - no await, dispatched async via Task
        }
        if (needCode && autoLoadWhenNeedCode)
        {
            // Auto-fill from the model's preset code – same flow as non-interactive
            string? code = model.PropCode;
            // A preset is used only when its length matches exactly, for example a 6-character
            // code for a 6-cell model. Otherwise the cells are left for the user to fill.
            if (!string.IsNullOrEmpty(code) && code.Length == model.PropCodeLength)
            {
                model.PropIsVerifying = true;
                for (int i = 0; i < model.PropCodeLength; i++)
                {
                    var tb = _cells[i];
                    if (tb != null)
                    {
                        tb.Text = code[i].ToString();
                    }
                }
                // Focusing the last cell also raises OnCodeBoxGotFocus, which calls TryVerifyCode;
                // a second call then finds the cells disabled and requests nothing.
                _cells[model.PropCodeLength - 1]?.Focus();
                TryVerifyCode();
            }
        }

        // Land focus on the first code cell once the page is in the visual tree.
        Loaded += (_, _) => FocusFirstCell();
    }

    /// <summary>Auto-focus the first code cell when the page mounts.</summary>
    private void FocusFirstCell()
    {
        // Guards the parameterless constructor, where no cells have been resolved.
        if (_cells.Length > 0)
        {
            _cells[0]?.Focus();
        }
    }

    /// <summary>
    /// The null-forgiving operators only silence warnings, so an entry is still null when its name
    /// is missing from the layout. That is why later loops check each cell and border.
    /// </summary>
    private void ResolveControls()
    {
        _cells = new TextBox[]
        {
            this.FindControl<TextBox>("textBox1")!,
            this.FindControl<TextBox>("textBox2")!,
            this.FindControl<TextBox>("textBox3")!,
            this.FindControl<TextBox>("textBox4")!,
            this.FindControl<TextBox>("textBox5")!,
            this.FindControl<TextBox>("textBox6")!,
        };
        _borders = new Border[]
        {
            this.FindControl<Border>("bdTextBox1")!,
            this.FindControl<Border>("bdTextBox2")!,
            this.FindControl<Border>("bdTextBox3")!,
            this.FindControl<Border>("bdTextBox4")!,
            this.FindControl<Border>("bdTextBox5")!,
            this.FindControl<Border>("bdTextBox6")!,
        };

        // Wire simplified context menu + paste shortcuts
        foreach (var tb in _cells)
        {
            if (tb == null) continue;

            // Intercept Ctrl+V / Cmd+V while tunnelling, before the text box handles the key itself.
            tb.AddHandler(KeyDownEvent, OnCodeBoxKeyDownPreview, RoutingStrategies.Tunnel);

            // Each cell gets its own menu item, but every item calls the same HandlePasteAsync,
            // which fills all the cells, not only the one that was right-clicked.
            var pasteItem = new MenuItem
            {
                Header = Identity.Net.Resource.GetString("setup.credential.paste_code") ?? "Paste Code",
            };
            pasteItem.Click += (_, _) => HandlePasteAsync();

            tb.ContextFlyout = new MenuFlyout
            {
                Items = { pasteItem },
            };
        }
    }

    /// <summary>
    /// Runs during tunnelling, before the TextBox's own key handling, so the paste shortcut is
    /// marked handled before the box can insert the whole clipboard text into one cell.
    /// </summary>
    private void OnCodeBoxKeyDownPreview(object? sender, KeyEventArgs e)
    {
        TryHandlePaste(e);
    }

    /// <summary>
    /// LastIndex is the position of the final cell, for example 5 for a 6-character code.
    /// </summary>
    private int CodeLength => (DataContext as CredentialWindowModel)?.PropCodeLength ?? 4;
    private int LastIndex => CodeLength - 1;

    /// <summary>
    /// Compares by reference; -1 for null or for a box outside _cells lets the handlers skip
    /// unrelated senders.
    /// </summary>
    private int IndexOf(TextBox? tb)
    {
        if (tb == null) return -1;
        for (int i = 0; i < _cells.Length; i++)
        {
            if (ReferenceEquals(_cells[i], tb))
                return i;
        }

        return -1;
    }

    private void OnVerifyResult(bool success)
    {
        Dispatcher.UIThread.Post(() =>
        {
            Window? parentWindow = TopLevel.GetTopLevel(this) as Window;
            if (parentWindow == null) return;
            if (success)
            {
                // Hides the window rather than closing it.
                parentWindow.Hide();
            }
            else
            {
                // Re-enables the cells that TryVerifyCode disabled, so the user can type a new
                // code.
                ClearAndEnable();
                FocusFirstCell();
                // The cleared cells raise TextChanged on a later dispatcher pass, and that clears
                // the error state, so the error is shown after it.
                Dispatcher.UIThread.Post(() =>
                {
                    SetCodeBorderError(true);
                    ShowErrorUX();
                });
            }
        });
    }

    private void ClearAndEnable()
    {
        int len = CodeLength;
        for (int i = 0; i < len; i++)
        {
            var tb = _cells[i];
            if (tb != null)
            {
                tb.Text = null;
                tb.IsEnabled = true;
            }
        }
    }

    private void ShowErrorUX()
    {
        // The error type is read from ImportContext, not from the callback argument.
        var model = DataContext as CredentialWindowModel;
        if (model == null) return;
        CredentialErrorType errType = ImportContext.Instance.CredErrorType;
        // Code-mismatch errors stay on this page as inline text. Every other type replaces the
        // page and passes on the same DataContext.
        if (errType == CredentialErrorType.VerifyCodeError ||
            errType == CredentialErrorType.CODE_CREDENTIAL_LINK_CODE_NOT_MATCH)
        {
            model.PropCanShowErrorText = true; // shown as an inline text error on this page
            return;
        }

        // If the top level is not a CredentialWindow, no page change happens and only the red
        // borders remain.
        if (TopLevel.GetTopLevel(this) is not CredentialWindow topWindow) return;
        if (errType == CredentialErrorType.SpecificWifiRequired)
        {
            model.PropCanShowErrorText = false;
            topWindow.TurnPage(new CredentialWiFiPage { DataContext = DataContext });
        }
        else
        {
            topWindow.TurnPage(new CredentialErrorPage(errType) { DataContext = DataContext });
        }
    }

    private void SetCodeBorderError(bool error)
    {
        int len = CodeLength;
        for (int i = 0; i < len; i++)
        {
            var claz = _borders[i]?.Classes;
            if (claz != null)
            {
                // The Contains checks make repeated calls harmless, so the class is never added
                // twice or removed when it is absent.
                if (error && !claz.Contains("error"))
                {
                    claz.Add("error");
                }
                else if (!error && claz.Contains("error"))
                {
                    claz.Remove("error");
                }
            }
        }

        if (!error)
        {
            // Clear any stale error text once borders go back to normal
            if (DataContext is CredentialWindowModel model)
            {
                model.PropCanShowErrorText = false;
            }
        }
    }

    /// <summary>
    /// Only the last character counts, and a false result leaves the out value empty. For example,
    /// if a cell holds "a" and "b" is typed after it, the text "ab" gives "B". The check uses ASCII
    /// ranges after upper-casing, so letters outside A-Z fail.
    /// </summary>
    private static bool IsValidCodeChar(string text, out string normalised)
    {
        normalised = string.Empty;
        if (string.IsNullOrEmpty(text)) return false;

        char c = char.ToUpperInvariant(text[^1]);
        bool digit = c >= '0' && c <= '9';
        if (!digit)
        {
            bool upper = c >= 'A' && c <= 'Z';
            if (!upper)
            {
                return false;
            }
        }

        normalised = c.ToString();
        return true;
    }

    /// <summary>
    /// Turns pasted text into a code of exactly <paramref name="length"/> characters, with the
    /// rule a typed cell follows (0-9 and A-Z, letters upper-cased). Spaces, tabs, line breaks
    /// and dashes between the characters are dropped; anything else, or another length, gives null.
    /// </summary>
    internal static string? NormalizePastedCode(string? raw, int length)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        var code = new System.Text.StringBuilder(length);
        foreach (char ch in raw)
        {
            if (char.IsWhiteSpace(ch) || ch == '-') continue;
            // A single character that is not allowed rejects the whole paste. For example, " ab-12
            // cd " with length 6 gives "AB12CD", while "AB12C" gives null.
            if (!IsValidCodeChar(ch.ToString(), out string normalised)) return null;
            code.Append(normalised);
        }
        return code.Length == length ? code.ToString() : null;
    }

    /// <summary>
    /// Setting tb.Text inside this handler raises TextChanged again. For example, typing "b" sets
    /// "B" and returns, then the second pass sees "B" and moves focus to the next cell.
    /// </summary>
    private void OnCodeBoxTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox tb) return;
        int index = IndexOf(tb);
        if (index < 0) return;

        // User is actively typing – clear stale error highlight once
        SetCodeBorderError(false);

        if (string.IsNullOrEmpty(tb.Text))
            return; // deletion – OnKeyDown handles cursor move

        if (!IsValidCodeChar(tb.Text, out string normalised))
        {
            // Clearing re-enters the handler, which then stops at the empty-text check.
            tb.Text = string.Empty;
            return;
        }
        if (tb.Text != normalised)
        {
            tb.Text = normalised;
            return;
        }

        if (index < LastIndex)
        {
            _cells[index + 1]?.Focus();
            return;
        }

        TryVerifyCode();
    }

    private void OnCodeBoxKeyDown(object? sender, KeyEventArgs e)
    {
        // Paste is checked first, so Ctrl/Cmd+V never reaches the Backspace or arrow logic.
        if (TryHandlePaste(e))
        {
            return;
        }

        if (sender is not TextBox tb)
            return;
        int index = IndexOf(tb);
        if (index < 0) return;

        if (e.Key == Key.Back)
        {
            // On a filled cell or the first cell, Backspace clears that cell. On an empty later
            // cell it clears and focuses the previous one: with "A","B","" and focus on the third
            // cell, the second cell is cleared.
            if (index == 0 || !string.IsNullOrEmpty(tb.Text))
            {
                tb.Text = string.Empty;
            }
            else
            {
                var prev = _cells[index - 1];
                if (prev != null)
                {
                    prev.Text = string.Empty;
                    prev.Focus();
                }
            }
        }
        else if (e.Key == Key.Left)
        {
            // The arrow keys stop at the first and last cells.
            if (index > 0) _cells[index - 1]?.Focus();
        }
        else if (e.Key == Key.Right)
        {
            if (index < LastIndex) _cells[index + 1]?.Focus();
        }
    }

    private bool TryHandlePaste(KeyEventArgs e)
    {
        if (e.Key != Key.V)
        {
            return false;
        }

        // Either Control or Meta (Cmd) is accepted, so one check covers both Windows/Linux and
        // macOS.
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)
            && !e.KeyModifiers.HasFlag(KeyModifiers.Meta))
        {
            return false;
        }

        e.Handled = true;
        HandlePasteAsync();
        return true;
    }

    private async Task HandlePasteAsync()
    {
        CredentialWindowModel? model = this.DataContext as CredentialWindowModel;
        if (model == null) return;

        int len = model.PropCodeLength;
        IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard == null) return;

        string? pastedRaw = await clipboard.GetTextAsync();
        string? normalised = NormalizePastedCode(pastedRaw, len);
        // A clipboard that is empty or holds a value of the wrong length leaves the cells
        // unchanged.
        if (normalised == null)
            return; // clipboard does not contain a valid code – ignore

        for (int i = 0; i < len; i++)
        {
            var tb = _cells[i];
            if (tb != null)
            {
                tb.Text = normalised[i].ToString();
            }
        }

        SetCodeBorderError(false);
    }

    private void OnCodeBoxGotFocus(object? sender, GotFocusEventArgs e)
    {
        if (sender is not TextBox tb) return;

        // The caret goes to the end, so a new keystroke is appended and IsValidCodeChar then keeps
        // only that new character.
        tb.SelectionStart = tb.Text?.Length ?? 0;
        tb.SelectionEnd = tb.SelectionStart;

        // If the last cell gains focus and all cells are filled → verify
        if (IndexOf(tb) == LastIndex)
        {
            TryVerifyCode();
        }
    }

    private void TryVerifyCode()
    {
        CredentialWindowModel? mode = DataContext as CredentialWindowModel;
        if (mode == null)
        {
            return;
        }

        int len = mode.PropCodeLength;
        for (int i = 0; i < len; i++)
        {
            TextBox? dest = _cells[i];
            // Verification starts only when each of the first len cells holds exactly one
            // character and no verification has disabled them.
            if (dest == null || !dest.IsEnabled || dest.Text?.Length != 1)
            {
                return;
            }
        }

        // The cells are disabled before the request starts; a failed result re-enables them
        // through ClearAndEnable.
        SetInputEnabled(false);
        var sb = new System.Text.StringBuilder(len);
        for (int i = 0; i < len; i++)
            sb.Append(_cells[i].Text);
        string code = sb.ToString();
        // The joined code is stored on the model and also passed to VerifyCode.
        mode.PropCode = code;
        FireAndLog(() => mode.VerifyCode(code));
    }

    private static void FireAndLog(Func<Task> operation)
    {
        // The returned task is discarded, so callers never wait. An exception is logged here
        // instead of being thrown to the UI thread.
        _ = Task.Run(async () =>
        {
            try
            {
                await operation();
            }
            catch (Exception ex)
            {
                Logger.Error("CredentialVerifyPage VerifyCode threw", ex, "[CREDENTIAL]");
            }
        });
    }

    private void SetInputEnabled(bool enabled)
    {
        int len = CodeLength;
        for (int i = 0; i < len; i++)
        {
            var tb = _cells[i];
            if (tb != null)
            {
                tb.IsEnabled = enabled;
            }
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is CredentialWindow topWindow)
        {
            // Nothing happens if the window's OnVerifyCancel delegate is unset or the top level is
            // not a CredentialWindow.
            topWindow.OnVerifyCancel?.Invoke();
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Threading;
using Identity.Net;
using MELRAVAN.Common;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Utils;
using MELRAVAN.ViewModel;
using static MELRAVAN.ViewModel.DialogParameter;

namespace MELRAVAN.Avalonia.View
{
    /// <summary>
    /// Displays a MessageDialog modal.
    /// All UI work runs on the Avalonia UI thread.
    /// </summary>
    internal static class AvaloniaAlertMessageWindow
    {
        // Fallback avares:// icon paths for the header tile when the specific
        // icon file is missing. Paths match the asset files bundled with the
        // Avalonia proj (MELRAVAN.Avalonia/Resources/imgs).
        private const string OrgDefaultIcon = "avares://MELRAVAN.Avalonia/Resources/imgs/ic_org_default_icon.png";
        private const string StandardDefaultIcon = "avares://MELRAVAN.Avalonia/Resources/imgs/brariria_endpoint.png";

        /// <summary>
        /// Holds the one open dialog. It is only read and written inside the UI-thread dispatch, so
        /// it needs no lock. It is cleared when that dialog closes.
        /// </summary>
        private static MessageDialog? _activeDialog;

        /// <summary>
        /// Shows a modal dialog with a title, message, positive/negative buttons, and
        /// an optional header icon. When a dialog is already open it is surfaced
        /// and activated instead of opening a second one.
        /// </summary>
        public static void Show(
            string title,
            string message,
            string positiveButtonText,
            string? negativeButtonText = null,
            Action? onPositiveButtonClicked = null,
            Action? onNegativeButtonClicked = null,
            DialogType type = DialogType.Common,
            string? customIconPath = null)
        {
            // Invoke runs synchronously on the UI thread. A call from a background thread blocks
            // until the dialog has been shown or surfaced, not until it is closed.
            Dispatcher.UIThread.Invoke(() =>
            {
                // Only one dialog at a time. A second request is dropped, including its callbacks,
                // and the user sees the existing dialog instead.
                if (_activeDialog != null)
                {
                    WindowSurface.SurfaceMain();
                    _activeDialog.Activate();
                    return;
                }

                var dialogData = new DialogParameter
                {
                    Type = type,
                    Title = title,
                    Message = message,
                    PositiveBtnText = positiveButtonText,
                    NegativeBtnText = negativeButtonText ?? string.Empty,
                    CustomIconPath = customIconPath
                };

                var vm = new MessageDialogModel(dialogData)
                {
                    OnPositiveButtonClicked = () => onPositiveButtonClicked?.Invoke(),
                    OnNegativeButtonClicked = () => onNegativeButtonClicked?.Invoke()
                };

                _activeDialog = new MessageDialog
                {
                    DataContext = vm
                };

                // Clearing on Closed lets the next Show open a new dialog. If this handler were
                // skipped, every later call would only reactivate a closed window.
                _activeDialog.Closed += (_, _) => _activeDialog = null;

                // Owned by the surfaced main window so the dialog stays above it
                // and a hidden (tray) window is first surfaced for ShowDialog.
                WindowSurface.ShowOwnedByMain(_activeDialog);
            });
        }

        /// <summary>
        /// Asks the user to confirm removal of a credential. Title, body and icon are
        /// picked by the context of <paramref name="consoleId"/>: Org and pending-invite
        /// contexts get a "Sign Out" prompt, all others a "Remove" prompt. The header
        /// icon is resolved per workspace.
        /// </summary>
        public static void ShowRemoveCredentialConfirm(
            string consoleId,
            string workspaceName,
            Action onConfirm,
            Action? onCancel = null)
        {
            // GlobalContext may be absent or may not know this consoleId. In either case context
            // stays null and the plain "Remove" wording and default icon are used.
            DataContext? context = PlatformServices.GlobalContext?.GetContext(consoleId);
            // A pending invite counts the same as an org: both get sign-out wording and the org
            // icon rules.
            bool isOrgOrInvite = context is not null &&
                (context.IsImportPending || context.IsOrg);

            string title = isOrgOrInvite
                ? (Resource.GetString("setting.sign_out") ?? "Sign Out")
                : (Resource.GetString("credential.remove.alert.title") ?? "Remove Credential");

            string bodyTemplate = isOrgOrInvite
                ? (Resource.GetString("credential.remove.org.alert.message") ?? "You will no longer be able to access {0}. Sign out?")
                : (Resource.GetString("credential.remove.alert.message") ?? "Once removed, you will no longer be able to access {0}. Continue?");

            // The template's {0} receives the workspace name. Because of the null fallback, a
            // missing name formats as an empty string instead of the text "null".
            string body = string.Format(bodyTemplate, workspaceName ?? string.Empty);

            string positiveText = isOrgOrInvite
                ? (Resource.GetString("setting.sign_out") ?? "Sign Out")
                : (Resource.GetString("common.button.remove") ?? "Remove");

            string negativeText = Resource.GetString("common.button.cancel") ?? "Cancel";

            string? iconPath = ResolveWorkspaceIconPath(context, workspaceName, consoleId);

            Show(
                title: title,
                message: body,
                positiveButtonText: positiveText,
                negativeButtonText: negativeText,
                onPositiveButtonClicked: onConfirm,
                onNegativeButtonClicked: onCancel,
                type: DialogType.Custom,
                customIconPath: iconPath);
        }

        /// <summary>
        /// Resolves the header icon for the remove-credential dialog. Order of
        /// precedence:
        ///   1. Org / Invite context → the per-workspace icon file
        ///                             (<c>GlobalCred.WorkspaceIcon</c> / <c>InviteData.IdpInfo.OrgIcon</c>)
        ///                             if it exists locally; otherwise the bundled
        ///                             <c>ic_org_default_icon.png</c> placeholder.
        ///   2. Other contexts → the per-workspace icon file under
        ///                       <c>FileHelper.GetIconsPath()</c>.
        ///   3. Anything that fails to locate locally → bundled
        ///                                              <c>brariria_endpoint.png</c> default.
        /// </summary>
        private static string? ResolveWorkspaceIconPath(DataContext? context, string workspaceName, string consoleId)
        {
            // With no context there is nothing to look up, so the bundled default is used.
            if (context == null)
            {
                return StandardDefaultIcon;
            }

            // Any failure in path building or file probing falls back to the bundled default
            // rather than preventing the dialog from showing.
            try
            {
                // Org context → server-supplied icon file, fallback to org-default.
                if (context.IsOrg)
                {
                    string? orgIconName = ExtractFilename(context.GlobalCred?.WorkspaceIcon);
                    if (!string.IsNullOrEmpty(orgIconName))
                    {
                        string orgIconPath = Path.Combine(FileHelper.GetIconsPath(), orgIconName);
                        if (File.Exists(orgIconPath))
                        {
                            return orgIconPath;
                        }
                    }
                    // The org branch never falls through to the standard per-workspace lookup,
                    // even when its icon is missing.
                    return OrgDefaultIcon;
                }

                // Invite context → invite-supplied icon file, fallback to org-default.
                if (context.IsImportPending)
                {
                    // The null-conditional chain allows InviteData or IdpInfo to be missing; that
                    // case yields the org default.
                    string? inviteIconName = ExtractFilename(context.InviteData?.IdpInfo?.OrgIcon);
                    if (!string.IsNullOrEmpty(inviteIconName))
                    {
                        string inviteIconPath = Path.Combine(FileHelper.GetIconsPath(), inviteIconName);
                        if (File.Exists(inviteIconPath))
                        {
                            return inviteIconPath;
                        }
                    }
                    return OrgDefaultIcon;
                }

                // Standard workspace → per-workspace icon file.
                string? standardIconPath = ComposePerWorkspacePath(workspaceName, consoleId);
                if (!string.IsNullOrEmpty(standardIconPath) && File.Exists(standardIconPath))
                {
                    return standardIconPath;
                }
                return StandardDefaultIcon;
            }
            catch (Exception ex)
            {
                Logger.Warn("ResolveWorkspaceIconPath: " + ex.GetType().Name + ": " + ex.Message, "[COMMON]");
                return StandardDefaultIcon;
            }
        }

        /// <summary>
        /// Strips a trailing query string from a URL and returns its icon cache file name. Used to
        /// convert server-supplied icon URLs (e.g.
        /// <c>https://.../icon.png?v=1</c>) into the
        /// on-disk file name that the downloader wrote. Returns null when <paramref name="url"/> is null/empty.
        /// </summary>
        private static string? ExtractFilename(string? url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            string withoutQuery = url.Split('?').FirstOrDefault() ?? string.Empty;
            if (string.IsNullOrEmpty(withoutQuery))
            {
                return null;
            }

            return ImageDownloader.IconCacheFileName(withoutQuery);
        }

        /// <summary>
        /// Composes the per-workspace icon path:
        /// <c>[first5(consoleId)]_[last5(consoleId)]_[nameHeadLower].png</c>
        /// rooted under <c>FileHelper.GetIconsPath()</c>.
        /// </summary>
        private static string? ComposePerWorkspacePath(string workspaceName, string consoleId)
        {
            if (string.IsNullOrEmpty(workspaceName) || string.IsNullOrEmpty(consoleId))
            {
                return null;
            }

            // The prefix length is capped at the id length, so ids shorter than 5 characters use
            // the whole id for both head and tail. For example, "abc" gives "abc_abc_".
            int prefixLength = consoleId.Length < 5 ? consoleId.Length : 5;
            string consoleIdHead = consoleId.Substring(0, prefixLength);
            string consoleIdTail = consoleId.Substring(consoleId.Length - prefixLength, prefixLength);
            // Only the first character of the name is used, lowercased invariantly. For example,
            // consoleId "0123456789" and name "Lab" give "01234_56789_l.png".
            string nameHeadLower = workspaceName.Substring(0, 1).ToLowerInvariant();

            string filename = $"{consoleIdHead}_{consoleIdTail}_{nameHeadLower}.png";
            return Path.Combine(FileHelper.GetIconsPath(), filename);
        }
    }
}

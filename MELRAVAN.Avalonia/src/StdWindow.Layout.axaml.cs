/*
 * Builds the whole visual tree of a small, borderless, transparent, fixed-width window in code.
 * The tree has a header with avatar layers, a site selector and toolbar popups, and a body that
 * stacks notices, banners, resource boxes, error panels and screen-share controls. Visibility,
 * text and images are driven by binding paths on the data context, and several conditions combine
 * through AllOf into a MultiBinding. Colours, radii and strings come from resource keys through
 * BindResource. Named elements go into one NameScope, which is attached to the window and
 * completed only after the tree is built. Small static factories make a fresh image, clipped
 * circle or CheckBox template for each use.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using MELRAVAN.Avalonia.View.UserControls;
using MELRAVAN.Avalonia.View.UserControls.Common;

namespace MELRAVAN.Avalonia.View
{
    public partial class StdWindow : Window
    {
        /// <summary>
        /// The alpha byte is zero, so this brush is fully transparent. Unlike a null background, a
        /// transparent brush still makes an element hit-testable, so clicks on empty areas of the
        /// header and toggles reach their handlers.
        /// </summary>
        private const uint TransparentWhite = 0x00FFFFFFu;
        /// <summary>
        /// Handlers added with this mask run when the event is raised on the element itself or
        /// bubbles up from a child, but not in the tunnel phase. AddHandler is called without
        /// handledEventsToo, so events a child already marked handled are skipped.
        /// </summary>
        private const RoutingStrategies HandlerStrategies = RoutingStrategies.Direct | RoutingStrategies.Bubble;

        /// <summary>
        /// Sets the window properties, creates every control, wires bindings and handlers, and
        /// installs and completes the name scope only at the very end. Lookups by element name work
        /// only after this returns.
        /// </summary>
        private void InitializeLayout()
        {
            var scope = new NameScope();

            // Sets Name and registers the element in the local scope in one step. It returns the
            // element, so it can wrap a constructor inline. NameScope rejects a name already
            // registered to another element, so every name string here must be unique.
            T Named<T>(T element, string name) where T : StyledElement
            {
                element.Name = name;
                scope.Register(name, element);
                return element;
            }

            BindResource(this, TitleProperty, "common.app_name");
            Width = 368;
            // Width is pinned while height tracks the content, so the window grows and shrinks as
            // body panels appear and disappear.
            SizeToContent = SizeToContent.Height;
            SystemDecorations = SystemDecorations.None;
            // With no system chrome, a transparent level hint and a transparent background, only
            // the rounded chrome border and its shadow are drawn. The padded area around them
            // shows whatever is behind the window.
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            Background = new ImmutableSolidColorBrush(TransparentWhite);
            CanResize = false;
            // With a manual startup location the window is not auto-centred, so it stays at
            // whatever Position is set.
            WindowStartupLocation = WindowStartupLocation.Manual;

            // Header: toolbar on the right, avatar and site selector on the left.
            var headerBar = Named(new Grid { Background = new ImmutableSolidColorBrush(TransparentWhite) }, "headerBar");
            Grid.SetRow(headerBar, 0);
            // Because the grid background is transparent, presses anywhere on the header,
            // including the gaps between children, reach OnHeaderPointerPressed.
            headerBar.AddHandler(PointerPressedEvent, OnHeaderPointerPressed, HandlerStrategies);

            var sslIcon = new Image
            {
                Width = 20,
                Height = 20,
                Margin = new Thickness(0, 0, 8, 0),
                Source = LoadImage("ic_ssl_cert_installed.png")
            };
            BindResource(sslIcon, ToolTip.TipProperty, "notice.ssl.installed.icon_hover_msg");
            // The icon shows only while PropCanShowSslInstalled is true. Its tooltip text comes
            // from a resource key.
            sslIcon.Bind(Visual.IsVisibleProperty, new Binding("PropCanShowSslInstalled"));

            var addUserButton = new Button
            {
                Width = 24,
                Height = 24,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 8, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Content = new Image
                {
                    Width = 16,
                    Height = 16,
                    Source = LoadImage("ic_add_new_user.png")
                }
            };
            addUserButton.Classes.Add("icon");
            addUserButton.AddHandler(Button.ClickEvent, OnAddUserClick, HandlerStrategies);

            // A CheckBox with a custom template serves as an on/off button, and its IsChecked
            // state drives the settings popup.
            var settingToggle = Named(new CheckBox
            {
                Width = 24,
                Height = 24,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 8, 0),
                Background = new ImmutableSolidColorBrush(TransparentWhite),
                Cursor = new Cursor(StandardCursorType.Hand),
                Template = CreateSettingToggleTemplate()
            }, "cbSetting");

            // The popup is anchored below the settings toggle, and the -8 vertical offset lifts it
            // 8 px toward it.
            var settingPopup = Named(new Popup
            {
                PlacementTarget = settingToggle,
                Placement = PlacementMode.Bottom,
                HorizontalOffset = 0,
                VerticalOffset = -8,
                WindowManagerAddShadowHint = false,
                IsLightDismissEnabled = true,
                Child = Named(new SettingBox(), "ucSettingBox")
            }, "ppSetting");
            // This is a two-way link. Checking the toggle opens the popup, and when light dismiss
            // closes it, false is written back, so the toggle unchecks and the next click opens it
            // again.
            settingPopup.Bind(Popup.IsOpenProperty, new Binding("IsChecked") { Source = settingToggle, Mode = BindingMode.TwoWay });

            // Children run left to right in this order. The popup occupies no layout space here,
            // because its content renders in its own overlay.
            var toolbar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
                Children = { sslIcon, addUserButton, settingToggle, settingPopup }
            };
            // The toolbar is docked right so the DockPanel sizes it first, and the avatar and user
            // info then take the left side.
            DockPanel.SetDock(toolbar, Dock.Right);

            // This is the bottom layer of the avatar stack. It is never hidden, so it shows
            // through whenever every layer above is hidden or draws nothing.
            var defaultAvatar = CreateRoundImage(32);
            defaultAvatar.HorizontalAlignment = HorizontalAlignment.Left;
            defaultAvatar.VerticalAlignment = VerticalAlignment.Top;
            defaultAvatar.Source = LoadImage("ic_user_default_avatar.png");

            var initialsText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(Colors.White)
            };
            initialsText.Bind(TextBlock.TextProperty, new Binding("PropCurUserAvatar.AvatarText"));

            // A 30 × 30 badge with a 1 px left and top margin sits centred in the 32 px image slot
            // (1 + 30 + 1 = 32). A corner radius of 15, half the size, makes it a circle.
            var initialsBadge = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(15),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(1, 1, 0, 0),
                Child = initialsText
            };
            initialsBadge.Bind(Border.BackgroundProperty, new Binding("PropCurUserAvatar.AvatarBg") { Converter = StdWindowConverters.AvatarBgToBrush });
            // The "!" in the path negates the bool, so the initials hide while a credential is
            // pending.
            initialsBadge.Bind(Visual.IsVisibleProperty, new Binding("!PropCredentialPending"));

            var fallbackAvatar = CreateRoundImage(32);
            fallbackAvatar.HorizontalAlignment = HorizontalAlignment.Left;
            fallbackAvatar.VerticalAlignment = VerticalAlignment.Top;
            fallbackAvatar.Bind(Image.SourceProperty, new Binding("PropCurUserBitAvatar") { Converter = StdWindowConverters.ImageStringToBitmap });
            // And over two converted values: the fallback shows only when no credential is pending
            // and AvatarUrl is null or empty.
            fallbackAvatar.Bind(Visual.IsVisibleProperty, AllOf(BoolConverters.And,
                new Binding("PropCredentialPending") { Converter = StdWindowConverters.Negate },
                new Binding("PropCurUserAvatar.AvatarUrl") { Converter = StringConverters.IsNullOrEmpty }));

            // This is the top avatar layer and is visible whenever no credential is pending.
            // Whether it covers the initials or the fallback depends on whether the converted URL
            // yields an image.
            var userAvatar = CreateRoundImage(32);
            userAvatar.HorizontalAlignment = HorizontalAlignment.Left;
            userAvatar.VerticalAlignment = VerticalAlignment.Top;
            userAvatar.Bind(Image.SourceProperty, new Binding("PropCurUserAvatar.AvatarUrl") { Converter = StdWindowConverters.ImageStringToBitmap });
            userAvatar.Bind(Visual.IsVisibleProperty, new Binding("!PropCredentialPending"));

            var siteDefaultIcon = CreateRoundImage(14);
            siteDefaultIcon.Source = LoadImage("ic_org_default_icon.png");
            // The default site icon follows only PropCurSiteIcon being null or empty, even while a
            // credential is pending. The real icon below is gated on the pending flag instead.
            siteDefaultIcon.Bind(Visual.IsVisibleProperty, new Binding("PropCurSiteIcon") { Converter = StringConverters.IsNullOrEmpty });

            var siteIcon = CreateRoundImage(14);
            siteIcon.Bind(Image.SourceProperty, new Binding("PropCurSiteIcon") { Converter = StdWindowConverters.ImageStringToBitmap });
            siteIcon.Bind(Visual.IsVisibleProperty, new Binding("!PropCredentialPending"));

            // A 16 px badge is pinned to the avatar's bottom-right corner. The negative margins
            // push it 2 px right and 1 px down past the 36 px grid. The ellipse behind the 14 px
            // icons leaves a 1 px rim around them.
            var siteBadge = new Grid
            {
                Width = 16,
                Height = 16,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -2, -1),
                Children =
                {
                    new Ellipse { Fill = new ImmutableSolidColorBrush(0xE6FFFFFFu) },
                    siteDefaultIcon,
                    siteIcon
                }
            };

            // In a shared grid cell, later children draw above earlier ones. This order is
            // therefore the stacking order: default, initials, fallback, URL avatar, then the site
            // badge on top.
            var avatarGrid = new Grid
            {
                VerticalAlignment = VerticalAlignment.Center,
                Width = 36,
                Height = 36,
                Children = { defaultAvatar, initialsBadge, fallbackAvatar, userAvatar, siteBadge }
            };

            // Long names stay on one line and are cut at 170 px with an ellipsis.
            var displayName = new TextBlock
            {
                MaxWidth = 170,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0),
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            displayName.Classes.Add("heading-medium");
            displayName.Bind(TextBlock.TextProperty, new Binding("PropCurUserName"));
            BindResource(displayName, TextBlock.ForegroundProperty, "text_body");
            displayName.Bind(Visual.IsVisibleProperty, new Binding("!PropCredentialPending"));

            var siteToggle = Named(new CheckBox
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                MinWidth = 0,
                MinHeight = 16,
                Cursor = new Cursor(StandardCursorType.Hand),
                Background = new ImmutableSolidColorBrush(TransparentWhite),
                Template = CreateSiteToggleTemplate()
            }, "cbSite");
            // With a single site the toggle ignores the pointer, so the site menu cannot be
            // opened. The toggle is also disabled while PropCredentialLoading is true.
            siteToggle.Bind(InputElement.IsHitTestVisibleProperty, new Binding("PropHasMultipleSites"));
            siteToggle.Bind(InputElement.IsEnabledProperty, new Binding("!PropCredentialLoading"));

            // The menu is anchored to the whole header bar rather than the small toggle, so it
            // opens below the header. The -10 offset lifts it 10 px.
            var sitePopup = Named(new Popup
            {
                PlacementTarget = headerBar,
                Placement = PlacementMode.Bottom,
                HorizontalOffset = 0,
                VerticalOffset = -10,
                WindowManagerAddShadowHint = false,
                IsLightDismissEnabled = true,
                Child = Named(new SiteMenuPopup(), "ucSiteMenuPopup")
            }, "ppSiteMenu");
            // Same two-way IsChecked/IsOpen pairing as the settings toggle, including the uncheck
            // on light dismiss.
            sitePopup.Bind(Popup.IsOpenProperty, new Binding("IsChecked") { Source = siteToggle, Mode = BindingMode.TwoWay });

            var userInfo = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(6, 4, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Children = { displayName, siteToggle, sitePopup }
            };

            // DockPanel docks its children in order. The toolbar goes right, the avatar grid takes
            // the default left, and userInfo, as the last child, fills the rest.
            headerBar.Children.Add(new DockPanel
            {
                Height = 44,
                Margin = new Thickness(8, 4, 8, 0),
                Children = { toolbar, avatarGrid, userInfo }
            });

            // Body: notices, banners, resources and error panels.
            var adminAccess = Named(new AdminAccessBox { Margin = new Thickness(0, 0, 0, 4) }, "ucAdminAccess");
            // The box shows only when no credential is pending and PropAdminAccessVisible is true.
            adminAccess.Bind(Visual.IsVisibleProperty, AllOf(BoolConverters.And,
                new Binding("PropCredentialPending") { Converter = StdWindowConverters.Negate },
                new Binding("PropAdminAccessVisible")));

            var mdmEnrollNotice = Named(new NoticeItem
            {
                NoticeText = "notice.mdm.enroll",
                ActionText = "notice.mdm.enroll.click"
            }, "ucNoticeMdmEnroll");

            var noticePanel = Named(new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 4),
                Children = { mdmEnrollNotice }
            }, "spNotice");
            // The notice row hides whenever the credential error shows, even if PropCanShowNotice
            // is true.
            noticePanel.Bind(Visual.IsVisibleProperty, AllOf(BoolConverters.And,
                new Binding("PropCanShowNotice"),
                new Binding("PropCanShowCredentialError") { Converter = StdWindowConverters.Negate }));

            var notificationsNotice = Named(new NoticeItem
            {
                Margin = new Thickness(0, 0, 0, 4),
                NoticeText = "notice.notifications_unavailable"
            }, "ucNoticeNotificationsUnavailable");
            notificationsNotice.Bind(Visual.IsVisibleProperty, new Binding("PropShowNotificationsUnavailable"));

            var sessionExpiryBanner = Named(new SessionExpiryBannerBox { Margin = new Thickness(0, 0, 0, 4) }, "ucSessionExpiryBanner");
            // Both session banners follow the same pending gate as adminAccess, each with its own
            // flag.
            sessionExpiryBanner.Bind(Visual.IsVisibleProperty, AllOf(BoolConverters.And,
                new Binding("PropCredentialPending") { Converter = StdWindowConverters.Negate },
                new Binding("PropSessionExpiryWarningVisible")));

            var sessionTimeoutBanner = Named(new SessionTimeoutBannerBox { Margin = new Thickness(0, 0, 0, 4) }, "ucSessionTimeoutBanner");
            sessionTimeoutBanner.Bind(Visual.IsVisibleProperty, AllOf(BoolConverters.And,
                new Binding("PropCredentialPending") { Converter = StdWindowConverters.Negate },
                new Binding("PropSessionTimeoutVisible")));

            var consoleCertBanner = Named(new ConsoleCertErrorBannerBox { Margin = new Thickness(0, 0, 0, 4) }, "ucConsoleCertErrorBanner");
            // This banner has no pending gate, so only PropConsoleCertErrorVisible decides whether
            // it shows.
            consoleCertBanner.Bind(Visual.IsVisibleProperty, new Binding("PropConsoleCertErrorVisible"));

            // The box fades over 200 ms whenever its Opacity changes. It shares a cell with the
            // resource panel, so the two can cross-fade.
            var credentialPending = Named(new CredentialPendingBox
            {
                VerticalAlignment = VerticalAlignment.Top,
                Transitions = new global::Avalonia.Animation.Transitions
                {
                    new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(200) }
                }
            }, "ucCredentialPending");

            // Hidden and not bound here, so it stays hidden until its IsVisible is set directly.
            var ethernetBox = Named(new EthernetBox { IsVisible = false }, "ucEthernet");

            var wifiBox = Named(new WifiBox(), "ucWifi");
            // The DataContext binding resolves against the parent's context. The IsVisible binding
            // on the next line uses this control's own DataContext, so PropCanShowWifi is read
            // from the object WiFiModel returns, not from the window's context.
            wifiBox.Bind(DataContextProperty, new Binding("WiFiModel"));
            wifiBox.Bind(Visual.IsVisibleProperty, new Binding("PropCanShowWifi"));

            var vpnBox = Named(new VpnBox(), "ucVpn");
            // As with the Wi-Fi box, PropCanShowVpn is read from the VpnModel object.
            vpnBox.Bind(DataContextProperty, new Binding("VpnModel"));
            vpnBox.Bind(Visual.IsVisibleProperty, new Binding("PropCanShowVpn"));

            var unasSmbBox = Named(new UnasSmbBox(), "ucUnasSmb");
            // There is no DataContext rebinding here, so this flag is read from the window's
            // context.
            unasSmbBox.Bind(Visual.IsVisibleProperty, new Binding("PropCanShowBraririaDrive"));

            // The panel starts hidden and fully transparent. The 200 ms transition animates only
            // changes to Opacity; flipping IsVisible alone is not animated.
            var resourcePanel = Named(new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Top,
                IsVisible = false,
                Opacity = 0,
                Transitions = new global::Avalonia.Animation.Transitions
                {
                    new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(200) }
                },
                Children = { ethernetBox, wifiBox, vpnBox, unasSmbBox }
            }, "spResource");

            // Both children share the host's single cell, so the pending box and the resource
            // panel overlay each other. The -4 top margin cancels the 4 px bottom margin of the
            // banner above. The 250 ms eased transition reacts only to changes of an explicit
            // Height value; resizing from automatic layout does not animate.
            var bodySwapHost = Named(new Grid
            {
                Margin = new Thickness(0, -4, 0, 0),
                Transitions = new global::Avalonia.Animation.Transitions
                {
                    new DoubleTransition
                    {
                        Property = Layoutable.HeightProperty,
                        Duration = TimeSpan.FromMilliseconds(250),
                        Easing = new CubicEaseInOut()
                    }
                },
                Children = { credentialPending, resourcePanel }
            }, "bodySwapHost");

            // Hidden and unbound like the ethernet box.
            var reportIssue = Named(new ReportIssueBox { IsVisible = false }, "ucReportIssue");

            // Credential error panel.
            var credErrorIcon = CreateAlertIcon();
            Grid.SetColumn(credErrorIcon, 0);
            // The icon and the error text follow PropCanShowCredentialError. noResources, also in
            // column 1, requires that flag to be false, so in any one state only one of the two
            // column-1 contents shows.
            credErrorIcon.Bind(Visual.IsVisibleProperty, new Binding("PropCanShowCredentialError"));

            var credErrorTitle = Named(new TextBlock
            {
                Margin = new Thickness(0, 0, 0, 8),
                FontSize = 12,
                LineHeight = 16,
                FontWeight = FontWeight.Bold,
                TextWrapping = TextWrapping.Wrap
            }, "tbCredErrorTitle");
            credErrorTitle.Bind(TextBlock.TextProperty, new Binding("PropCredentialErrorTitle"));
            BindResource(credErrorTitle, TextBlock.ForegroundProperty, "text_body");
            // Title and message each collapse when their string is null or empty, so a
            // message-only error leaves no blank title line.
            credErrorTitle.Bind(Visual.IsVisibleProperty, new Binding("PropCredentialErrorTitle") { Converter = StringConverters.IsNotNullOrEmpty });

            var credErrorMessage = Named(new TextBlock { TextWrapping = TextWrapping.Wrap }, "tbCredErrorMsg");
            credErrorMessage.Classes.Add("caption");
            credErrorMessage.Bind(TextBlock.TextProperty, new Binding("PropCredentialErrorMsg"));
            BindResource(credErrorMessage, TextBlock.ForegroundProperty, "text_body");
            credErrorMessage.Bind(Visual.IsVisibleProperty, new Binding("PropCredentialErrorMsg") { Converter = StringConverters.IsNotNullOrEmpty });

            var credErrorAction = Named(new TextBlock
            {
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Cursor = new Cursor(StandardCursorType.Hand)
            }, "tbCredErrorAction");
            credErrorAction.Classes.Add("caption");
            credErrorAction.Bind(TextBlock.TextProperty, new Binding("PropCredentialErrorAction"));
            BindResource(credErrorAction, TextBlock.ForegroundProperty, "accent_brand");
            credErrorAction.Bind(Visual.IsVisibleProperty, new Binding("PropCanShowErrorAddNewCred"));
            // A TextBlock raises no Click event, so the pointer-release event and the hand cursor
            // stand in for one. The expired panel's link uses the same handler.
            credErrorAction.AddHandler(PointerReleasedEvent, OnAddNewCredentialPointerReleased, HandlerStrategies);

            // The 260 px width fits the space available. The window is 368, minus 48 outer
            // padding, 2 border and 14 body padding, leaving 304. The panel needs 16 padding + 2
            // border + 16 icon + 8 margin + 260 = 302, so 2 px are left over.
            var credErrorText = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(8, 2, 0, 0),
                Width = 260,
                Children = { credErrorTitle, credErrorMessage, credErrorAction }
            };
            Grid.SetColumn(credErrorText, 1);
            credErrorText.Bind(Visual.IsVisibleProperty, new Binding("PropCanShowCredentialError"));

            var noResources = Named(new NoResourcesBox { Padding = new Thickness(4) }, "ucNoResourcesBox");
            Grid.SetColumn(noResources, 1);
            // PropIsUnasDevice is passed into the box's own IsUnasDevice property.
            noResources.Bind(NoResourcesBox.IsUnasDeviceProperty, new Binding("PropIsUnasDevice"));
            noResources.Bind(Visual.IsVisibleProperty, AllOf(BoolConverters.And,
                new Binding("PropCanShowCredentialError") { Converter = StdWindowConverters.Negate },
                new Binding("PropHasNoResource")));

            var errorCondition = Named(new Border
            {
                Padding = new Thickness(8),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    Children = { credErrorIcon, credErrorText, noResources }
                }
            }, "bdErrorCondition");
            ApplyPanelStyle(errorCondition);
            // ErrorConditionVisible receives these five values in exactly this order. Adding,
            // removing or reordering bindings changes what the converter sees.
            errorCondition.Bind(Visual.IsVisibleProperty, AllOf(StdWindowConverters.ErrorConditionVisible,
                new Binding("PropCredentialLoading"),
                new Binding("PropCredentialPending"),
                new Binding("PropCanShowCredentialError"),
                new Binding("PropHasNoResource"),
                new Binding("PropCanShowResource")));

            // Expired credential panel.
            var expiredIcon = CreateAlertIcon();
            // Same two-column icon-and-text layout as the credential error panel, but every text
            // comes from a resource key instead of a view-model property.
            Grid.SetColumn(expiredIcon, 0);

            var expiredTitle = new TextBlock
            {
                FontSize = 12,
                LineHeight = 16,
                FontWeight = FontWeight.Bold,
                TextWrapping = TextWrapping.Wrap
            };
            BindResource(expiredTitle, TextBlock.TextProperty, "error.credential.rotate.title.expired");
            BindResource(expiredTitle, TextBlock.ForegroundProperty, "text_body");

            var askNewCredential = new TextBlock
            {
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            askNewCredential.Classes.Add("caption");
            BindResource(askNewCredential, TextBlock.TextProperty, "error.credential.ask_new_credential");
            BindResource(askNewCredential, TextBlock.ForegroundProperty, "text_body");

            var addNewCredential = new TextBlock
            {
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            addNewCredential.Classes.Add("caption");
            BindResource(addNewCredential, TextBlock.TextProperty, "error.credential.add_new_credential");
            BindResource(addNewCredential, TextBlock.ForegroundProperty, "accent_brand");
            addNewCredential.AddHandler(PointerReleasedEvent, OnAddNewCredentialPointerReleased, HandlerStrategies);

            var expiredText = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(8, 2, 0, 0),
                Width = 260,
                Children = { expiredTitle, askNewCredential, addNewCredential }
            };
            Grid.SetColumn(expiredText, 1);

            var errorUsableCondition = Named(new Border
            {
                Padding = new Thickness(8),
                Margin = new Thickness(0, 4, 0, 0),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    Children = { expiredIcon, expiredText }
                }
            }, "bdErrorUsableCondition");
            ApplyPanelStyle(errorUsableCondition);
            // This panel depends only on PropCanShowCredentialErrorUsable, independently of the
            // panel above, so both show when both conditions are true.
            errorUsableCondition.Bind(Visual.IsVisibleProperty, new Binding("PropCanShowCredentialErrorUsable"));

            // Dashboard update warning.
            var updateText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Width = 197,
                Margin = new Thickness(8, 0, 0, 0)
            };
            updateText.Classes.Add("caption");
            BindResource(updateText, TextBlock.TextProperty, "error.dashboard.update");
            BindResource(updateText, TextBlock.ForegroundProperty, "text_body");

            var learnMoreText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            learnMoreText.Classes.Add("caption");
            BindResource(learnMoreText, TextBlock.TextProperty, "common.button.learn_more");
            BindResource(learnMoreText, TextBlock.ForegroundProperty, "accent_brand");

            // Hovering the link, not clicking it, calls OnLearnMorePointerEntered. MaxWidth caps
            // the link text at 60 px.
            var learnMore = Named(new Border
            {
                Margin = new Thickness(7, 0, 0, 0),
                MaxWidth = 60,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = learnMoreText
            }, "bdLearnMore");
            learnMore.AddHandler(PointerEnteredEvent, OnLearnMorePointerEntered, HandlerStrategies);

            // No binding opens this popup, so IsOpen stays false until set directly. Light dismiss
            // closes it again on an outside click.
            var learnMorePopup = Named(new Popup
            {
                PlacementTarget = learnMore,
                Placement = PlacementMode.Top,
                IsLightDismissEnabled = true,
                Child = Named(new NoticePopup(), "ucPopupLearnMore")
            }, "ppLearnMore");

            var warnTip = Named(new Border
            {
                Padding = new Thickness(8),
                Margin = new Thickness(0, 4, 0, 0),
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { CreateAlertIcon(), updateText, learnMore, learnMorePopup }
                }
            }, "bdWarnTip");
            ApplyPanelStyle(warnTip);
            warnTip.Bind(Visual.IsVisibleProperty, new Binding("PropCanShowUpdate"));

            // Screen share requests.
            var controlRequest = Named(new ControlRequestBox(), "ucControlRequest");
            controlRequest.Bind(DataContextProperty, new Binding("ControlRequestModel"));
            // PropFeatureEnabled is read from ControlRequestModel here and from ScreenShareModel
            // on the next control, because each IsVisible binding uses the control's rebound
            // DataContext.
            controlRequest.Bind(Visual.IsVisibleProperty, new Binding("PropFeatureEnabled"));

            var screenShare = Named(new ScreenShareBox(), "ucScreenShare");
            screenShare.Bind(DataContextProperty, new Binding("ScreenShareModel"));
            screenShare.Bind(Visual.IsVisibleProperty, new Binding("PropFeatureEnabled"));

            var screenShareGate = Named(new Grid
            {
                Children = { new StackPanel { Children = { controlRequest, screenShare } } }
            }, "ucScreenShareGate");
            // The gate hides both screen-share controls while a credential is pending, whatever
            // their own flags say.
            screenShareGate.Bind(Visual.IsVisibleProperty, new Binding("!PropCredentialPending"));

            // This is the top-to-bottom order of the body. Hidden children take no space, so only
            // visible panels add height, and SizeToContent turns that height into window height.
            var contentPanel = new StackPanel
            {
                Children =
                {
                    adminAccess,
                    noticePanel,
                    notificationsNotice,
                    sessionExpiryBanner,
                    sessionTimeoutBanner,
                    consoleCertBanner,
                    bodySwapHost,
                    reportIssue,
                    errorCondition,
                    errorUsableCondition,
                    warnTip,
                    screenShareGate
                }
            };

            // The toast shares the grid cell with contentPanel and sits at its bottom centre, so
            // it overlays the content instead of adding height.
            var connectingToast = Named(new UConnectingToast
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom
            }, "ucConnectingToast");
            connectingToast.Bind(Visual.IsVisibleProperty, new Binding("PropShowLoadingToast"));
            // UConnectingToastConverters.LoadingToState maps the loading flag onto the toast's
            // state property.
            connectingToast.Bind(UConnectingToast.StateProperty, new Binding("PropCredentialLoading") { Converter = UConnectingToastConverters.LoadingToState });

            var body = new Border
            {
                Padding = new Thickness(7, 7, 7, 9),
                CornerRadius = new CornerRadius(12),
                Child = new Grid { Children = { contentPanel, connectingToast } }
            };
            // Row 1 is the star row below the fixed 44 px header row, and it holds the whole body.
            Grid.SetRow(body, 1);

            // Window chrome.
            var rootGrid = new Grid
            {
                RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(44, GridUnitType.Pixel),
                    new RowDefinition(1, GridUnitType.Star)
                },
                Children = { headerBar, body }
            };

            // Clipping to bounds with the bound corner radius cuts the header and body to the
            // rounded shape, so their corners do not poke out.
            var clipBorder = new Border { ClipToBounds = true, Child = rootGrid };
            BindResource(clipBorder, Border.CornerRadiusProperty, "radius_large");

            // The stroke, background and shadow sit on this outer border, outside the clipping
            // border, so the clip does not cut them.
            var chromeBorder = new Border
            {
                BorderThickness = new Thickness(1),
                BoxShadow = BoxShadows.Parse("0 12 20 0 #40000000"),
                Child = clipBorder
            };
            BindResource(chromeBorder, Border.CornerRadiusProperty, "radius_large");
            BindResource(chromeBorder, Border.BorderBrushProperty, "chrome_border");
            BindResource(chromeBorder, Border.BackgroundProperty, "depth_bg_0");

            // The padding leaves room for the shadow, which is offset 12 px down with a 20 px
            // blur. It reaches about 20 − 12 = 8 px above, 20 px to each side and 12 + 20 = 32 px
            // below, all inside the 14, 24 and 36 px of transparent padding.
            Content = new Border
            {
                Background = new ImmutableSolidColorBrush(TransparentWhite),
                Padding = new Thickness(24, 14, 24, 36),
                Child = chromeBorder
            };

            // Every Named call above has already registered by this point. Complete marks the
            // scope finished, and NameScope refuses registrations after that.
            NameScope.SetNameScope(this, scope);
            scope.Complete();
        }

        /// <summary>
        /// GetResourceObservable looks the key up from the target through its ancestors and
        /// application resources. It pushes a new value whenever that resource changes, so bound
        /// brushes, radii and texts follow resource swaps.
        /// </summary>
        private static void BindResource(Control target, AvaloniaProperty property, string key)
        {
            target.Bind(property, target.GetResourceObservable(key));
        }

        /// <summary>
        /// The three alert panels share this look: a raised background, a neutral 1 px border and a
        /// medium corner radius.
        /// </summary>
        private static void ApplyPanelStyle(Border border)
        {
            BindResource(border, Border.BackgroundProperty, "depth_bg_1");
            BindResource(border, Border.BorderBrushProperty, "neutral_03");
            border.BorderThickness = new Thickness(1);
            BindResource(border, Border.CornerRadiusProperty, "radius_medium");
        }

        /// <summary>
        /// Wraps the bindings in one MultiBinding whose converter receives their values in argument
        /// order. With BoolConverters.And, the target is true only when every value is true.
        /// </summary>
        private static MultiBinding AllOf(IMultiValueConverter converter, params IBinding[] bindings)
        {
            var multi = new MultiBinding { Converter = converter };
            foreach (var binding in bindings)
                multi.Bindings.Add(binding);
            return multi;
        }

        /// <summary>
        /// Each call opens the asset and decodes a new Bitmap, with no caching, so template code
        /// that calls it decodes again on every application. An unknown file name makes
        /// AssetLoader.Open throw.
        /// </summary>
        private static IImage LoadImage(string fileName)
        {
            return new Bitmap(AssetLoader.Open(new Uri("avares://MELRAVAN.Avalonia/Resources/imgs/" + fileName)));
        }

        /// <summary>
        /// The clip ellipse is centred at half the size. For size 32 that is a radius of 16 at (16,
        /// 16), touching all four edges. UniformToFill first crops non-square sources to cover the
        /// square.
        /// </summary>
        private static Image CreateRoundImage(double size)
        {
            var radius = size / 2;
            return new Image
            {
                Width = size,
                Height = size,
                Stretch = Stretch.UniformToFill,
                Clip = new EllipseGeometry
                {
                    Center = new Point(radius, radius),
                    RadiusX = radius,
                    RadiusY = radius
                }
            };
        }

        /// <summary>The settings toggle: a "more" glyph on a transparent square.</summary>
        private static IControlTemplate CreateSettingToggleTemplate()
        {
            // The template builds a fresh tree for each CheckBox it is applied to. Binding the
            // square's Background to the toggle's Background carries the transparent brush inside,
            // so the whole square, not just the glyph, takes clicks.
            return new FuncControlTemplate<CheckBox>((toggle, _) =>
            {
                var glyph = new TextBlock
                {
                    Text = "\u22EF",
                    FontSize = 16,
                    FontWeight = FontWeight.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                BindResource(glyph, TextBlock.ForegroundProperty, "text_3");
                var square = new Border { Child = glyph, CornerRadius = new CornerRadius(4) };
                square.Bind(Border.BackgroundProperty, toggle.GetObservable(TemplatedControl.BackgroundProperty));
                return square;
            });
        }

        /// <summary>The site selector toggle: current site name and a chevron.</summary>
        private static IControlTemplate CreateSiteToggleTemplate()
        {
            // Template children inherit the templated control's DataContext, so PropCurSiteName
            // and PropHasMultipleSites resolve against the window's context. The chevron hides
            // with a single site, matching the toggle's disabled hit testing.
            return new FuncControlTemplate<CheckBox>((toggle, _) =>
            {
                var name = new TextBlock
                {
                    MaxWidth = 170,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                };
                name.Classes.Add("caption");
                name.Bind(TextBlock.TextProperty, new Binding("PropCurSiteName"));
                BindResource(name, TextBlock.ForegroundProperty, "text_3");
                var chevron = new Image { Width = 16, Height = 16, Source = LoadImage("ic_menu_down.png") };
                chevron.Bind(Visual.IsVisibleProperty, new Binding("PropHasMultipleSites"));
                var strip = new StackPanel { Orientation = Orientation.Horizontal, Children = { name, chevron } };
                // The same background pass-through as the settings template makes the whole strip,
                // including the gap between name and chevron, clickable.
                strip.Bind(Panel.BackgroundProperty, toggle.GetObservable(TemplatedControl.BackgroundProperty));
                return strip;
            });
        }

        /// <summary>
        /// Returns a new image on each call, because a control can have only one visual parent and
        /// each alert panel needs its own icon.
        /// </summary>
        private static Image CreateAlertIcon()
        {
            return new Image
            {
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Source = LoadImage("ic_alert.png")
            };
        }
    }
}

/*
 * A message-bubble control whose NoticeText and ActionText properties hold resource keys rather
 * than display text. Each key is turned into a string with Resource.GetString and written into the
 * named TextBlocks tbNotice and tbAction. That happens whenever either property changes and once
 * more after the template is applied, so the shown text follows the current keys. A left-button
 * release handled by OnActionPointerReleased calls the OnAction callback.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Identity.Net;

namespace MELRAVAN.Avalonia.View.UserControls
{
    public partial class NoticeItem : UserControl
    {
        // 提示文案资源Key（消息气泡内显示的文本对应的资源Key）。
        public static readonly StyledProperty<string> NoticeTextProperty =
            AvaloniaProperty.Register<NoticeItem, string>(nameof(NoticeText), string.Empty);

        public string NoticeText
        {
            get => GetValue(NoticeTextProperty);
            set => SetValue(NoticeTextProperty, value);
        }

        // 操作链接文案资源Key（右侧链接按钮显示的文本对应的资源Key）。
        public static readonly StyledProperty<string> ActionTextProperty =
            AvaloniaProperty.Register<NoticeItem, string>(nameof(ActionText), string.Empty);

        public string ActionText
        {
            get => GetValue(ActionTextProperty);
            set => SetValue(ActionTextProperty, value);
        }

        // 整条消息气泡的背景色。
        public static readonly StyledProperty<IBrush> ItemBackgroundProperty =
            AvaloniaProperty.Register<NoticeItem, IBrush>(nameof(ItemBackground), new ImmutableSolidColorBrush(Color.FromRgb(0, 111, 255)));

        public IBrush ItemBackground
        {
            get => GetValue(ItemBackgroundProperty);
            set => SetValue(ItemBackgroundProperty, value);
        }

        // 点击操作链接按钮时通知外部。
        public Action? OnAction { get; set; }

        /// <summary>
        /// Loading the markup here creates the named children that ResolveNoticeText and
        /// ResolveActionText look up with FindControl.
        /// </summary>
        public NoticeItem()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>模板应用完成后立即解析资源 Key。</summary>
        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            // Re-resolving both keys here covers any earlier property change whose lookup found no
            // TextBlock and so left its text untouched.
            ResolveNoticeText(NoticeText);
            ResolveActionText(ActionText);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            // Only the two key properties trigger a lookup. ItemBackground and all other
            // properties pass through to the base handling alone.
            if (change.Property == NoticeTextProperty)
            {
                ResolveNoticeText(change.GetNewValue<string>());
            }
            else if (change.Property == ActionTextProperty)
            {
                ResolveActionText(change.GetNewValue<string>());
            }
        }

        private void ResolveNoticeText(string? key)
        {
            if (this.FindControl<TextBlock>("tbNotice") is { } tb)
            {
                // A null or empty key clears the text instead of querying resources. For example,
                // a key of "" shows an empty string. Any other key shows whatever
                // Resource.GetString returns for it. If no TextBlock named tbNotice is found,
                // nothing changes.
                tb.Text = string.IsNullOrEmpty(key) ? string.Empty : Resource.GetString(key);
            }
        }

        private void ResolveActionText(string? key)
        {
            if (this.FindControl<TextBlock>("tbAction") is { } tb)
            {
                tb.Text = string.IsNullOrEmpty(key) ? string.Empty : Resource.GetString(key);
            }
        }

        private void OnActionPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            // Checks the button that started the press, so only a left-click release invokes
            // OnAction. Right and middle clicks do nothing, and so does a null OnAction.
            if (e.InitialPressMouseButton == MouseButton.Left)
            {
                OnAction?.Invoke();
            }
        }
    }
}

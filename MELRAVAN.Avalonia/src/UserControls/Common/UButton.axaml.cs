/*
 * Draws a tappable button whose background brushes for the active, hover and disabled states come
 * from a style (Primary or Secondary) or from one custom brush. The constructor loads the markup
 * and calls ReloadBgColor. ReloadBgColor runs again whenever ButtonStyle or CustomBgColor changes.
 * It asks ResolveStateColors for the three brushes and writes them, with IsSecondary, into
 * properties that only this class sets. Colours come from theme resources through Token, with
 * fixed RGB fallbacks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System;

namespace MELRAVAN.Avalonia.View.UserControls.Common
{
    /// <summary>The two looks of a <see cref="UButton"/>.</summary>
    public enum ButtonStyleType
    {
        Primary,
        Secondary,
    }

    public partial class UButton : UserControl
    {
        // ====================🔹 Cores 动态属性 🔹====================
        internal static readonly StyledProperty<IBrush> ActiveBgColorProperty =
            AvaloniaProperty.Register<UButton, IBrush>(nameof(ActiveBgColor), Token("accent", 0, 111, 255));
        /// <summary>
        /// As an expression-bodied property, this calls Token again on every read, so it uses the
        /// theme variant current at that moment. The registered default above is resolved only
        /// once, at type initialisation.
        /// </summary>
        private static IBrush PrimaryActiveColor => Token("accent", 0, 111, 255);

        internal static readonly StyledProperty<IBrush> HoverBgColorProperty =
            AvaloniaProperty.Register<UButton, IBrush>(nameof(HoverBgColor), PrimaryHoverColor);
        /// <summary>
        /// Unlike the other Primary colours, hover has no theme key and is always opaque RGB
        /// 51,140,255.
        /// </summary>
        private static IBrush PrimaryHoverColor => new SolidColorBrush(Color.FromRgb(51, 140, 255), 1);

        internal static readonly StyledProperty<IBrush> DisabledBgColorProperty =
            AvaloniaProperty.Register<UButton, IBrush>(nameof(DisabledBgColor), Token("accent_muted", 153, 197, 255));
        private static IBrush PrimaryDisabledColor => Token("accent_muted", 153, 197, 255);

        // ====================🔹 Secondary 动态色 🔹====================
        private static IBrush SecondaryActiveColor => Brushes.Transparent;
        /// <summary>
        /// Secondary active is transparent, so in that style only the hover and disabled states
        /// tint the background.
        /// </summary>
        private static IBrush SecondaryHoverColor => Token("materials_medium", 246, 246, 247);
        private static IBrush SecondaryDisabledColor => Token("depth_bg_0", 251, 251, 251);

        /// <summary>
        /// Looks the key up in the application resources for the current theme variant. It falls
        /// back to an opaque solid brush of the given RGB when there is no application, the key is
        /// missing, or the value is not an IBrush.
        /// </summary>
        private static IBrush Token(string key, byte r, byte g, byte b)
            => (Application.Current?.TryGetResource(key, Application.Current.ActualThemeVariant, out var value) == true
                ? value as IBrush
                : null) ?? new SolidColorBrush(Color.FromRgb(r, g, b), 1);

        // ====================🔹 只读属性 🔹====================
        public IBrush ActiveBgColor
        {
            get => GetValue(ActiveBgColorProperty);
            // The setter is private; within this class only ReloadBgColor writes these brush
            // properties.
            private set => SetValue(ActiveBgColorProperty, value);
        }

        public IBrush HoverBgColor
        {
            get => GetValue(HoverBgColorProperty);
            private set => SetValue(HoverBgColorProperty, value);
        }

        public IBrush DisabledBgColor
        {
            get => GetValue(DisabledBgColorProperty);
            private set => SetValue(DisabledBgColorProperty, value);
        }

        // ====================🔹 可配置属性 🔹====================
        public static readonly StyledProperty<string> ButtonTextProperty =
        AvaloniaProperty.Register<UButton, string>(nameof(ButtonText), defaultValue: string.Empty);

        /// <summary>
        /// 按钮显示文本
        /// </summary>
        public string ButtonText
        {
            get => GetValue(ButtonTextProperty);
            set => SetValue(ButtonTextProperty, value);
        }
        public static readonly StyledProperty<ButtonStyleType> ButtonStyleProperty =
            AvaloniaProperty.Register<UButton, ButtonStyleType>(nameof(ButtonStyle), ButtonStyleType.Primary);

        /// <summary>
        /// 当前button颜色画风
        /// </summary>
        public ButtonStyleType ButtonStyle
        {
            get => GetValue(ButtonStyleProperty);
            set => SetValue(ButtonStyleProperty, value);
        }

        /// <summary>
        /// 是否处于加载状态
        /// </summary>
        public static readonly StyledProperty<bool> IsProcessingProperty =
            AvaloniaProperty.Register<UButton, bool>(nameof(IsProcessing), false);

        public bool IsProcessing
        {
            get => GetValue(IsProcessingProperty);
            set => SetValue(IsProcessingProperty, value);
        }

        /// <summary>
        /// 是否处于Secondary状态
        /// </summary>
        public static readonly StyledProperty<bool> IsSecondaryProperty =
            AvaloniaProperty.Register<UButton, bool>(nameof(IsSecondary), false);

        public bool IsSecondary
        {
            get => GetValue(IsSecondaryProperty);
            // Derived from ButtonStyle inside ReloadBgColor, so it is true exactly when the style
            // is Secondary.
            private set => SetValue(IsSecondaryProperty, value);
        }

        // 是否覆盖各状态颜色
        public static readonly StyledProperty<IBrush?> CustomBgColorProperty =
            AvaloniaProperty.Register<UButton, IBrush?>(nameof(CustomBgColor), null);

        /// <summary>
        /// 如果设置，则所有状态强制该颜色
        /// </summary>
        public IBrush? CustomBgColor
        {
            get => GetValue(CustomBgColorProperty);
            set => SetValue(CustomBgColorProperty, value);
        }

        // ====================🔹 外部绑定的事件 🔹====================
        public Action? OnButtonClicked { get; set; }

        // ====================🔹 构造函数 🔹====================
        public UButton()
        {
            AvaloniaXamlLoader.Load(this);
            // Resolves the brushes and IsSecondary once at construction, so they are set even if
            // ButtonStyle and CustomBgColor are never changed later.
            ReloadBgColor();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            // Only these two inputs affect the resolved brushes. Other changes, such as IsEnabled
            // or IsProcessing, leave them as they are.
            if (change.Property == ButtonStyleProperty || change.Property == CustomBgColorProperty)
                ReloadBgColor();
        }

        // ====================🔹 背景色绑定 🔹====================
        private void OnBorderTapped(object? sender, TappedEventArgs e)
        {
            // Taps are dropped while the control is disabled or IsProcessing is true. If no
            // callback is assigned, nothing happens.
            if (IsEnabled && !IsProcessing)
                OnButtonClicked?.Invoke();
        }

        private void ReloadBgColor()
        {
            IsSecondary = ButtonStyle == ButtonStyleType.Secondary;

            var (activeColor, hoverColor, disabledColor) = ResolveStateColors(ButtonStyle, CustomBgColor);

            ActiveBgColor = activeColor;
            HoverBgColor = hoverColor;
            DisabledBgColor = disabledColor;
        }

        internal static (IBrush ActiveBgColor, IBrush HoverBgColor, IBrush DisabledBgColor) ResolveStateColors(
            ButtonStyleType style,
            IBrush? customBgColor)
        {
            // A custom brush overrides the style for all three states. For example, a red brush
            // gives (red, red, red) even for Secondary.
            if (customBgColor != null)
                return (customBgColor, customBgColor, customBgColor);

            // Any style other than Primary gets the Secondary set. For example, Secondary without
            // a custom brush yields Transparent, materials_medium (or 246,246,247) and depth_bg_0
            // (or 251,251,251).
            return style != ButtonStyleType.Primary
                ? (SecondaryActiveColor, SecondaryHoverColor, SecondaryDisabledColor)
                : (PrimaryActiveColor, PrimaryHoverColor, PrimaryDisabledColor);
        }
    }
}

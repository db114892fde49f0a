/*
 * Code-behind for a feedback window that keeps at most one open instance through a static
 * reference. ShowOrFocus restores and activates an existing window, or creates one and clears the
 * reference when it closes. The constructor sets a fresh view model, and WireDataContext gives the
 * current model a close callback and a text getter, rewiring whenever DataContext changes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View
{
    /// <summary>
    /// 意见反馈窗口代码隐藏
    /// </summary>
    public partial class FeedbackWindow : Window
    {
        //当前仅允许存在一个实例
        private static FeedbackWindow? _active;

        //获得输入框实例以做绑定
        private readonly TextBox _rTextBox;

        private FeedbackWindowModel? _wiredModel;

        public FeedbackWindow()
        {
            AvaloniaXamlLoader.Load(this);

            // The null-forgiving operator assumes the markup defines a TextBox named "rTextBox".
            _rTextBox = this.FindControl<TextBox>("rTextBox")!;
            DataContext = new FeedbackWindowModel();

            DataContextChanged += (_, _) => WireDataContext();
            // This direct call is needed because DataContext was set before the handler was
            // attached.
            WireDataContext();
        }
        
        /// <summary>
        /// 显示或激活窗口
        /// </summary>
        public static void ShowOrFocus()
        {
            if (_active != null)
            {
                if (_active.WindowState == WindowState.Minimized)
                {
                    _active.WindowState = WindowState.Normal;
                }
                WindowSurface.SurfaceMain();
                _active.Activate();
                return;
            }

            _active = new FeedbackWindow();
            // Clearing the reference on close lets the next call create a new window.
            _active.Closed += (_, _) => _active = null;
            WindowSurface.ShowOwnedByMain(_active);
        }
        
        /// <summary>
        /// 设置 ViewModel 的回调
        /// </summary>
        private void WireDataContext()
        {
            // Detaching the callbacks means a replaced model can no longer close this window or
            // read its text.
            if (_wiredModel != null)
            {
                _wiredModel.CloseWindow = null;
                _wiredModel.GetFeedbackText = null;
                _wiredModel = null;
            }

            if (DataContext is FeedbackWindowModel model)
            {
                // Close runs only while the window is visible.
                model.CloseWindow = () => { if (IsVisible) Close(); };
                model.GetFeedbackText = () => _rTextBox.Text ?? string.Empty;
                _wiredModel = model;
            }
        }
        
        /// <summary>
        /// 拖拽卡片移动窗口
        /// C 绑定在卡片 Border 上
        /// </summary>
        private void OnCardPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }
    }
}

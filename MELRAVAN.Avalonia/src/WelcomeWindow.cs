/*
 * Hosts the welcome flow in one window whose content area swaps between page controls. The
 * constructor builds one view model, points its hide and switch-to-AD-login callbacks back at this
 * window, and sets it as the data context before the first page is shown. Because of that order,
 * every page passed to ChangePage shares the same model. When opened, the window is centered on
 * the monitor holding the main window. The header can be dragged with the left button, and the
 * close button closes the window.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using MELRAVAN.ViewModel;
using MELRAVAN.Avalonia.View;
using MELRAVAN.Common;

namespace MELRAVAN.Avalonia.View
{
    public partial class WelcomeWindow : Window
    {
        private readonly WelcomeWindowModel _model;

        public WelcomeWindow() : this(false) { }

        public WelcomeWindow(bool requestOrgInfo)
        {
            InitializeComponent(); 

            // PropOrgInfo gets the import context's IdP info only when org info is requested;
            // otherwise it is null.
            _model = new WelcomeWindowModel
            {
                PropOrgInfo = requestOrgInfo ? Common.Context.ImportContext.Instance.IdpInfo : null
            };

            _model.OnHideWindow = () =>
            {
                this.WindowState = WindowState.Minimized;
            };

            _model.OnSwitchAdLoginPage = () =>
            {
                ChangePage(new Pages.ADLoginPage());
            };

            // Must come before ChangePage, which copies DataContext onto the page; an earlier page
            // would get no model.
            this.DataContext = _model;

            // Requesting org info starts on the org-loading page; otherwise the welcome page is
            // shown.
            var initialPage = requestOrgInfo
                ? (Control)new Pages.OrgLoadingPage()
                : new Pages.WelcomePage();
            ChangePage(initialPage);
        }

        public void ChangePage(Control page)
        {
            // A null page leaves the current content and the header chrome unchanged.
            if (page == null)
            {
                return;
            }

            page.DataContext = this.DataContext;
            mainContent.Content = page;

            // Title bar chrome (header band + close button) belongs to the
            // welcome flow; org-loading and login pages occupy the whole window.
            bool welcomePage = page is Pages.WelcomePage;
            topSpacer.IsVisible = welcomePage;
            btnClose.IsVisible = welcomePage;
        }

        public void ShowOrgLoadingPage()
        {
            ChangePage(new Pages.OrgLoadingPage());
        }

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            // Centers on the main window's monitor, or on the primary or first screen when there
            // is none.
            WindowSurface.CenterOnHomeScreen(this);
        }

        private void OnHeaderPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Only a left-button press starts a window drag; other buttons do nothing.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                this.BeginMoveDrag(e);
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}

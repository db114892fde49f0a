using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using MELRAVAN.Avalonia.View.Pages;
using MELRAVAN.Common.Error;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View
{
    /// <summary>
    /// Standalone login window shell. Hosts CredentialVerifyPage or
    /// CredentialErrorPage.
    /// </summary>
    public partial class CredentialWindow : Window
    {
        public delegate void CB_VerifyCancel();
        public CB_VerifyCancel? OnVerifyCancel;

        /// <summary>
        /// The parameterless constructor defaults to a fresh sign-in that requires an authorization
        /// code.
        /// </summary>
        public CredentialWindow() : this(true)
        {
        }

        /// <summary>
        /// Renders the verify page.
        /// </summary>
        /// <param name="needCode">
        /// True for fresh sign-in (forces authorization code),
        /// false for normal startup (silent re-sign-in with stored tokens).
        /// </param>
        public CredentialWindow(bool needCode)
        {
            InitializeComponent();

            // The same view model instance is shared by the window and the verify page.
            var vm = new CredentialWindowModel
            {
                PropNeedCode = needCode,
            };
            DataContext = vm;

            var verifyPage = new CredentialVerifyPage(vm, needCode, false);
            ChangePage(verifyPage);
        }

        /// <summary>
        /// Opens a CredentialWindow positioned on the error page with a specific error.
        /// </summary>
        public CredentialWindow(CredentialErrorType initialError) : this(initialError, null) { }

        /// <summary>
        /// Opens a CredentialWindow positioned on the error page with a specific error
        /// and a custom header pill list.
        /// </summary>
        public CredentialWindow(CredentialErrorType initialError, IList<string>? pillItems)
        {
            InitializeComponent();
            // The error path does not set PropNeedCode, so the view model keeps its default.
            DataContext = new CredentialWindowModel();
            ChangePage(new CredentialErrorPage(initialError, pillItems));
        }

        // ------------------------------------------------------------------
        // Page navigation
        // ------------------------------------------------------------------

        public void TurnPage(Control page)
        {
            ChangePage(page);
        }

        /// <summary>
        /// A null page is ignored and the current page stays shown.
        /// </summary>
        private void ChangePage(Control? page)
        {
            if (page == null)
            {
                return;
            }

            // Each page shares the window's view model, so state survives page changes made
            // through TurnPage.
            page.DataContext = DataContext;
            // The name must match x:Name in the axaml. If it does not, the lookup returns null and
            // the page is silently not shown.
            var content = this.FindControl<ContentControl>("mainContent");
            if (content != null)
            {
                content.Content = page;
            }
        }

        // ------------------------------------------------------------------
        // Events
        // ------------------------------------------------------------------

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            // Explicit centering after open, in addition to the axaml's CenterScreen startup
            // location.
            WindowSurface.CenterOnHomeScreen(this);
        }

        /// <summary>
        /// The window has no system decorations. This transparent 44-pixel top strip is the only
        /// drag area, and only a left button starts a move.
        /// </summary>
        private void OnHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }
    }
}

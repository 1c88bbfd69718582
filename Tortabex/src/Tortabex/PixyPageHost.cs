global using TortabexPageHost = Tortabex.PixyPageHost;
global using TortabexPageFit = Tortabex.PixyPageFit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Tortabex
{
    /// <summary>
    /// The pages of a tool window: its home page, with further pages pushed on top (a title bar
    /// with a back step), other tool windows shown as pages, and modal pages that report a result.
    /// A window asks for it with Request; the window chrome then wraps its content in one.
    /// </summary>
    public sealed class PixyPageHost : DockPanel
    {
        private sealed class Page
        {
            public string Title;
            public UIElement Body;
            public Action Gone;
            public bool BackToHome;
            public Action<bool?> Done;
        }

        private static readonly DependencyProperty HostProperty =
            DependencyProperty.RegisterAttached("Host", typeof(PixyPageHost), typeof(PixyPageHost), new PropertyMetadata(null));
        private static readonly DependencyProperty ToolIdProperty =
            DependencyProperty.RegisterAttached("ToolId", typeof(string), typeof(PixyPageHost), new PropertyMetadata(null));

        private readonly UIElement _home;
        private readonly string _caption;
        private readonly List<Page> _stack = new List<Page>();
        private readonly TextBlock _title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 0, 0, 0) };
        private readonly Button _back = new Button { Content = "‹", Width = 28, Margin = new Thickness(4) };
        private readonly DockPanel _bar = new DockPanel();
        private readonly ContentControl _body = new ContentControl();

        /// <summary>Raised with the page now shown after every move.</summary>
        public event Action<UIElement> Navigated;

        public PixyPageHost(Window owner, UIElement home, string caption, string[] glyphs)
        {
            _home = home;
            _caption = caption;
            _back.Click += (_, __) => Back();
            _bar.Children.Add(_back);
            _bar.Children.Add(_title);
            SetDock(_bar, Dock.Top);
            Children.Add(_bar);
            Children.Add(_body);
            owner?.SetValue(HostProperty, this);
            Show();
        }

        public bool AtHome => _stack.Count == 0;

        public bool IsOpen(UIElement body) => _stack.Any(p => ReferenceEquals(p.Body, body));

        /// <summary>Shows a page on top; its back step returns home, or to the page below when backToHome is false.</summary>
        public void Push(string title, UIElement body, Action gone, bool backToHome)
            => Push(new Page { Title = title, Body = body, Gone = gone, BackToHome = backToHome });

        /// <summary>Closes the pages above this one.</summary>
        public void BackTo(UIElement body)
        {
            if (!IsOpen(body)) return;
            while (!ReferenceEquals(_stack[_stack.Count - 1].Body, body)) Pop(null);
            Show();
        }

        /// <summary>Shows another tool window's content as a page; the window closes when its page goes.</summary>
        public void ShowWindow(Window window, string caption, bool backToHome, PixyPageFit fit)
        {
            if (window == null) return;
            var content = window.Content as UIElement;
            window.Content = null;
            var page = new Page { Title = caption, Body = new PixyFitBox { Fit = fit, Child = content }, BackToHome = backToHome };
            page.Gone = () => { try { window.Close(); } catch (Exception) { } };
            window.Closed += (_, __) => { page.Gone = null; if (_stack.Contains(page)) Remove(page); };
            Push(page);
        }

        public static PixyPageHost Of(DependencyObject owner)
        {
            Window window = owner as Window ?? (owner != null ? Window.GetWindow(owner) : null);
            return window?.GetValue(HostProperty) as PixyPageHost;
        }

        /// <summary>Asks for pages in this tool window; the chrome wraps its content when it is built.</summary>
        public static void Request(Window window, string toolId) => window?.SetValue(ToolIdProperty, toolId);

        public static string ToolIdOf(DependencyObject owner)
        {
            Window window = owner as Window ?? (owner != null ? Window.GetWindow(owner) : null);
            return window?.GetValue(ToolIdProperty) as string;
        }

        /// <summary>The content wrapped in a page host when the window asked for one, else null.</summary>
        public static UIElement WrapIfRequested(Window window, UIElement content, string caption)
        {
            if (window == null || content == null || ToolIdOf(window) == null || Of(window) != null) return null;
            return new PixyPageHost(window, content, caption, null);
        }

        /// <summary>
        /// Shows a page (an element or a window's content) as a modal step of the owner's pages and
        /// reports its result when it finishes; without a page host it is shown as a dialog.
        /// </summary>
        public static void ShowModal(Window owner, object page, string caption, Action<bool?> done, PixyPageFit fit)
        {
            PixyPageHost host = Of(owner);
            if (host == null)
            {
                Window dialog = page as Window ?? new Window { Content = page, Title = caption, SizeToContent = SizeToContent.WidthAndHeight };
                dialog.Owner = owner;
                done?.Invoke(dialog.ShowDialog());
                return;
            }

            UIElement body = page is Window window ? window.Content as UIElement : page as UIElement;
            if (page is Window pageWindow)
            {
                pageWindow.Content = null;
                pageWindow.Closed += (_, __) => Finish(body, pageWindow.DialogResult);
            }
            host.Push(new Page { Title = caption, Body = new PixyFitBox { Fit = fit, Child = body }, BackToHome = false, Done = done });
        }

        /// <summary>Ends the modal page holding this element with its result.</summary>
        public static void Finish(DependencyObject page, bool? result)
        {
            PixyPageHost host = Of(page);
            Page shown = host?._stack.LastOrDefault(p => p.Body == page || (p.Body is PixyFitBox box && box.Child == page));
            if (shown == null)
            {
                Window window = page as Window ?? (page != null ? Window.GetWindow(page) : null);
                if (window != null && window.IsVisible) { try { window.DialogResult = result; } catch (InvalidOperationException) { window.Close(); } }
                return;
            }
            host.Remove(shown, result);
        }

        /// <summary>The window a dialog opened from this element belongs to.</summary>
        public static Window DialogOwner(DependencyObject element) => element == null ? null : Window.GetWindow(element);

        private void Push(Page page)
        {
            _stack.Add(page);
            Show();
        }

        private void Back()
        {
            if (AtHome) return;
            Page top = _stack[_stack.Count - 1];
            if (top.BackToHome) while (!AtHome) Pop(null);
            else Pop(null);
            Show();
        }

        private void Remove(Page page, bool? result = null)
        {
            while (_stack.Contains(page)) Pop(result);
            Show();
        }

        private void Pop(bool? result)
        {
            Page top = _stack[_stack.Count - 1];
            _stack.RemoveAt(_stack.Count - 1);
            top.Gone?.Invoke();
            top.Done?.Invoke(result);
        }

        private void Show()
        {
            Page top = _stack.LastOrDefault();
            _body.Content = top?.Body ?? _home;
            _title.Text = top?.Title ?? _caption;
            _back.Visibility = top == null ? Visibility.Collapsed : Visibility.Visible;
            Navigated?.Invoke(_body.Content as UIElement);
        }
    }
}

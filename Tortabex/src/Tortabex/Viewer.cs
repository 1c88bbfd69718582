/*
 * Two WPF layout helpers for hosted pages. PixyFitBox measures its child at natural size, picks a
 * shrink factor no greater than 1 that fits the available width (and, in Both mode, the height),
 * and applies it as a render transform after arranging the child at unscaled size. PixyBusy
 * records the last clicked Button through a class-wide handler installed by Init. Begin then reads
 * that shared static state to swap the button's content for a spinner and returns a closure that
 * restores it. Init has to run before any click for Begin to find a button.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Net.Http;
using System.Net.NetworkInformation;
using WpfClipboard = System.Windows.Clipboard;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using WpfWindow = System.Windows.Window;
using WpfFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfMessageBox = System.Windows.MessageBox;
using WfOpenFileDialog = System.Windows.Forms.OpenFileDialog;
using WfSaveFileDialog = System.Windows.Forms.SaveFileDialog;
using WfFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using WfDialogResult = System.Windows.Forms.DialogResult;
using Colors = System.Windows.Media.Colors;
using ColorConverter = System.Windows.Media.ColorConverter;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Brushes = System.Windows.Media.Brushes;
using System.Windows.Markup;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Automation.Text;
using System.Windows.Ink;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using ClosedXML.Excel;

using System.Text.Json;
using System.Windows.Media.Media3D;
using System.Net.Http.Headers;
using System.IO.Compression;
using System.Net.Mail;
using System.Net.Sockets;
using Autodesk.Revit.Attributes;
using Autodesk.Windows;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Union;
using QRCoder;
using System.Security.Cryptography;

namespace Tortabex
{
    /// <summary>
    /// Measure and arrange both divide by _scale, so MeasureOverride must set it before
    /// ArrangeOverride reads it.
    /// </summary>
    public sealed class PixyFitBox : System.Windows.Controls.Decorator
    {
        /// <summary>
        /// None skips fitting and leaves the scale at 1; Width fits width only; Both also shrinks
        /// to fit a finite, positive height.
        /// </summary>
        public PixyPageFit Fit = PixyPageFit.Width;
        private double _scale = 1.0;
        /// <summary>
        /// A lower bound just above zero keeps _scale positive, because later layout steps divide
        /// by it.
        /// </summary>
        private const double MinScale = double.Epsilon;
        protected override System.Windows.Size MeasureOverride(System.Windows.Size available)
        {
            System.Windows.UIElement child = Child;
            if (child == null) return new System.Windows.Size();
            // Infinite width becomes 4000 so a ratio can still be formed, and any width below 1
            // becomes 1. For example, a width of 600 with a natural child width of 1200 gives a
            // scale of 0.5.
            double W = double.IsInfinity(available.Width) ? ((double)4000) : System.Math.Max(1, available.Width);
            double H = available.Height;
            double scale = 1.0;
            try
            {
                if (Fit != PixyPageFit.None)
                {
                    // natural width — no width cap
                    child.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                    var nat = child.DesiredSize;
                    if (nat.Width > W) scale = W / nat.Width;
                    if (Fit == PixyPageFit.Both && !double.IsInfinity(H) && H > ((double)0))
                    {
                        // both: also constrain by height
                        child.Measure(new System.Windows.Size(W / scale, double.PositiveInfinity));
                        var nat2 = child.DesiredSize;
                        if (nat2.Height * scale > H) scale = H / nat2.Height;
                    }
                }
            }
            catch
            {
                scale = 1.0; // measure failed: no scale will be applied.
            }
            // Clamping to at most 1 means content is only ever shrunk, never enlarged.
            _scale = System.Math.Max(MinScale, System.Math.Min(1.0, scale));
            // final measure at the chosen scale: report SCALED size to the host so it lays us out.
            child.Measure(new System.Windows.Size(W / _scale, double.IsInfinity(H) ? double.PositiveInfinity : H / _scale));
            // A finite available size is claimed in full; only infinite dimensions report the
            // scaled child size.
            return new System.Windows.Size(
                double.IsInfinity(available.Width) ? child.DesiredSize.Width * _scale : available.Width,
                double.IsInfinity(H) ? child.DesiredSize.Height * _scale : H);
        }

        protected override System.Windows.Size ArrangeOverride(System.Windows.Size final)
        {
            System.Windows.UIElement child = Child;
            if (child == null) return final;
            // arrange at the natural (unscaled) size, then scale visually via RenderTransform so the
            // child thinks it has full layout width and downsizes itself + nested widgets.
            child.Arrange(new System.Windows.Rect(0, 0, final.Width / _scale, final.Height / _scale));
            child.RenderTransformOrigin = new System.Windows.Point(0, 0);
            // Scales within 0.001 of 1 use Identity rather than a near-no-op ScaleTransform.
            child.RenderTransform = (_scale < 0.999) ? new System.Windows.Media.ScaleTransform(_scale, _scale) : System.Windows.Media.Transform.Identity;
            // Clipping cuts off whatever the scaled child still draws past the final rect, such as
            // overflow height in Width mode.
            ClipToBounds = true;
            return final;
        }
    }

    // busy feedback for the last clicked button in a hosted page: swaps its content to a spinner + busy label,
    // restores it on result or after a guard timeout; registered globally once via EventManager.
    internal static class PixyBusy
    {
        /// <summary>
        /// Windows flagged through OwnBusy manage their own busy state, so Begin leaves their
        /// buttons alone.
        /// </summary>
        private static readonly System.Windows.DependencyProperty OwnBusyProperty =
            System.Windows.DependencyProperty.RegisterAttached("PixyOwnBusy", typeof(bool), typeof(PixyBusy), new System.Windows.PropertyMetadata(false));
        public static void OwnBusy(System.Windows.Window w) { if (w != null) w.SetValue(OwnBusyProperty, true); }

        /// <summary>
        /// The click handler writes s_lastButton and s_lastClick, and Begin reads them; Begin
        /// clears the button so a single click is consumed once.
        /// </summary>
        private static bool s_ready;
        private static System.Windows.Controls.Button s_lastButton;
        private static long s_lastClick;
        public static void Init()
        {
            if (s_ready) return; s_ready = true;
            // The final argument, true, records clicks even when another handler already marked
            // them handled.
            try { System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Controls.Button), System.Windows.Controls.Primitives.ButtonBase.ClickEvent, (System.Windows.RoutedEventHandler)((s, e) => { s_lastButton = s as System.Windows.Controls.Button; s_lastClick = System.Environment.TickCount64; }), true); } catch { }
        }

        // returns a restore closure (null = nothing to do). must run BEFORE the handler has any await.
        public static System.Action Begin()
        {
            try
            {
                var b = s_lastButton;
                // The click must be under 400 ms old by TickCount64 milliseconds, and Begin must
                // run on the button's own dispatcher thread.
                if (b == null || System.Environment.TickCount64 - s_lastClick > 400 || !b.Dispatcher.CheckAccess()) return null;
                s_lastButton = null;
                var w = System.Windows.Window.GetWindow(b);
                // Only buttons inside a window known to PixyPageHost get the busy treatment.
                if (w == null || (bool)w.GetValue(OwnBusyProperty) || PixyPageHost.Of(w) == null) return null;
                string label = (b.Content as string) ?? (b.Content as System.Windows.Controls.TextBlock)?.Text;
                // Buttons without a text label, or narrower than 90 units, are left unchanged.
                if (string.IsNullOrWhiteSpace(label) || b.ActualWidth < 90) return null;
                string txt = label.Trim();
                // Labels already showing a result mark are skipped.
                if (txt.StartsWith("✓", System.StringComparison.OrdinalIgnoreCase) || txt.StartsWith("✗", System.StringComparison.OrdinalIgnoreCase)) return null;
                // OK becomes "Saved…", Jammed becomes "Clearing…", Debug becomes "Debugging…"; any
                // other label has trailing dots or ellipses trimmed and a localized ellipsis
                // added, so "Export..." becomes "Export…".
                string busyText = txt.StartsWith("OK", System.StringComparison.OrdinalIgnoreCase) ? PixyLocalizer.T("Saved…") : txt.StartsWith("Ok", System.StringComparison.OrdinalIgnoreCase) ? PixyLocalizer.T("Saved…") : txt.StartsWith("Jammed", System.StringComparison.OrdinalIgnoreCase) ? PixyLocalizer.T("Clearing…") : txt.StartsWith("Debug", System.StringComparison.OrdinalIgnoreCase) ? PixyLocalizer.T("Debugging…") : (txt.TrimEnd('.', '…') + PixyLocalizer.T("…"));
                object idle = b.Content;
                var busy = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                busy.Children.Add(PixyMotion.CreateSpinner(15, b.Foreground ?? System.Windows.Media.Brushes.White));
                busy.Children.Add(new System.Windows.Controls.TextBlock { Text = busyText, Margin = new System.Windows.Thickness(8, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
                b.Content = busy;
                // The ended flag lets restore run only once, whether the caller or the guard timer
                // fires first.
                bool ended = false;
                System.Windows.Threading.DispatcherTimer guard = null;
                System.Action restore = () =>
                {
                    if (ended) return; ended = true;
                    // The original content is put back only if the spinner panel is still showing,
                    // so content the handler set meanwhile is kept.
                    try { guard?.Stop(); if ((object)b.Content == (object)busy) b.Content = idle; PixyMotion.SuccessCheck(b); } catch { }
                };
                // After 120 seconds the timer restores the button even if the caller never invokes
                // the closure.
                guard = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(120) };
                guard.Tick += (_, __) => restore();
                guard.Start();
                // The closure posts restore to the button's dispatcher at Background priority, so
                // it can be called from any thread.
                return () => { try { b.Dispatcher.BeginInvoke(restore, System.Windows.Threading.DispatcherPriority.Background); } catch { } };
            }
            catch { return null; }
        }
    }
}

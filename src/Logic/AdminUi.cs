/*
 * Shared WPF helpers for admin pages: short toast notifications stacked in the main window's toast
 * host, confirm and error popups shown through PopupVisualizer, a dim-and-block busy state, and a
 * hint drawn over empty text boxes. Toast moves its work onto the UI thread itself, so background
 * code can call it. SetBusy and Placeholder change controls directly and belong on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Documents;
using System.Windows.Threading;
using QuabeVio.MissionControl.Pages;
using QuabeVio.Shared.API;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;

namespace QuabeVio.MissionControl.Logic
{
    public static class AdminUi
    {
        /// <summary>
        /// Draws the hint on top of its box. Hit testing is off, so clicks and typing still reach
        /// the box underneath.
        /// </summary>
        private sealed class HintAdorner : Adorner
        {
            private readonly TextBox _box;
            private readonly string _text;

            public HintAdorner(TextBox box, string text) : base(box)
            {
                _box = box;
                _text = text;
                IsHitTestVisible = false;
            }

            /// <summary>
            /// Runs only when the adorner is invalidated, which Placeholder ties to text, focus and
            /// visibility changes. It draws nothing while the box is hidden or holds any text.
            /// </summary>
            protected override void OnRender(DrawingContext dc)
            {
                if (!_box.IsVisible) return;
                if (!string.IsNullOrEmpty(_box.Text)) return;
                // The hint is 85% of the box font but never smaller than 12, so a 16pt box gets
                // 13.6 and a 12pt box gets 12. The white text is drawn at about half opacity.
                var ft = new FormattedText(_text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    new Typeface(_box.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                    Math.Max(12, _box.FontSize * 0.85), new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF)), VisualTreeHelper.GetDpi(this).PixelsPerDip);
                // Leaves 10 units on each side, with a floor of 10 so a tiny box still gets a
                // positive width. Long hints are cut to one line with an ellipsis instead of
                // wrapping.
                ft.MaxTextWidth = Math.Max(10, _box.ActualWidth - 20);
                ft.MaxLineCount = 1;
                ft.Trimming = TextTrimming.CharacterEllipsis;
                // Starts 10 units in from the left and centres the line vertically. A 30-high box
                // with a 16-high line draws at y=7.
                dc.DrawText(ft, new Point(10, (_box.ActualHeight - ft.Height) / 2));
            }
        }

        public enum ToastKind { Success, Info, Error }

        /// <summary>
        /// Empty text shows nothing. Invoke blocks the caller until the toast is added, and nothing
        /// happens when there is no current Application.
        /// </summary>
        public static void Toast(string text, ToastKind kind = ToastKind.Success)
        {
            if (string.IsNullOrEmpty(text)) return;
            Application.Current?.Dispatcher.Invoke(() =>
            {
                var host = MainWindow.Instance?.toastHost as Panel;
                // Without the main window's toast host the message is silently dropped.
                if (host == null) return;
                // Red for errors, blue for info, green for success. The accent colours the left
                // bar and tints the border at 153 of 255 alpha.
                var accent = kind == ToastKind.Error ? Color.FromRgb(0xD9, 0x53, 0x4F)
                             : kind == ToastKind.Info ? Color.FromRgb(0x50, 0xA0, 0xFF)
                             : Color.FromRgb(0x7F, 0xB0, 0x69);
                // Starts fully transparent, so only the fade-in below makes it visible.
                var toast = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(242, 28, 31, 35)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(153, accent.R, accent.G, accent.B)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(16, 11, 18, 11),
                    Margin = new Thickness(0, 8, 0, 0),
                    MaxWidth = 460,
                    Opacity = 0,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 2, Opacity = 0.45 },
                };
                var content = new StackPanel { Orientation = Orientation.Horizontal };
                content.Children.Add(new Border { Width = 4, CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(accent), Margin = new Thickness(0, 0, 12, 0) });
                content.Children.Add(new TextBlock
                {
                    Text = text,
                    Foreground = Brushes.White,
                    FontSize = 14,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 400,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                toast.Child = content;
                // A click dismisses the toast at once.
                toast.MouseLeftButtonUp += (_, __) => host.Children.Remove(toast);
                host.Children.Add(toast);

                toast.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));

                // Errors stay 7 seconds and other kinds 3.5 seconds. After that comes a 250 ms
                // fade, and the toast is removed only when the fade completes.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(kind == ToastKind.Error ? 7 : 3.5) };
                timer.Tick += (_, __) =>
                {
                    // Stopping the timer on its first tick makes it fire once.
                    timer.Stop();
                    var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(250));
                    fade.Completed += (___, ____) => host.Children.Remove(toast);
                    toast.BeginAnimation(UIElement.OpacityProperty, fade);
                };
                timer.Start();
            });
        }

        /// <summary>
        /// onYes is passed as the popup's first callback, and the argument it receives is ignored.
        /// No second callback is given.
        /// </summary>
        public static void Confirm(string title, string message, Action onYes, string confirmText = "CONFIRM")
        {
            PopupVisualizer.ShowPopup(new ConfirmPopup(title, message, confirmText, "CANCEL", false),
                _ => onYes(), null);
        }

        /// <summary>
        /// Busy blocks mouse input through hit testing and dims the element to 40%. It does not
        /// touch IsEnabled, so keyboard input is not blocked by this.
        /// </summary>
        public static void SetBusy(UIElement? element, bool busy)
        {
            if (element == null) return;
            element.IsHitTestVisible = !busy;
            element.Opacity = busy ? 0.4 : 1.0;
        }

        /// <summary>
        /// Draws an inner grey hint that vanishes while the box holds text. The hint lives in an adorner over the box,
        /// and the text also becomes the box's tooltip when it has none.
        /// </summary>
        public static void Placeholder(TextBox box, string text)
        {
            if (box == null) return;
            // The adorner layer can only be found once the box is in a loaded visual tree, so
            // attaching waits for Loaded when needed. If there is still no layer, no hint is
            // drawn, but the tooltip is still set.
            if (box.IsLoaded) Attach();
            else box.Loaded += (_, __) => Attach();

            void Attach()
            {
                var layer = AdornerLayer.GetAdornerLayer(box);
                if (layer == null) return;
                var hint = new HintAdorner(box, text);
                layer.Add(hint);
                // Each event only asks for a redraw; OnRender decides whether the hint shows.
                box.TextChanged += (_, __) => hint.InvalidateVisual();
                box.GotKeyboardFocus += (_, __) => hint.InvalidateVisual();
                box.LostKeyboardFocus += (_, __) => hint.InvalidateVisual();
                box.IsVisibleChanged += (_, __) => hint.InvalidateVisual();
            }

            // A tooltip the box already has is kept.
            if (box.ToolTip == null)
                box.ToolTip = text;
        }

        /// <summary>
        /// The inverse of SetBusy: a disabled element looks and behaves like a busy one.
        /// </summary>
        public static void SetEnabled(UIElement? element, bool enabled) => SetBusy(element, !enabled);

        public static void Error(string what, Exception? ex = null)
        {
            // GetBaseException reaches the innermost exception, so a wrapped failure shows its
            // root cause message after a blank line.
            var detail = ex == null ? "" : "\n\nDetail: " + ex.GetBaseException().Message;
            PopupVisualizer.ShowPopup(new MessagePopup("SOMETHING WENT WRONG", what + detail, false), null, null);
        }
    }
}

// Stand-in for QuabeVio.SharedUi's popup host: stacks popups over the main window's content.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace QuabeVio.SharedUi.Elements;

public static class PopupVisualizer
{
    /// <summary>The overlay that holds the open popups, one child per popup, the newest on top.</summary>
    private sealed class PopupLayer : Grid { }

    /// <summary>
    /// Shows the popup over the main window. onSubmit runs only when the popup calls Submit, with a non-null array;
    /// onDismiss runs when it is dismissed (by itself or by a background click).
    /// </summary>
    public static void ShowPopup(PopupBody popup, Action<string[]>? onSubmit = null, Action? onDismiss = null)
    {
        var app = Application.Current;
        if (app == null) return;
        if (!app.Dispatcher.CheckAccess()) { app.Dispatcher.Invoke(() => ShowPopup(popup, onSubmit, onDismiss)); return; }
        if (popup.Layer != null) return;

        var card = new Border
        {
            Background = Theme.SurfaceBrush, BorderBrush = Theme.LineBrush, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(16), MinWidth = 360,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = popup
        };
        card.SetValue(TextElement.ForegroundProperty, Theme.TextBrush);
        var shade = new Border { Background = Theme.OverlayBrush };
        shade.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            if (popup.DismissOnBackgroundClick) popup.Dismiss();
        };
        var layer = new Grid();
        layer.Children.Add(shade);
        layer.Children.Add(card);

        popup.Layer = layer;
        popup.OnSubmit = onSubmit;
        popup.OnDismiss = onDismiss;
        // The card never outgrows the window; a tall popup's own ScrollViewer then scrolls.
        layer.SizeChanged += (_, e) =>
        {
            card.MaxWidth = Math.Max(200, e.NewSize.Width - 40);
            card.MaxHeight = Math.Max(150, e.NewSize.Height - 40);
        };
        HostOf(app).Children.Add(layer);
        popup.Loaded += FocusFirst;
    }

    private static void FocusFirst(object sender, RoutedEventArgs e)
    {
        var popup = (PopupBody)sender;
        popup.Loaded -= FocusFirst;
        popup.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.First));
    }

    internal static void Remove(UIElement layer)
    {
        if (layer is not FrameworkElement { Parent: PopupLayer host }) return;
        host.Children.Remove(layer);
        // A window of the popups' own closes with its last popup.
        if (host.Children.Count == 0 && host.Parent is Window own) own.Close();
    }

    /// <summary>
    /// The popup overlay of the main window: added over the content when the content is a Grid, otherwise the content
    /// is wrapped once in a Grid that holds it and the overlay. With no window yet, a small window of its own holds it.
    /// </summary>
    private static PopupLayer HostOf(Application app)
    {
        var window = app.MainWindow;
        if (window == null)
        {
            var own = new PopupLayer();
            new Window
            {
                Content = own, Width = 960, Height = 640, WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = Theme.SurfaceBrush
            }.Show();
            return own;
        }
        if (window.Content is PopupLayer ownLayer) return ownLayer;

        if (window.Content is not Grid root)
        {
            var old = window.Content;
            window.Content = null;
            root = new Grid();
            root.Children.Add(old as UIElement ?? new ContentControl { Content = old });
            window.Content = root;
        }
        var layer = root.Children.OfType<PopupLayer>().FirstOrDefault();
        if (layer == null)
        {
            layer = new PopupLayer();
            Grid.SetRowSpan(layer, Math.Max(1, root.RowDefinitions.Count));
            Grid.SetColumnSpan(layer, Math.Max(1, root.ColumnDefinitions.Count));
            Panel.SetZIndex(layer, 1000);
            root.Children.Add(layer);
        }
        return layer;
    }
}

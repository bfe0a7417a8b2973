/*
 * Renders a section heading whose whole visual tree is built in code. Any change to Title or
 * Compact runs Render, which replaces the previous Content with a newly built panel. Compact mode
 * stacks small muted text above a one-pixel divider. The default mode places large white text
 * beside a short vertical accent bar. Brushes named by resource key are looked up dynamically, so
 * they follow theme resource changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace QuabeVio.MissionControl.Elements;

public class McHeader : ContentControl
{
    /// <summary>
    /// Declared as object so the title may be a string or any element; the presenter in Render
    /// shows it as given.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(
            nameof(Title),
            typeof(object),
            typeof(McHeader),
            new PropertyMetadata(
                null,
                (d, e) => (d as McHeader)?.Render()
            )
        );
    
    public static readonly DependencyProperty CompactProperty =
        DependencyProperty.Register(
            nameof(Compact),
            typeof(bool),
            typeof(McHeader),
            new PropertyMetadata(
                false,
                (d, e) => (d as McHeader)?.Render()
            )
        );
    
    public object? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public bool Compact
    {
        get => (bool)GetValue(CompactProperty);
        set => SetValue(CompactProperty, value);
    }
    
    /// <summary>
    /// Kept out of keyboard focus and the tab order, since the header only displays. Render runs
    /// here so the default layout exists before any property is set.
    /// </summary>
    public McHeader()
    {
        Focusable = false;
        IsTabStop = false;
        Render();
    }
    
    /// <summary>
    /// Any Content assigned from outside is overwritten the next time Title or Compact changes.
    /// </summary>
    private void Render()
    {
        var content = new ContentPresenter
        {
            Content = Title,
            VerticalAlignment = VerticalAlignment.Center
        };

        if (Compact)
        {
            TextElement.SetFontSize(content, 12);
            TextElement.SetFontWeight(content, FontWeights.SemiBold);
            content.SetResourceReference(TextElement.ForegroundProperty, "MutedTextBrush");

            var stack = new StackPanel();
            
            stack.Children.Add(content);

            var divider = new Border
            {
                Height = 1,
                Margin = new Thickness(0, 7, 0, 0),
                SnapsToDevicePixels = true
            };
            divider.SetResourceReference(Border.BackgroundProperty, "DividerBrush");
            stack.Children.Add(divider);

            Content = stack;
        }
        
        else
        {
            TextElement.SetFontSize(content, 18);
            TextElement.SetFontWeight(content, FontWeights.SemiBold);
            TextElement.SetForeground(content, Brushes.White);

            var accent = new Border
            {
                Width = 3,
                Height = 16,
                CornerRadius = new CornerRadius(2),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            accent.SetResourceReference(Border.BackgroundProperty, "AccentBrush");

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 2, 0, 6)
            };
            panel.Children.Add(accent);
            panel.Children.Add(content);

            Content = panel;
        }
    }
}

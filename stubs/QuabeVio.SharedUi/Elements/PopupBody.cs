// Stand-in for QuabeVio.SharedUi's popup base class: the content of one popup shown by PopupVisualizer.
using System.Windows.Controls;

namespace QuabeVio.SharedUi.Elements;

public class PopupBody : ContentControl
{
    // Set by PopupVisualizer while the popup is on screen.
    internal System.Windows.UIElement? Layer;
    internal Action<string[]>? OnSubmit;
    internal Action? OnDismiss;

    /// <summary>True lets a click on the shaded background count as Dismiss.</summary>
    public virtual bool DismissOnBackgroundClick => false;

    /// <summary>Closes the popup and hands the values to the ShowPopup callback (on the UI thread).</summary>
    protected void Submit(params string[] values)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => Submit(values)); return; }
        var callback = OnSubmit;
        if (Close()) callback?.Invoke(values ?? Array.Empty<string>());
    }

    /// <summary>Closes the popup without calling the submit callback; safe from any thread and wherever the popup sits in the stack.</summary>
    public void Dismiss()
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(Dismiss); return; }
        var callback = OnDismiss;
        if (Close()) callback?.Invoke();
    }

    /// <summary>Removes this popup's layer; false when it was not on screen.</summary>
    private bool Close()
    {
        if (Layer == null) return false;
        PopupVisualizer.Remove(Layer);
        Layer = null;
        OnSubmit = null;
        OnDismiss = null;
        return true;
    }
}

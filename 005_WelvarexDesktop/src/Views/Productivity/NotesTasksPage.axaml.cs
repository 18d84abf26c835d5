using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.ViewModels;
using AutoCompleteBox = Avalonia.Controls.AutoCompleteBox;

namespace Welvarex.Desktop.Views.Productivity;

/// <summary>Fluent helpers for building controls in code.</summary>
internal static class ControlExtras
{
    /// <summary>
    /// Runs the action on the value and then returns that same value, so a control can be set up
    /// inside an expression or initializer without a temporary variable.
    /// </summary>
    public static T Also<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }

    /// <summary>Rotates a control by the given angle around its centre using a
    /// render transform.</summary>
    public static Control Rotated(this Control control, double degrees)
    {
        control.RenderTransform = new RotateTransform(degrees);
        // Set explicitly so the pivot is always the centre, even if the control had another origin
        // set before.
        control.RenderTransformOrigin = RelativePoint.Center;
        return control;
    }
}

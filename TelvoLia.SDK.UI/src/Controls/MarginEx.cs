/*
 * Attached properties Left, Top, Right and Bottom let XAML set a single side of an element's
 * Margin. Each change callback rebuilds the Thickness with the new value and keeps the other three
 * sides. The public Set methods write the Margin directly, so calling them from code changes the
 * margin without storing the attached property value. Elements that are not FrameworkElement are
 * ignored.
 */
using System;
using System.Windows;

namespace TelvoLia.SDK.UI.Controls;

public static class MarginEx
{
    #region Left

    /// <summary>
    /// Defaults to 0.0. The callback runs only when the value changes, so assigning the default to
    /// a fresh element leaves its Margin untouched.
    /// </summary>
    public static readonly DependencyProperty LeftProperty =
        DependencyProperty.RegisterAttached(
            "Left", typeof(double), typeof(MarginEx), new PropertyMetadata(0.0, Left_PropertyChanged)
        );

    private static void Left_PropertyChanged(DependencyObject d,
                                             DependencyPropertyChangedEventArgs e)
    {
        var value = Convert.ToDouble(e.NewValue);
        MarginEx.SetLeft(d, value);
    }

    /// <summary>
    /// Thickness is a struct, so one side is changed by building a new value from the current
    /// margin and assigning it back.
    /// </summary>
    public static void SetLeft(object element, double value)
    {
        if (element is FrameworkElement frameworkElement)
        {
            var margin = frameworkElement.Margin;

            frameworkElement.Margin = new Thickness(value, margin.Top, margin.Right, margin.Bottom);
        }
    }

    #endregion

    #region Top

    /// <summary>
    /// Same pattern as Left, applied to the top side.
    /// </summary>
    public static readonly DependencyProperty TopProperty =
        DependencyProperty.RegisterAttached(
            "Top", typeof(double), typeof(MarginEx), new PropertyMetadata(0.0, Top_PropertyChanged)
        );

    private static void Top_PropertyChanged(DependencyObject d,
                                            DependencyPropertyChangedEventArgs e)
    {
        var value = Convert.ToDouble(e.NewValue);
        MarginEx.SetTop(d, value);
    }

    public static void SetTop(object element, double value)
    {
        if (element is FrameworkElement frameworkElement)
        {
            var margin = frameworkElement.Margin;

            frameworkElement.Margin = new Thickness(margin.Left, value, margin.Right, margin.Bottom);
        }
    }

    #endregion

    #region Right

    /// <summary>
    /// Same pattern as Left, applied to the right side.
    /// </summary>
    public static readonly DependencyProperty RightProperty =
        DependencyProperty.RegisterAttached(
            "Right", typeof(double), typeof(MarginEx), new PropertyMetadata(0.0, Right_PropertyChanged)
        );

    private static void Right_PropertyChanged(DependencyObject d,
                                              DependencyPropertyChangedEventArgs e)
    {
        var value = Convert.ToDouble(e.NewValue);
        MarginEx.SetRight(d, value);
    }

    public static void SetRight(object element, double value)
    {
        if (element is FrameworkElement frameworkElement)
        {
            var margin = frameworkElement.Margin;

            frameworkElement.Margin = new Thickness(margin.Left, margin.Top, value, margin.Bottom);
        }
    }

    #endregion

    #region Bottom

    /// <summary>
    /// Same pattern as Left, applied to the bottom side.
    /// </summary>
    public static readonly DependencyProperty BottomProperty =
        DependencyProperty.RegisterAttached(
            "Bottom", typeof(double), typeof(MarginEx), new PropertyMetadata(0.0, Bottom_PropertyChanged)
        );

    private static void Bottom_PropertyChanged(DependencyObject d,
                                               DependencyPropertyChangedEventArgs e)
    {
        var value = Convert.ToDouble(e.NewValue);
        MarginEx.SetBottom(d, value);
    }

    public static void SetBottom(object element, double value)
    {
        if (element is FrameworkElement frameworkElement)
        {
            var margin = frameworkElement.Margin;

            frameworkElement.Margin = new Thickness(margin.Left, margin.Top, margin.Right, value);
        }
    }

    #endregion
}

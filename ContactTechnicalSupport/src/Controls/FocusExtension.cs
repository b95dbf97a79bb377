/*
 * Attached bool property that moves keyboard focus to its element when set to true, so a binding
 * can drive focus. The callback runs only when the value changes, so a second true has no effect
 * until it is set back to false. A false value is ignored.
 */
using System.Windows;
using System.Windows.Controls;

namespace ContactTechnicalSupport.Controls
{
    // ************************************************************************
    //
    //  ClassName: FocusExtension
    //
    //  Purpose:
    //          FocusExtension ~ Attached property that moves focus to an element.
    //
    // ************************************************************************
    public static class FocusExtension
    {
        public static bool GetIsFocused(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsFocusedProperty);
        }

        public static void SetIsFocused(DependencyObject obj, bool value)
        {
            obj.SetValue(IsFocusedProperty, value);
        }

        public static readonly DependencyProperty IsFocusedProperty =
            DependencyProperty.RegisterAttached("IsFocused", typeof(bool), typeof(FocusExtension), new UIPropertyMetadata(false, OnIsFocusedPropertyChanged));

        private static void OnIsFocusedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The cast throws for a target that is not a UIElement.
            var uie = (UIElement)d;
            if ((bool)e.NewValue)
            {
                uie.Focus(); // Don't care about false values
            }
        }
    }
}

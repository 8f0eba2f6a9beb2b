/*
 * Provides an attached boolean that hides an element: true collapses it and false makes it
 * visible. The default value is true, but WPF does not call the change callback for a default
 * value. An element without an explicit setting therefore keeps its own Visibility: the windows'
 * elements start collapsed, so a bound true leaves them hidden and only false shows them.
 */
using System.Windows;
using System.Windows.Controls;

namespace NORSAVEX.View
{
    public static class ButtonHelper
    {
        public static bool GetShowButton(DependencyObject obj)
        {
            return (bool)obj.GetValue(ShowButtonProperty);
        }

        public static void SetShowButton(DependencyObject obj, bool value)
        {
            obj.SetValue(ShowButtonProperty, value);
        }

        /// <summary>
        /// Registered as "ShowButton", the name XAML reaches through GetShowButton and SetShowButton.
        /// </summary>
        public static readonly DependencyProperty ShowButtonProperty =
            DependencyProperty.RegisterAttached("ShowButton", typeof(bool), typeof(ButtonHelper), new PropertyMetadata(true, OnShowButtonChanged));

        /// <summary>
        /// Targets that are not UIElement are silently ignored.
        /// </summary>
        private static void OnShowButtonChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement element = d as UIElement;
            if (element != null)
            {
                element.Visibility = (bool)e.NewValue ? Visibility.Collapsed : Visibility.Visible;
            }
        }
    }
}

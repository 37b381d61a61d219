/*
 * The base of the program's dialogs: a window that shows HeaderText above its content. The look
 * comes from the default style in Themes/Generic.xaml.
 */
using System.Windows;

namespace cydetra.Controls.CydetraWindowNS;

public class CydetraDlgWindow : Window
{
    public static readonly DependencyProperty HeaderTextProperty = DependencyProperty.Register(
        nameof(HeaderText), typeof(string), typeof(CydetraDlgWindow), new PropertyMetadata(string.Empty));

    static CydetraDlgWindow()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(CydetraDlgWindow), new FrameworkPropertyMetadata(typeof(CydetraDlgWindow)));
    }

    public CydetraDlgWindow()
    {
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    public string HeaderText
    {
        get => (string)GetValue(HeaderTextProperty);
        set => SetValue(HeaderTextProperty, value);
    }
}

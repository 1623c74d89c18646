// Stand-in for Rendazo's UI.Controls assembly: the balloon icons, the focus helper and a password box
// whose password can be bound.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Rendazo.UI.Controls
{
    public enum BalloonIcon
    {
        None,
        Info,
        Warning,
        Error
    }

    public static class FocusHelper
    {
        public static void Focus(UIElement element)
        {
            if (element != null)
            {
                Keyboard.Focus(element is RendazoPasswortTextBox box ? box.Child : element);
            }
        }
    }

    public class RendazoPasswortTextBox : Decorator
    {
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register(nameof(Password), typeof(string),
            typeof(RendazoPasswortTextBox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordChanged));

        private readonly PasswordBox _box = new PasswordBox();

        public RendazoPasswortTextBox()
        {
            Child = _box;
            _box.PasswordChanged += (s, e) => Password = _box.Password;
        }

        public string Password
        {
            get { return (string)GetValue(PasswordProperty); }
            set { SetValue(PasswordProperty, value); }
        }

        private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = ((RendazoPasswortTextBox)d)._box;
            if (box.Password != (string)e.NewValue)
            {
                box.Password = (string)e.NewValue ?? "";
            }
        }
    }
}

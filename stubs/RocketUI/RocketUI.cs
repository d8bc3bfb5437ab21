// Stand-in for the maker's RocketUI WPF library: its window base class, status images and task dialog.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RocketUI.Windows
{
    public class CustomWindow : Window
    {
        public CustomWindow()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
        }
    }
}

namespace RocketUI
{
    public static class Images
    {
        /// <summary>
        /// A red disc.
        /// </summary>
        public static ImageSource StatusError()
        {
            return new DrawingImage(new GeometryDrawing(Brushes.Firebrick, null, new EllipseGeometry(new Point(16, 16), 16, 16)));
        }
    }
}

namespace Dialogs
{
    public static class TaskDialog
    {
        /// <summary>
        /// Shows the image, the instruction and the content with an OK button, and waits for it.
        /// </summary>
        public static void Show(string title, string instruction, string content, ImageSource image)
        {
            var ok = new Button { Content = "OK", IsDefault = true, IsCancel = true, MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right };
            var text = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
            text.Children.Add(new TextBlock { Text = instruction, FontWeight = FontWeights.Bold, FontSize = 14 });
            text.Children.Add(new TextBlock { Text = content, Margin = new Thickness(0, 6, 0, 12), TextWrapping = TextWrapping.Wrap, MaxWidth = 360 });
            text.Children.Add(ok);
            var layout = new DockPanel { Margin = new Thickness(12) };
            layout.Children.Add(new Image { Source = image, Width = 32, Height = 32, VerticalAlignment = VerticalAlignment.Top });
            layout.Children.Add(text);
            var dialog = new RocketUI.Windows.CustomWindow { Title = title, Content = layout };
            ok.Click += (sender, e) => dialog.Close();
            dialog.ShowDialog();
        }
    }
}

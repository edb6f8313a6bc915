/*
 * Builds a fixed-width modal window entirely in code that shows the program's name, its version
 * and how it works. The close button, as well as Enter and Escape, closes the window.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace ErasePdf {
  /// <summary>Shows what the program is and how to use it.</summary>
  internal sealed class AboutWindow : Window {
    public AboutWindow() {
      Title = Localizer.Translate("За програмата");
      Width = 440;
      // Width stays fixed and height follows the stacked children.
      SizeToContent = SizeToContent.Height;
      ResizeMode = ResizeMode.NoResize;
      WindowStartupLocation = WindowStartupLocation.CenterOwner;

      StackPanel panel = new StackPanel { Margin = new Thickness(20) };
      Content = panel;
      panel.Children.Add(new TextBlock {
        Text = "ErasePDF • PDF Заличител",
        FontSize = 18,
        FontWeight = FontWeights.SemiBold
      });
      // The version is composed text, so it is translated here rather than by Apply.
      panel.Children.Add(new TextBlock {
        Text = Localizer.Translate("Версия ") + Assembly.GetExecutingAssembly().GetName().Version,
        Margin = new Thickness(0, 4, 0, 12)
      });
      panel.Children.Add(new TextBlock {
        Text = "Отворете PDF файл и плъзнете с мишката бели правоъгълници върху всичко, което трябва да изчезне. " +
          "„Запиши като…“ създава нов PDF, чиито страници са изображения с бели закрити области. " +
          "Оригиналният файл остава непроменен.",
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 14)
      });

      Button close = new Button {
        Content = "Затвори",
        IsDefault = true,
        IsCancel = true,
        HorizontalAlignment = HorizontalAlignment.Right,
        Padding = new Thickness(14, 6, 14, 6),
        Margin = new Thickness(4)
      };
      close.Click += delegate { Close(); };
      panel.Children.Add(close);
      Localizer.Apply(this);
    }
  }
}

/*
 * Builds a fixed-width modal password prompt entirely in code. Open sets DialogResult to true,
 * which closes the window, while cancel closes it with a false result. Password reads the box
 * live, so callers read it after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;

namespace ErasePdf {
  /// <summary>Prompts for the password of a protected .pdf.</summary>
  internal sealed class PasswordWindow : Window {
    private readonly PasswordBox entry;
    public string Password {
      get { return entry.Password; }
    }

    public PasswordWindow() {
      entry = new PasswordBox { Margin = new Thickness(0, 10, 0, 14), Padding = new Thickness(6) };
      Title = Localizer.Translate("Защитен PDF");
      Width = 380;
      // Width stays fixed and height follows the stacked children.
      SizeToContent = SizeToContent.Height;
      ResizeMode = ResizeMode.NoResize;
      WindowStartupLocation = WindowStartupLocation.CenterOwner;

      StackPanel panel = new StackPanel { Margin = new Thickness(20) };
      Content = panel;
      panel.Children.Add(new TextBlock {
        Text = "Въведете паролата за PDF файла:",
        FontSize = 14
      });
      panel.Children.Add(entry);

      StackPanel buttons = new StackPanel {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Right
      };
      Button cancel = new Button {
        Content = "Отказ",
        IsCancel = true,
        Padding = new Thickness(14, 6, 14, 6),
        Margin = new Thickness(4)
      };
      Button open = new Button {
        Content = "Отвори",
        IsDefault = true,
        Padding = new Thickness(14, 6, 14, 6),
        Margin = new Thickness(4)
      };
      // IsDefault makes Enter trigger this handler, and IsCancel makes Escape trigger cancel.
      open.Click += delegate { DialogResult = true; };
      buttons.Children.Add(cancel);
      buttons.Children.Add(open);
      panel.Children.Add(buttons);
      Localizer.Apply(this);
      // Focus waits for Loaded because the box cannot take keyboard focus before the window is
      // shown.
      Loaded += delegate { entry.Focus(); };
    }
  }
}

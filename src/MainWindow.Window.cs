/*
 * Builds the whole window in code, from top to bottom. It has a dark header with a language
 * picker, a toolbar, and a navigation row with zoom and export quality. Below these come a hint
 * line, a status strip with progress and cancel, and a scrollable page canvas that fills the rest.
 * The constructor then wires mouse, wheel, keyboard, drag-and-drop, resize and close events to the
 * action methods, each of which checks busy itself. Localizer.Apply runs last, after every text
 * has been assigned.
 */
namespace ErasePdf;

using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

public partial class MainWindow
{
    public MainWindow()
    {
        Title = Localizer.Translate("ErasePDF • PDF Заличител");
        Width = 1120;
        Height = 820;
        MinWidth = 820;
        MinHeight = 570;
        Icon = AppBrand.LoadIcon();
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brush("#F1F5F9");
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14;

        var root = new DockPanel
        {
            Background = Brush("#F1F5F9")
        };
        // These are set as inherited text properties on the root, so all child text elements use
        // the window's font.
        TextElement.SetFontFamily(root, FontFamily);
        TextElement.SetFontSize(root, FontSize);
        Content = root;

        var header = new DockPanel
        {
            Background = Brush("#142638"),
            LastChildFill = true
        };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new Image
        {
            Source = Icon,
            Width = 38,
            Height = 38,
            Margin = new Thickness(20, 10, 0, 10)
        });
        var languageBox = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 20, 0)
        };
        languageBox.Children.Add(new TextBlock
        {
            Text = "Език:",
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        });
        foreach (string name in Localizer.Names)
            languages.Items.Add(name);
        // Localizer.Language serves as an index into the Names list added just above.
        languages.SelectedIndex = Localizer.Language;
        languages.SelectionChanged += (s, e) => {
            // Ignores a cleared selection (-1) and a re-selection of the current language.
            if (languages.SelectedIndex < 0 ||
                languages.SelectedIndex == Localizer.Language) return;
            Localizer.SetLanguage(languages.SelectedIndex);
            // Deferred to Loaded priority, so the combo box finishes its selection change before
            // the window is relabelled. The status line is rebuilt because it holds composed text.
            Dispatcher.BeginInvoke(() => {
                Localizer.Apply(this);
                UpdateControls();
                SetStatus(session == null
                    ? Localizer.Translate("Отворете PDF файл, за да започнете.")
                    : marks.Values.Sum(x => x.Count) +
                      Localizer.Translate(" области • Сините рамки са само ориентир и не се записват."));
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        };
        languageBox.Children.Add(languages);
        DockPanel.SetDock(languageBox, Dock.Right);
        // Inserted first, so the DockPanel places it against the right edge before the title
        // texts. The last of those texts fills the remaining space.
        header.Children.Insert(0, languageBox);
        header.Children.Add(new TextBlock
        {
            Text = "ErasePDF",
            FontSize = 24,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            Margin = new Thickness(12, 15, 16, 15)
        });
        header.Children.Add(new TextBlock
        {
            Text = "PDF Заличител",
            Foreground = Brush("#CBD5E1"),
            VerticalAlignment = VerticalAlignment.Center
        });

        var toolbar = new WrapPanel
        {
            Margin = new Thickness(14, 10, 14, 2)
        };
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);
        // AddButton registers these in buttons as well, so the blanket rule in UpdateControls
        // covers them too.
        openButton = AddButton(toolbar, "Отвори PDF",
            async () => await OpenDialogAsync(),
            "Ctrl+O · Може и да пуснете файл в прозореца");
        saveButton = AddButton(toolbar, "Запиши като…",
            async () => await SaveAsync(),
            "Ctrl+S · Запис в нов PDF файл");
        saveButton.Background = Brush("#D5EEE7");
        saveButton.FontWeight = FontWeights.SemiBold;
        undoButton = AddButton(toolbar, "Отмени", Undo, "Ctrl+Z");
        redoButton = AddButton(toolbar, "Върни", Redo, "Ctrl+Y");
        clearButton = AddButton(toolbar, "Изчисти страницата", ClearPage, "Премахва маркировките на текущата страница");
        aboutButton = AddButton(toolbar, "За програмата", About, "Автор, контакти и начин на работа");

        var navigation = new WrapPanel
        {
            Margin = new Thickness(14, 0, 14, 6)
        };
        DockPanel.SetDock(navigation, Dock.Top);
        root.Children.Add(navigation);
        previousButton = AddButton(navigation, "◀", async () => await NavigateAsync(-1), "Предишна страница");
        pageText.Width = 175;
        pageText.TextAlignment = TextAlignment.Center;
        pageText.VerticalAlignment = VerticalAlignment.Center;
        navigation.Children.Add(pageText);
        nextButton = AddButton(navigation, "▶", async () => await NavigateAsync(1), "Следваща страница");
        AddButton(navigation, "−", async () => await ZoomStepAsync(-1), "Намали · Ctrl + −");
        zoomText.Width = 55;
        zoomText.TextAlignment = TextAlignment.Center;
        zoomText.VerticalAlignment = VerticalAlignment.Center;
        navigation.Children.Add(zoomText);
        AddButton(navigation, "+", async () => await ZoomStepAsync(1), "Увеличи · Ctrl + +");
        AddButton(navigation, "Побери", async () => await FitAsync(), "Побери цялата страница");
        navigation.Children.Add(new TextBlock
        {
            Text = "Запис:",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(15, 0, 2, 0)
        });
        foreach (string item in new[]
            { "150 dpi", "200 dpi", "300 dpi" })
            quality.Items.Add(item);
        // Default export quality is index 1, which SaveAsync maps to 200 dpi.
        quality.SelectedIndex = 1;
        quality.ToolTip = Localizer.Translate("По-високата стойност дава повече детайл и по-голям файл.");
        navigation.Children.Add(quality);

        var hint = new TextBlock
        {
            Text = "Плъзнете за бяла област.  " +
                "Ctrl+Z: отмяна  •  " +
                "Ctrl + колелце или +/−: мащаб  •  " +
                "Esc: отказ",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(22, 2, 10, 10),
            Foreground = Brush("#475569")
        };
        DockPanel.SetDock(hint, Dock.Top);
        root.Children.Add(hint);

        var bottom = new StackPanel
        {
            Background = Brushes.White
        };
        // Docked to the bottom before canvasArea is added, so canvasArea, added last, fills the
        // space in between.
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        bottom.Children.Add(progress);
        var statusRow = new DockPanel();
        bottom.Children.Add(statusRow);
        cancelButton = new Button
        {
            Content = "Отказ от записа",
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(8),
            Padding = new Thickness(12, 5, 12, 5)
        };
        // Only requests cancellation. SaveAsync sees it through the token and does the cleanup.
        // Disabling the button makes repeated clicks do nothing.
        cancelButton.Click += (s, e) =>
        {
            if (cancellation != null)
            {
                cancellation.Cancel();
                cancelButton.IsEnabled = false;
                status.Text = Localizer.Translate("Отказ… Изчаква се текущата страница.");
            }
        };
        DockPanel.SetDock(cancelButton, Dock.Right);
        statusRow.Children.Add(cancelButton);
        status.Margin = new Thickness(20, 9, 12, 5);
        status.TextWrapping = TextWrapping.Wrap;
        statusRow.Children.Add(status);
        bottom.Children.Add(new TextBlock
        {
            Text = "Новият PDF е от изображения: текстът в него не може да се търси или копира.",
            FontSize = 12,
            Foreground = Brush("#64748B"),
            Margin = new Thickness(20, 0, 12, 10)
        });

        var canvasArea = new Grid
        {
            Margin = new Thickness(14, 0, 14, 12),
            Background = Brush("#DCE3EA")
        };
        root.Children.Add(canvasArea);
        canvasArea.Children.Add(scroll);
        canvasArea.Children.Add(welcome);
        // The border centres the page horizontally and aligns it to the top inside the scroll
        // viewer.
        var shadow = new Border
        {
            Child = pageCanvas,
            Margin = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            BorderBrush = Brush("#BCC6D0"),
            BorderThickness = new Thickness(1)
        };
        scroll.Content = shadow;

        // Must stay the canvas's first child, because DrawMarks removes everything from index 1
        // onward.
        pageCanvas.Children.Add(pageImage);
        pageCanvas.Cursor = Cursors.Cross;
        pageCanvas.MouseLeftButtonDown += StartMark;
        pageCanvas.MouseMove += MoveMark;
        pageCanvas.MouseLeftButtonUp += EndMark;
        // Capture can be lost in the middle of a drag, for example to another window. The
        // half-drawn preview is then dropped rather than committed.
        pageCanvas.LostMouseCapture += (s, e) =>
        {
            if (dragging) CancelMark();
        };
        PreviewKeyDown += OnKey;
        SizeChanged += async (s, e) =>
        {
            // Waits for layout at Loaded priority before the new size is read, then refits. Every
            // resize therefore replaces a manual zoom with the fit.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
            if (session != null && !busy) await FitAsync();
        };
        scroll.PreviewMouseWheel += async (s, e) =>
        {
            // Ctrl+wheel zooms one 1.25 step per 120-unit notch, so a 240 delta gives 1.25² ≈ 1.56
            // times. The event is marked handled so the viewer does not also scroll.
            if ((Keyboard.Modifiers &
                ModifierKeys.Control) != 0)
            {
                e.Handled = true;
                await ZoomStepAsync(e.Delta / 120.0);
                return;
            }
            if (session == null || busy) return;
            // Within one unit of the top or bottom, turning the wheel further changes page instead
            // of scrolling. NavigateAsync always shows the new page from its top.
            bool top = scroll.VerticalOffset <= 1;
            bool bottom = scroll.VerticalOffset >= scroll.ScrollableHeight - 1;
            if ((e.Delta > 0 && top && pageIndex > 0) ||
                (e.Delta < 0 && bottom &&
                 pageIndex + 1 < session.PageCount))
            {
                e.Handled = true;
                await NavigateAsync(
                    e.Delta > 0 ? -1 : 1);
            }
        };

        AllowDrop = true;
        DragOver += (s, e) =>
        {
            // Shows the copy cursor only for file drops, and only while idle.
            e.Effects = !busy &&
                e.Data.GetDataPresent(DataFormats.FileDrop)
                    ? DragDropEffects.Copy
                    : DragDropEffects.None;
            e.Handled = true;
        };
        Drop += async (s, e) =>
        {
            if (busy ||
                !e.Data.GetDataPresent(DataFormats.FileDrop))
                return;
            string[] files = (string[])
                e.Data.GetData(DataFormats.FileDrop)!;
            // Accepts exactly one file whose extension is .pdf, compared without regard to case.
            if (files.Length != 1 ||
                !string.Equals(Path.GetExtension(files[0]),
                ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this,
                    Localizer.Translate("Пуснете един PDF файл."),
                    Localizer.Translate("Отваряне"));
                return;
            }
            if (CanDiscard())
                await OpenAsync(files[0]);
        };
        // Closing is refused during any busy operation. Otherwise unsaved edits are confirmed, and
        // the session is disposed only when the close goes ahead.
        Closing += (s, e) =>
        {
            if (busy)
            {
                e.Cancel = true;
                MessageBox.Show(this,
                    Localizer.Translate("Изчакайте операцията или използвайте „Отказ от записа“."),
                    Localizer.Translate("Операция в ход"));
            }
            else if (!CanDiscard())
                e.Cancel = true;
            else session?.Dispose();
        };

        SetStatus(Localizer.Translate("Отворете PDF файл, за да започнете."));
        UpdateControls();
        Localizer.Apply(this);
    }

    /// <summary>
    /// Attached to PreviewKeyDown, so shortcuts are seen before focused controls such as the combo
    /// boxes or the scroll viewer handle the keys.
    /// </summary>
    async void OnKey(object sender, KeyEventArgs e)
    {
        // Escape works even while busy, and its only effect is to abandon a drag in progress.
        if (e.Key == Key.Escape)
        {
            CancelMark();
            e.Handled = true;
            return;
        }
        // Zoom keys are checked before the busy guard, because ZoomAsync itself accepts requests
        // while a zoom is running.
        if ((Keyboard.Modifiers &
            ModifierKeys.Control) != 0 &&
            ZoomKeyDirection(e.Key) != 0)
        {
            e.Handled = true;
            await ZoomStepAsync(ZoomKeyDirection(e.Key));
            return;
        }
        if (busy) return;
        // Up and Down change page rather than scroll. They are marked handled so the scroll viewer
        // ignores them.
        if (e.Key == Key.Up || e.Key == Key.Down)
        {
            e.Handled = true;
            await NavigateAsync(e.Key == Key.Up ? -1 : 1);
            return;
        }
        if ((Keyboard.Modifiers &
            ModifierKeys.Control) != 0)
            switch (e.Key)
            {
                case Key.O:
                    e.Handled = true;
                    await OpenDialogAsync();
                    break;
                case Key.S:
                    e.Handled = true;
                    await SaveAsync();
                    break;
                case Key.Z:
                    e.Handled = true;
                    // Undo and Redo are async void and are not awaited. ApplyHistoryAsync's own
                    // busy guard rejects overlapping calls.
                    Undo();
                    break;
                case Key.Y:
                    e.Handled = true;
                    Redo();
                    break;
            }
    }
}

/*
 * Provides helpers that build buttons, keep each control's enabled state and text in step with
 * busy, session and history, and report errors. UpdateControls runs after every state change,
 * directly or through SetBusy and RefreshOverlay. Each time it recomputes everything from the
 * fields.
 */
namespace ErasePdf;

using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

public partial class MainWindow
{
    static SolidColorBrush Brush(string hex) =>
        (SolidColorBrush)new BrushConverter()
            .ConvertFromString(hex)!;

    Button AddButton(Panel panel, string text,
        Action action, string tooltip)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(13, 7, 13, 7),
            Margin = new Thickness(3),
            Background = Brushes.White,
            BorderBrush = Brush("#C4CDD7"),
            ToolTip = tooltip,
            MinWidth = 34
        };
        // Every button is also added to buttons, which UpdateControls uses for its blanket rule.
        button.Click += (_, _) => action();
        panel.Children.Add(button);
        buttons.Add(button);
        return button;
    }

    void UpdateControls()
    {
        // The blanket rule is applied first. The lines below override it for buttons with their
        // own conditions, while the zoom and fit buttons keep it.
        foreach (var button in buttons)
            button.IsEnabled = !busy && session != null;
        openButton.IsEnabled = !busy;
        aboutButton.IsEnabled = !busy;
        saveButton.IsEnabled = !busy && session != null;
        undoButton.IsEnabled = !busy && undo.Count > 0;
        redoButton.IsEnabled = !busy && redo.Count > 0;
        clearButton.IsEnabled = !busy && CurrentMarks().Count > 0;
        previousButton.IsEnabled = !busy && session != null &&
            pageIndex > 0;
        nextButton.IsEnabled = !busy && session != null &&
            pageIndex + 1 < session.PageCount;
        languages.IsEnabled = !busy;
        // For a raster session the dpi choice is disabled, and the tooltip shows the session's
        // SourceDpi instead.
        quality.IsEnabled = !busy && (session == null ||
            !session.IsRaster);
        pageCanvas.IsHitTestVisible = !busy;
        quality.ToolTip = session != null &&
            session.IsRaster
            ? Localizer.Translate("Растерен документ — използва се " +
                "резолюцията на оригинала.") +
              " (" + Math.Round(session.SourceDpi) +
              " dpi)"
            : Localizer.Translate("По-високата стойност дава повече " +
                "детайл и по-голям файл.");
        pageText.Text = session == null
            ? Localizer.Translate("Няма отворен файл")
            : Localizer.Translate("Страница ") + (pageIndex + 1) +
              Localizer.Translate(" от ") + session.PageCount;
        zoomText.Text = Math.Round(zoom * 100) + "%";
        // A trailing asterisk marks edits made since the last completed save.
        Title = Localizer.Translate("ErasePDF • PDF Заличител") +
            (session == null
                ? ""
                : " • " + Path.GetFileName(
                    session.PathName)) +
            (state != savedState ? " *" : "");
    }

    void SetStatus(string text) => status.Text = text;

    void SetBusy(bool value)
    {
        busy = value;
        UpdateControls();
    }

    /// <summary>
    /// Pages without marks get a fresh empty list, so callers never see null. Adding to that list
    /// stores nothing.
    /// </summary>
    List<Rect> CurrentMarks() =>
        marks.TryGetValue(pageIndex, out var list)
            ? list : [];

    /// <summary>
    /// Asks only when state differs from savedState. Yes means go ahead and lose the edits.
    /// </summary>
    bool CanDiscard() =>
        state == savedState ||
        MessageBox.Show(this,
            Localizer.Translate("Има незапазени промени. " +
                "Да ги отхвърля ли?"),
            Localizer.Translate("Незапазени промени"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) ==
        MessageBoxResult.Yes;

    void Error(Exception error)
    {
        string text = error.Message;
        // Two specific HResult values get fixed translated explanations. Any other error shows its
        // own message.
        if (error.HResult == -2147188672)
            text = Localizer.Translate("Вграденият PDF механизъм на Windows не поддържа защитата " +
                "на този файл. Използвайте копие без парола, ако разполагате с такова.");
        else if (error.HResult == -2147023573)
            text = Localizer.Translate("Паролата за PDF файла е неправилна.");
        MessageBox.Show(this,
            Localizer.Translate("Операцията не завърши.\n\n") + text,
            Localizer.Translate("PDF Заличител"),
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }

    void About()
    {
        new AboutWindow { Owner = this }.ShowDialog();
    }
}

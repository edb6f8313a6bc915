/*
 * Turns mouse drags on the page canvas into white boxes, records each edit as an undoable Change,
 * and exports the result. Marks are stored as 0..1 fractions of the canvas, so Place can scale
 * them to any zoom. Commit is the only way edits enter marks: it snapshots the page's list, issues
 * a new state id and clears redo. ApplyHistoryAsync moves Change records between the two stacks
 * and switches page when the change belongs to another one.
 */
namespace ErasePdf;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using Path = System.IO.Path;

public partial class MainWindow
{
    Point Position(MouseEventArgs e)
    {
        // Converts the pointer to page fractions clamped to 0..1, so a drag that ends outside the
        // canvas stops at its edge.
        Point p = e.GetPosition(pageCanvas);
        return new Point(
            Math.Max(0, Math.Min(1, p.X / pageCanvas.Width)),
            Math.Max(0, Math.Min(1, p.Y / pageCanvas.Height)));
    }

    Rectangle Shape(Rect rect)
    {
        // The preview and the committed marks use the same shape: a white fill with a dashed blue
        // outline that appears only on screen.
        var shape = new Rectangle
        {
            Fill = Brushes.White,
            Stroke = Brush("#1976C9"),
            StrokeThickness = 1,
            StrokeDashArray = [4, 3],
            IsHitTestVisible = false
        };
        Place(shape, rect);
        return shape;
    }

    void Place(Rectangle shape, Rect rect)
    {
        Canvas.SetLeft(shape, rect.X * pageCanvas.Width);
        Canvas.SetTop(shape, rect.Y * pageCanvas.Height);
        shape.Width = rect.Width * pageCanvas.Width;
        shape.Height = rect.Height * pageCanvas.Height;
    }

    void DrawMarks()
    {
        // Child 0 is pageImage, added in the constructor. Every later child is a mark shape,
        // rebuilt from CurrentMarks.
        while (pageCanvas.Children.Count > 1)
            pageCanvas.Children.RemoveAt(1);
        foreach (var rect in CurrentMarks())
            pageCanvas.Children.Add(Shape(rect));
    }

    void StartMark(object sender, MouseButtonEventArgs e)
    {
        if (busy || session == null) return;
        dragStart = Position(e);
        dragging = true;
        pageCanvas.CaptureMouse();
        // A Rect built from two points orders them itself, so dragging up or to the left still
        // gives a positive width and height.
        preview = Shape(new Rect(dragStart, dragStart));
        pageCanvas.Children.Add(preview);
        e.Handled = true;
    }

    void MoveMark(object sender, MouseEventArgs e)
    {
        if (dragging)
            Place(preview!,
                new Rect(dragStart, Position(e)));
    }

    void EndMark(object sender, MouseButtonEventArgs e)
    {
        if (!dragging) return;
        var rect = new Rect(dragStart, Position(e));
        CancelMark();
        // Drops boxes smaller than 3 screen pixels on either side, which filters out plain clicks.
        if (rect.Width * pageCanvas.Width < 3 ||
            rect.Height * pageCanvas.Height < 3) return;
        // Builds a new list instead of appending, because the old list is kept as this Change's
        // Before snapshot.
        var list = new List<Rect>(CurrentMarks())
        { rect };
        Commit(list);
    }

    /// <summary>
    /// Also runs when no drag is active, for example from ShowPage. Releasing capture here raises
    /// LostMouseCapture, which then finds dragging already false.
    /// </summary>
    void CancelMark()
    {
        dragging = false;
        if (pageCanvas.IsMouseCaptured)
            pageCanvas.ReleaseMouseCapture();
        if (preview != null)
            pageCanvas.Children.Remove(preview);
        preview = null;
    }

    void Commit(List<Rect> list)
    {
        // Before copies the current list. After keeps the passed list, which also becomes the live
        // entry in marks.
        undo.Push(new Change
        {
            Page = pageIndex,
            Before = new(CurrentMarks()),
            After = list,
            BeforeState = state,
            AfterState = ++sequence
        });
        marks[pageIndex] = list;
        state = sequence;
        // A new edit discards the redo branch.
        redo.Clear();
        DrawMarks();
        UpdateControls();
        SetStatus(marks.Values.Sum(x => x.Count) +
            Localizer.Translate(" области • Натиснете „Запиши като…“, " +
            "когато сте готови."));
    }

    void ClearPage()
    {
        // Clearing goes through Commit with an empty list, so it can be undone like a drawn box.
        if (!busy && CurrentMarks().Count > 0)
            Commit([]);
    }

    async void Undo() { await ApplyHistoryAsync(false); }
    async void Redo() { await ApplyHistoryAsync(true); }

    async Task ApplyHistoryAsync(bool forward)
    {
        // With forward set, redo is the source and undo the target; otherwise the reverse.
        var from = forward ? redo : undo;
        var to = forward ? undo : redo;
        if (busy || from.Count == 0) return;
        SetBusy(true);
        try
        {
            // Peeks first and pops only after the other page has rendered, so a failed render
            // leaves both stacks unchanged.
            var change = from.Peek();
            if (change.Page != pageIndex)
            {
                var image = await session!.RenderAsync(
                    change.Page, zoom * Density());
                from.Pop(); to.Push(change);
                pageIndex = change.Page;
                // Copies the snapshot, so later edits to the live list cannot change the stored
                // Change.
                marks[pageIndex] = new(forward
                    ? change.After
                    : change.Before);
                // Restoring the stored state id lets the title's unsaved marker clear when history
                // returns to the saved snapshot.
                state = forward ? change.AfterState
                    : change.BeforeState;
                ShowPage(image);
            }
            else
            {
                from.Pop(); to.Push(change);
                marks[pageIndex] = new(forward
                    ? change.After : change.Before);
                state = forward ? change.AfterState
                    : change.BeforeState;
                RefreshOverlay();
            }
        }
        catch (Exception error) { Error(error); }
        finally { SetBusy(false); }
    }

    async Task SaveAsync()
    {
        if (busy || session == null) return;
        var dialog = new SaveFileDialog
        {
            Filter = Localizer.Translate("PDF файлове (*.pdf)|*.pdf"),
            DefaultExt = ".pdf",
            AddExtension = true,
            OverwritePrompt = true,
            Title = Localizer.Translate("Запиши нов PDF"),
            InitialDirectory = Path.GetDirectoryName(session.PathName),
            FileName = Path.GetFileNameWithoutExtension(
                session.PathName) + "_zalichen.pdf"
        };
        if (dialog.ShowDialog(this) != true) return;
        SetBusy(true);
        CancelMark();
        cancellation = new CancellationTokenSource();
        cancelButton.Visibility = Visibility.Visible;
        cancelButton.IsEnabled = true;
        progress.Visibility = Visibility.Visible;
        progress.Maximum = session.PageCount;
        progress.Value = 0;
        SetStatus(Localizer.Translate("Записване… 0 / ") + session.PageCount);
        try
        {
            // The quality combo's index 0, 1 or 2 selects 150, 200 or 300 dpi.
            int dpi = new[] { 150, 200, 300 }
                [quality.SelectedIndex];
            // A Progress created on the UI thread posts its callbacks back to that thread, so the
            // bar and status text can be set directly.
            var report = new Progress<int>(n =>
            {
                progress.Value = n;
                SetStatus(Localizer.Translate("Записване… ") + n + " / " +
                    session.PageCount);
            });
            await session.ExportAsync(dialog.FileName, marks,
                dpi, report, cancellation.Token);
            // Only a completed export marks the current state as saved. A cancel or an error
            // leaves the unsaved marker in the title.
            savedState = state;
            SetStatus(Localizer.Translate("Записан: ") + dialog.FileName);
            MessageBox.Show(this,
                Localizer.Translate("Новият PDF е записан. " +
                    "Оригиналът е запазен.\n\n") +
                dialog.FileName, Localizer.Translate("Готово"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (OperationCanceledException)
        {
            SetStatus(Localizer.Translate("Записът е отменен. " +
                "Няма частично записан PDF."));
        }
        catch (Exception error)
        {
            Error(error);
            SetStatus(Localizer.Translate("Записът не завърши. " +
                "Маркираните области са запазени в прозореца."));
        }
        finally
        {
            cancellation.Dispose();
            cancellation = null;
            cancelButton.Visibility = Visibility.Collapsed;
            progress.Visibility = Visibility.Collapsed;
            SetBusy(false);
        }
    }
}

/*
 * Opens a PDF, renders pages, and drives navigation and zoom. Each path sets busy around its await
 * and renders at zoom times the screen's device scale. It then passes the bitmap to ShowPage,
 * which sizes the canvas and redraws the marks. On failure the previous page index or zoom is put
 * back before the error is shown.
 */
namespace ErasePdf;

using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

public partial class MainWindow
{
    async Task OpenDialogAsync()
    {
        if (busy) return;
        var dialog = new OpenFileDialog
        {
            Filter = Localizer.Translate("PDF файлове (*.pdf)|*.pdf"),
            Title = Localizer.Translate("Отвори PDF")
        };
        if (dialog.ShowDialog(this) == true && CanDiscard())
            await OpenAsync(dialog.FileName);
    }

    public async Task OpenAsync(string path)
    {
        if (busy) return;
        SetBusy(true);
        SetStatus(Localizer.Translate("Отваряне на PDF…"));
        PdfSession? opened = null;
        try
        {
            string? password = "";
            try
            {
                opened = await PdfSession.OpenAsync(path, password);
            }
            catch (Exception error) when (error.HResult ==
                -2147023573)
            {
                var dialog = new PasswordWindow { Owner = this };
                if (dialog.ShowDialog() != true)
                {
                    SetStatus(Localizer.Translate("Отварянето е отменено."));
                    return;
                }
                password = dialog.Password;
            }
            // Runs only when the first attempt threw. If it succeeded, opened is already set.
            opened ??= await PdfSession.OpenAsync(path, password);
            double firstZoom = FitSize(
                opened.PageSize(0));
            // The first page is rendered before the old session is replaced, so a failure here
            // leaves the previous document and its marks in place.
            var image = await opened.RenderAsync(0,
                firstZoom * Density());
            if (session != null) session.Dispose();
            session = opened;
            // Ownership passes to session. Clearing opened keeps the finally block from disposing
            // it.
            opened = null;
            pageIndex = 0;
            marks.Clear();
            undo.Clear();
            redo.Clear();
            state = savedState = sequence = 0;
            welcome.Visibility = Visibility.Collapsed;
            zoom = firstZoom;
            ShowPage(image);
            // Waits until layout has run at Loaded priority, so FitZoom sees the viewer's current
            // size. It re-renders only if the fit differs from the first guess.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
            double fit = FitZoom();
            if (Math.Abs(fit - zoom) > 0.001)
            {
                zoom = fit;
                await RenderAsync();
            }
        }
        catch (Exception error)
        {
            Error(error);
            SetStatus(Localizer.Translate("Файлът не можа да бъде отворен."));
        }
        finally
        {
            opened?.Dispose();
            SetBusy(false);
        }
    }

    double FitZoom()
    {
        return session == null ? 1 : FitSize(session.PageSize(pageIndex));
    }

    double FitSize(Size size)
    {
        // Fits the page inside the viewer minus margins, clamped to 0.15..3. Example: a 1000x800
        // viewer and a 612x792 page give 930/612 = 1.52 and 735/792 = 0.93, so the result is 0.93.
        double width = Math.Max(200, scroll.ActualWidth - 70);
        double height = Math.Max(200,
            scroll.ActualHeight - 65);
        return Math.Max(.15, Math.Min(3,
            Math.Min(width / size.Width,
            height / size.Height)));
    }

    double Density()
    {
        // Device pixels per WPF unit, for example 1.5 at 150% display scaling. It falls back to 1
        // while the window has no presentation source.
        var source = PresentationSource
            .FromVisual(this);
        return source?.CompositionTarget
            .TransformToDevice.M11 ?? 1;
    }

    async Task RenderAsync()
    {
        var image = await session!.RenderAsync(pageIndex,
            zoom * Density());
        ShowPage(image);
    }

    void ShowPage(BitmapSource image)
    {
        CancelMark();
        var size = session!.PageSize(pageIndex);
        pageImage.Source = image;
        pageImage.Width = pageCanvas.Width =
            size.Width * zoom;
        pageImage.Height = pageCanvas.Height =
            size.Height * zoom;
        RefreshOverlay();
    }

    void RefreshOverlay()
    {
        DrawMarks();
        UpdateControls();
        SetStatus(marks.Values.Sum(x => x.Count) +
            Localizer.Translate(" области • Сините рамки са само ориентир " +
            "и не се записват."));
    }

    async Task NavigateAsync(int step)
    {
        if (busy || session == null) return;
        int previous = pageIndex;
        SetBusy(true);
        try
        {
            // Clamps the target to the page range, so stepping past either end re-renders the same
            // page.
            pageIndex = Math.Max(0, Math.Min(
                session.PageCount - 1,
                pageIndex + step));
            await RenderAsync();
            scroll.ScrollToTop();
        }
        catch (Exception error)
        {
            pageIndex = previous;
            Error(error);
        }
        finally { SetBusy(false); }
    }

    async Task ZoomAsync(double value)
    {
        // While a zoom loop is running, new requests only update queuedZoom instead of being
        // rejected by busy.
        if (busy && !zooming || session == null) return;
        queuedZoom = Math.Max(.15, Math.Min(3, value));
        if (zooming) return;
        zooming = true;
        SetBusy(true);
        try
        {
            // Each pass takes the newest requested value, so several quick steps during one render
            // cause at most one more render. A failed render restores the previous zoom and drops
            // pending requests.
            while (queuedZoom.HasValue)
            {
                double wanted = queuedZoom.Value;
                queuedZoom = null;
                double previous = zoom;
                if (Math.Abs(wanted - previous) < .00001) continue;
                zoom = wanted;
                try { await RenderAsync(); }
                catch { zoom = previous; throw; }
            }
        }
        catch (Exception error) { queuedZoom = null; Error(error); }
        finally { zooming = false; SetBusy(false); }
    }

    Task ZoomStepAsync(double steps) =>
        ZoomAsync((queuedZoom ?? zoom) * Math.Pow(1.25, steps));

    internal static int ZoomKeyDirection(Key key) =>
        key is Key.Add or Key.OemPlus ? 1 :
        key is Key.Subtract or Key.OemMinus ? -1 : 0;

    async Task FitAsync()
    {
        if (!busy && session != null)
            await ZoomAsync(FitZoom());
    }
}

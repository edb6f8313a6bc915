/*
 * Holds the state shared by all parts of the window: the open PdfSession, the current page and
 * zoom, white boxes per page, and the undo and redo stacks of Change records. The other methods of
 * the class read and change these fields, and the busy flag lets only one render, open or save run
 * at a time.
 */
namespace ErasePdf;

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;

public sealed partial class MainWindow : Window
{
    PdfSession? session;
    int pageIndex;
    double zoom = 1;
    /// <summary>
    /// busy blocks new actions while an await is pending. dragging is true between mouse down and
    /// mouse up on the canvas. zooming is true while the ZoomAsync loop runs.
    /// </summary>
    bool busy, dragging, zooming;
    /// <summary>
    /// Holds the newest zoom requested during a zoom render. ZoomAsync drains it, so quick steps
    /// end in one final render.
    /// </summary>
    double? queuedZoom;
    readonly ComboBox languages = new()
    {
        Width = 112,
        Margin = new Thickness(6, 0, 0, 0),
        VerticalContentAlignment = VerticalAlignment.Center
    };
    Point dragStart;
    Rectangle? preview;
    CancellationTokenSource? cancellation;
    /// <summary>
    /// Keyed by page index. Each Rect is stored as 0..1 fractions of the page canvas, so marks keep
    /// their place when the zoom changes.
    /// </summary>
    readonly Dictionary<int, List<Rect>> marks = new();
    readonly Stack<Change> undo = new();
    readonly Stack<Change> redo = new();
    /// <summary>
    /// state identifies the current edit snapshot and savedState the last exported one. sequence
    /// only grows, so every commit gets a new id, and undoing back to the saved snapshot makes
    /// state and savedState equal again.
    /// </summary>
    int state, savedState, sequence;
    readonly Canvas pageCanvas = new()
    {
        Background = Brushes.White,
        ClipToBounds = true
    };
    readonly Image pageImage = new()
    {
        Stretch = Stretch.Fill,
        IsHitTestVisible = false
    };
    readonly ScrollViewer scroll = new()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };
    readonly TextBlock pageText = new();
    readonly TextBlock zoomText = new();
    readonly TextBlock status = new();
    readonly TextBlock welcome = new()
    {
        Text = "Отворете PDF или го пуснете тук",
        FontSize = 23,
        Foreground = Brush("#64748B"),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };
    readonly ProgressBar progress = new()
    {
        Height = 5,
        Minimum = 0,
        Visibility = Visibility.Collapsed
    };
    readonly ComboBox quality = new()
    {
        Width = 100,
        Margin = new Thickness(4),
        VerticalContentAlignment = VerticalAlignment.Center
    };
    readonly List<Button> buttons = new();
    Button openButton, saveButton, undoButton, redoButton, clearButton,
        previousButton, nextButton, cancelButton, aboutButton;

    /// <summary>
    /// One undo step: the page's full mark list before and after the edit, plus the state id that
    /// goes with each.
    /// </summary>
    private sealed class Change
    {
        public int Page;
        public int BeforeState, AfterState;
        public List<Rect> Before = [], After = [];
    }
}

/*
 * Runs an end-to-end check of PDF handling against fixture files in one folder, throwing on the
 * first failed assertion and writing a pass marker only if every step succeeds. One PdfSession on
 * sample.pdf is rendered and exported several times to probe rejection of overwriting the source,
 * cancellation before and during export, and replacement of an existing destination. After that
 * session is disposed, the source bytes are compared with a snapshot taken at the start. Scanned
 * and encrypted fixtures follow, then MainWindow's private undo and redo are driven through
 * reflection, and the raster, vector and mixed fixtures are checked only when present. Rendered
 * PNGs and exported PDFs are left in the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ErasePdf
{
    static class SelfTest
    {
        /// <summary>
        /// Throws a plain Exception carrying the message, so RunAsync stops at the first failing
        /// assertion and never writes the pass file.
        /// </summary>
        static void Check(bool valid, string message)
        {
            if (!valid) throw new Exception(message);
        }

        /// <summary>
        /// The folder must already hold sample.pdf, scan.pdf and encrypted-128.pdf, since those are
        /// opened without an existence check; raster.pdf, vector.pdf and mixed.pdf are optional.
        /// </summary>
        public static async Task RunAsync(string folder)
        {
            folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(folder);
            string samplePath = Path.Combine(folder, "sample.pdf");
            // The bytes are read before any export so the comparison after the first session can
            // show the source was never modified.
            byte[] sampleBytes = File.ReadAllBytes(samplePath);
            // Keys are zero-based page indices. Each later page holds the previous page's
            // rectangles turned a quarter turn: (x, y, w, h) becomes (1 - y - h, x, h, w). For
            // example, page 0's (.1, .1, .6, .07) becomes (.83, .1, .07, .6) on page 1.
            var pageRects = new Dictionary<int, List<Rect>>();
            pageRects.Add(0, new List<Rect> { new Rect(.1, .1, .6, .07), new Rect(.15, .4, .125, .09) });
            pageRects.Add(1, new List<Rect> { new Rect(.83, .1, .07, .6), new Rect(.51, .15, .09, .125) });
            pageRects.Add(2, new List<Rect> { new Rect(.3, .83, .6, .07), new Rect(.725, .51, .125, .09) });
            pageRects.Add(3, new List<Rect> { new Rect(.1, .3, .07, .6), new Rect(.4, .725, .09, .125) });
            // An empty password is passed for the unencrypted sample.
            using (PdfSession session = await PdfSession.OpenAsync(samplePath, ""))
            {
                Check(session.PageCount == 4, "Expected 4 pages");
                Size size = session.PageSize(0);
                // The 0.01 tolerance absorbs floating-point noise, while a wrong size or unit
                // conversion still fails.
                Check(Math.Abs(size.Width - 533.3333333333334) < .01, "Size or units wrong");
                BitmapSource pageBitmap = await session.RenderAsync(0, 1d);
                var pngEncoder = new PngBitmapEncoder();
                pngEncoder.Frames.Add(BitmapFrame.Create(pageBitmap));
                using (FileStream file = File.Create(Path.Combine(folder, "csharp-input.png")))
                    pngEncoder.Save(file);

                bool overwriteRejected = false;
                // Exporting onto the opened source path must throw InvalidOperationException; any
                // other exception type escapes this catch and fails the whole run.
                try { await session.ExportAsync(samplePath, pageRects, 150, null, CancellationToken.None); }
                catch (InvalidOperationException) { overwriteRejected = true; }
                Check(overwriteRejected, "Original overwrite accepted");
                await session.ExportAsync(Path.Combine(folder, "csharp-result.pdf"), pageRects, 200, null, CancellationToken.None);
                string cancelledPath = Path.Combine(folder, "cancelled.pdf");
                // The destination is seeded with known text so the following checks can prove a
                // cancelled export left it byte-for-byte untouched.
                File.WriteAllText(cancelledPath, "previous file");
                var cancelSource = new CancellationTokenSource();
                // The token is cancelled before the call, so the export has to observe
                // cancellation up front. TaskCanceledException derives from
                // OperationCanceledException and is caught as well.
                cancelSource.Cancel();
                bool cancelRejected = false;
                try { await session.ExportAsync(cancelledPath, pageRects, 200, null, cancelSource.Token); }
                catch (OperationCanceledException) { cancelRejected = true; }
                Check(cancelRejected && File.ReadAllText(cancelledPath) == "previous file", "Cancelled export changed destination");

                var midCancelSource = new CancellationTokenSource();
                cancelRejected = false;
                try
                {
                    // CancelAfterFirst cancels this same token when progress reports 1, so
                    // cancellation arrives while the export is already running rather than before
                    // it starts.
                    await session.ExportAsync(cancelledPath, pageRects, 150, new CancelAfterFirst { Source = midCancelSource }, midCancelSource.Token);
                }
                catch (OperationCanceledException) { cancelRejected = true; }
                Check(cancelRejected && File.ReadAllText(cancelledPath) == "previous file", "Mid-export cancel changed destination");
                // A cancelled export must also leave no temporary file matching this pattern in
                // the folder.
                Check(Directory.GetFiles(folder, ".erasepdf-*.tmp").Length == 0, "Temporary file left after cancellation");

                string overwritePath = Path.Combine(folder, "overwritten.pdf");
                File.WriteAllText(overwritePath, "existing data");
                // An empty dictionary exports with no blacked-out areas; the destination's
                // plain-text content must be replaced by data starting with the PDF header.
                await session.ExportAsync(overwritePath, new Dictionary<int, List<Rect>>(), 150, null, CancellationToken.None);
                Check(File.ReadAllText(overwritePath).StartsWith("%PDF-"), "Replace failed");
            }
            // Base64 strings of both arrays are compared to test equality of the full contents,
            // after the session has been disposed.
            Check(Convert.ToBase64String(sampleBytes)
                == Convert.ToBase64String(File.ReadAllBytes(samplePath)), "Original changed");

            using (PdfSession scanSession = await PdfSession.OpenAsync(Path.Combine(folder, "scan.pdf"), ""))
            {
                // The scan export only has to complete without throwing; its output is not
                // inspected here.
                await scanSession.ExportAsync(Path.Combine(folder, "csharp-scan.pdf"), new Dictionary<int, List<Rect>> {
                    { 0, new List<Rect> { new Rect(.08, .1, .24, .35) } } }, 200, null, CancellationToken.None);
            }
            bool badPasswordRejected = false;
            // A bare catch counts any exception type as rejection of the wrong password.
            try
            {
                using (PdfSession wrongPasswordSession = await PdfSession.OpenAsync(Path.Combine(folder, "encrypted-128.pdf"), "wrong"))
                { }
            }
            catch { badPasswordRejected = true; }
            Check(badPasswordRejected, "Bad password accepted");
            using (PdfSession userSession = await PdfSession.OpenAsync(Path.Combine(folder, "encrypted-128.pdf"), "user"))
                Check(userSession.PageCount == 4, "Password open failed");

            var window = new MainWindow();
            var windowContent = (FrameworkElement)window.Content;
            // The content is detached from the window so it can be measured, arranged and rendered
            // as a standalone element at a fixed 1120 by 820 size without showing the window.
            window.Content = null;
            windowContent.Measure(new Size(1120, 820));
            windowContent.Arrange(new Rect(0, 0, 1120, 820));
            windowContent.UpdateLayout();
            await window.OpenAsync(samplePath);
            BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.NonPublic;
            // Commit and ApplyHistoryAsync are non-public instance members reached by name. If
            // either is renamed, GetMethod returns null and the Invoke call fails.
            MethodInfo commit = typeof(MainWindow).GetMethod("Commit", bindingFlags);
            commit.Invoke(window, new object[] { new List<Rect> { new Rect(.1, .1, .6, .07) } });
            MethodInfo applyHistoryMethod = typeof(MainWindow).GetMethod("ApplyHistoryAsync", bindingFlags);
            // As the checks show, false undoes and true redoes: state reads 0 after undoing the
            // single committed rectangle and 1 after redoing it.
            await (Task)applyHistoryMethod.Invoke(window, new object[] { false });
            Check((int)typeof(MainWindow).GetField("state", bindingFlags).GetValue(window) == 0, "Undo state wrong");
            await (Task)applyHistoryMethod.Invoke(window, new object[] { true });
            Check((int)typeof(MainWindow).GetField("state", bindingFlags).GetValue(window) == 1, "Redo state wrong");
            // Layout is run again after redo so the rendered image reflects the restored
            // rectangle.
            windowContent.Measure(new Size(1120, 820));
            windowContent.Arrange(new Rect(0, 0, 1120, 820));
            windowContent.UpdateLayout();
            // At 96 DPI the bitmap's pixel size matches the 1120 by 820 layout size.
            var renderTarget = new RenderTargetBitmap(1120, 820, 96, 96, PixelFormats.Pbgra32);
            renderTarget.Render(windowContent);
            var windowEncoder = new PngBitmapEncoder();
            windowEncoder.Frames.Add(BitmapFrame.Create(renderTarget));
            using (FileStream file = File.Create(Path.Combine(folder, "csharp-window.png")))
                windowEncoder.Save(file);
            await (Task)applyHistoryMethod.Invoke(window, new object[] { false });
            window.Close();
            string rasterPath = Path.Combine(folder, "raster.pdf");
            // The optional fixtures are skipped silently when absent, so the pass file can be
            // written without them.
            if (File.Exists(rasterPath))
            {
                string rasterExportPath = Path.Combine(folder, "csharp-raster.pdf");
                using (PdfSession rasterSession = await PdfSession.OpenAsync(rasterPath, ""))
                {
                    Check(rasterSession.IsRaster, "Raster document not detected");
                    // The export uses no areas and is then reopened, checking that it has pages
                    // and that page 0 renders to a non-empty bitmap.
                    await rasterSession.ExportAsync(rasterExportPath,
                        new Dictionary<int, List<Rect>>(), 200, null, CancellationToken.None);
                }
                using (PdfSession rasterExportSession = await PdfSession.OpenAsync(rasterExportPath, ""))
                {
                    Check(rasterExportSession.PageCount > 0, "Raster export not readable");
                    BitmapSource rasterBitmap = await rasterExportSession.RenderAsync(0, 1);
                    Check(rasterBitmap.PixelWidth > 0 && rasterBitmap.PixelHeight > 0, "Raster export page 0 not renderable");
                }
            }
            string vectorPath = Path.Combine(folder, "vector.pdf");
            if (File.Exists(vectorPath))
                using (PdfSession vectorSession = await PdfSession.OpenAsync(vectorPath, ""))
                    Check(!vectorSession.IsRaster, "Vector document wrongly detected as raster");
            string mixedPath = Path.Combine(folder, "mixed.pdf");
            if (File.Exists(mixedPath))
            {
                string mixedExportPath = Path.Combine(folder, "csharp-mixed.pdf");
                using (PdfSession mixedSession = await PdfSession.OpenAsync(mixedPath, ""))
                {
                    // A document mixing content kinds must not be classified as purely raster.
                    Check(!mixedSession.IsRaster, "Mixed document should not be purely raster");
                    await mixedSession.ExportAsync(mixedExportPath,
                        new Dictionary<int, List<Rect>>(), 200, null, CancellationToken.None);
                }
                using (PdfSession mixedExportSession = await PdfSession.OpenAsync(mixedExportPath, ""))
                {
                    Check(mixedExportSession.PageCount > 0, "Mixed export not readable");
                    BitmapSource mixedBitmap = await mixedExportSession.RenderAsync(0, 1);
                    Check(mixedBitmap.PixelWidth > 0, "Mixed export page 0 not renderable");
                }
            }

            // This line is reached only if every Check passed, so the file's presence marks a
            // successful run.
            File.WriteAllText(Path.Combine(folder, "csharp-test-ok.txt"),
                "PASS: Windows PDF rendering; WPF layout; rotated pages; export; scan; password; original protection; cancellation; atomic overwrite.");
        }

        /// <summary>
        /// Progress sink that cancels Source when it receives the value 1 and ignores every other
        /// value. Source must be set before the export reports progress.
        /// </summary>
        private sealed class CancelAfterFirst : IProgress<int>
        {
            public CancellationTokenSource Source;
            public void Report(int value) { if (value == 1) Source.Cancel(); }
        }
    }
}

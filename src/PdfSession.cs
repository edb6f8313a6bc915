/*
 * Loads a PDF into memory, renders its pages to bitmaps through Windows.Data.Pdf, and exports
 * every page as an image with the given rectangles passed along for erasing. OpenAsync must run
 * first, since it builds the in-memory stream and the loaded document that PageSize, RenderAsync
 * and ExportAsync all read. At open time, a byte-level scan of the raw file looks for pages that
 * consist of a single embedded scan and records that image's pixel size and whether it is 1-bit.
 * ExportAsync then renders such pages at exactly that pixel size, and other pages at the requested
 * dpi. Output always goes to a temporary file in the destination folder first and is moved into
 * place only after every page is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace ErasePdf
{
    public sealed class PdfSession : IDisposable
    {
        /// <summary>
        /// PDF points per DIP (72 / 96); page sizes come back in DIPs but are passed to the writer
        /// in points.
        /// </summary>
        private const double DipsToPoints = 0.75;
        /// <summary>
        /// Holds the file bytes the document was loaded from, so it lives as long as the session
        /// and is released in Dispose.
        /// </summary>
        private InMemoryRandomAccessStream source;
        public string PathName { get; private set; }
        private PdfDocument document;
        private SourceImage[] pageImages;   // null, когато няма нито една страница с разпознат скан

        /// <summary>
        /// Pixel size and bit depth of the one embedded image found for a page, as read from its
        /// image dictionary.
        /// </summary>
        private sealed class SourceImage
        {
            public int Width, Height;
            public bool IsBilevel;
        }

        public int PageCount { get { return (int)document.PageCount; } }
        // True, когато всички страници са извлечени от вграден скан
        public bool IsRaster
        {
            get
            {
                if (pageImages == null) return false;
                for (int i = 0; i < pageImages.Length; i++)
                    if (pageImages[i] == null) return false;
                return true;
            }
        }
        // Ефективна резолюция, в която сканът е изобразен (px/инч), или 0 - няма разпознат скан
        public double SourceDpi
        {
            get
            {
                if (pageImages == null) return 0;
                for (int i = 0; i < pageImages.Length; i++)
                    if (pageImages[i] != null)
                    {
                        Size s = PageSize(i);
                        // For example, a 2550 px wide scan on a page 816 DIPs wide gives 2550 * 96
                        // / 816 = 300. Only the first page that has a scan is used.
                        return s.Width > 0 ? pageImages[i].Width * 96.0 / s.Width : 0;
                    }
                return 0;
            }
        }

        /// <summary>
        /// Reads the whole file on a worker thread and copies it into an in-memory stream, so the
        /// document is loaded from memory. The same bytes are reused for the scan analysis. A null
        /// password becomes an empty string, and a document with zero pages is rejected.
        /// </summary>
        public static async Task<PdfSession> OpenAsync(string path, string password)
        {
            // Съдържанието се чете с System.IO и се зарежда от паметта.
            var bytes = await Task.Run(() => File.ReadAllBytes(path));
            var stream = new InMemoryRandomAccessStream();
            try
            {
                using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
                {
                    writer.WriteBytes(bytes);
                    await writer.StoreAsync();
                    await writer.FlushAsync();
                    // Detaching keeps the stream open when the writer is disposed; the session
                    // still needs it.
                    writer.DetachStream();
                }
                stream.Seek(0);
                var doc = await PdfDocument.LoadFromStreamAsync(stream, password ?? "");
                if (doc.PageCount == 0) throw new InvalidDataException(Localizer.Translate("PDF файлът няма страници."));
                return new PdfSession
                {
                    source = stream,
                    document = doc,
                    PathName = Path.GetFullPath(path),
                    pageImages = AnalyzeSourceImages(bytes, (int)doc.PageCount)
                };
            }
            catch { stream.Dispose(); throw; }
        }

        /// <summary>
        /// Size in DIPs of the zero-based page. Each call opens and closes a PdfPage.
        /// </summary>
        public Size PageSize(int index)
        {
            using (PdfPage page = document.GetPage((uint)index))
            {
                return new Size(page.Size.Width, page.Size.Height);
            }
        }

        /// <summary>
        /// Scale is pixels per DIP. For example, 300 / 96 = 3.125 on an 816 DIP wide page gives
        /// 2550 px. Each side is rounded up and is never below 1 px.
        /// </summary>
        public async Task<BitmapSource> RenderAsync(int index, double scale)
        {
            using (PdfPage page = document.GetPage((uint)index))
            {
                int w = Math.Max(1, (int)Math.Ceiling(page.Size.Width * scale));
                int h = Math.Max(1, (int)Math.Ceiling(page.Size.Height * scale));
                // Bitmaps over the pixel or side limits are refused before any rendering memory is
                // allocated.
                if ((long)w * h > 40000000L || w > 30000 || h > 30000)
                    throw new InvalidOperationException(Localizer.Translate("Страницата е прекалено голяма за избрания мащаб или качество. Намалете стойността."));
                var options = new PdfPageRenderOptions
                {
                    DestinationWidth = (uint)w,
                    DestinationHeight = (uint)h
                };
                using (var stream = new InMemoryRandomAccessStream())
                {
                    await page.RenderToStreamAsync(stream, options);
                    stream.Seek(0);
                    // Decoding reads the rendered stream fully (OnLoad) and freezes the bitmap, so
                    // it can be built on a pool thread and then used on any thread.
                    Func<BitmapImage> decode = () =>
                    {
                        using (Stream s = stream.AsStreamForRead())
                        {
                            var result = new BitmapImage();
                            result.BeginInit();
                            result.CacheOption = BitmapCacheOption.OnLoad;
                            result.StreamSource = s;
                            result.EndInit();
                            result.Freeze();
                            return result;
                        }
                    };
                    return await Task.Run(decode);
                }
            }
        }

        /// <summary>
        /// Marks are keyed by zero-based page index, and pages without an entry get an empty list.
        /// Cancellation is checked before each page, before finishing, and before the temp file is
        /// moved.
        /// </summary>
        public async Task ExportAsync(string destination, Dictionary<int, List<Rect>> marks, int dpi, IProgress<int> progress, CancellationToken token)
        {
            destination = Path.GetFullPath(destination);
            // The path comparison ignores case, matching Windows file names, so the source file
            // cannot be chosen as the output.
            if (string.Equals(PathName, destination, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(Localizer.Translate("Изберете друго име. Оригиналът не се презаписва."));
            // The temp file sits in the destination folder, so the final replace or move stays on
            // the same volume.
            string temp = Path.Combine(Path.GetDirectoryName(destination), ".erasepdf-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var pdf = new RasterPdfWriter(temp, PageCount))
                {
                    for (int i = 0; i < PageCount; i++)
                    {
                        token.ThrowIfCancellationRequested();
                        Size size = PageSize(i);

                        // Сканиран PDF: страницата се изобразява в размерите на вградения скан,
                        // така че изходът запазва оригиналната му резолюция.
                        int imgW, imgH;
                        double renderScale;
                        bool bin = false;
                        // pageImages is null when no page has a scan, and then every page takes
                        // the dpi branch.
                        SourceImage src = pageImages != null ? pageImages[i] : null;
                        if (src != null)
                        {
                            imgW = Math.Max(1, src.Width);
                            imgH = Math.Max(1, src.Height);
                            // Renders at the scan's own effective dpi. If the page width is zero,
                            // the requested dpi is used instead.
                            renderScale = size.Width > 0 ? imgW * 96.0 / size.Width : dpi;
                            bin = src.IsBilevel;
                        }
                        else
                        {
                            // For example, an 816 x 1056 DIP page at 150 dpi gives 1275 x 1650 px.
                            imgW = Math.Max(1, (int)Math.Ceiling(size.Width * dpi / 96.0));
                            imgH = Math.Max(1, (int)Math.Ceiling(size.Height * dpi / 96.0));
                            renderScale = dpi;
                        }
                        BitmapSource image = await RenderAsync(i, renderScale / 96.0);
                        // Гаранция за точните размери на изображението
                        image = FitToTarget(image, imgW, imgH);
                        List<Rect> pageMarks;
                        if (!marks.TryGetValue(i, out pageMarks)) pageMarks = new List<Rect>();
                        // The frozen bitmap is safe to hand to the pool thread. Progress reports
                        // the count of finished pages, starting at 1.
                        await Task.Run(() => pdf.AddPage(image, size.Width * DipsToPoints, size.Height * DipsToPoints, pageMarks, bin), token);
                        if (progress != null) progress.Report(i + 1);
                    }
                    token.ThrowIfCancellationRequested();
                    pdf.Finish();
                }
                token.ThrowIfCancellationRequested();
                // File.Replace overwrites an existing destination without a backup, and File.Move
                // handles a new one.
                if (File.Exists(destination)) File.Replace(temp, destination, null);
                else File.Move(temp, destination);
            }
            finally
            {
                // This runs on success too, but by then the temp file has been moved, so deletion
                // only happens after a failure or a cancellation.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>
        /// Scales each axis on its own, so the aspect ratio may change slightly. The bitmap is
        /// returned unchanged when the size already matches.
        /// </summary>
        private static BitmapSource FitToTarget(BitmapSource source, int width, int height)
        {
            if (source.PixelWidth == width && source.PixelHeight == height) return source;
            var t = new TransformedBitmap(source, new ScaleTransform((double)width / source.PixelWidth, (double)height / source.PixelHeight));
            t.Freeze(); return t;
        }

        // Опростен анализ на байтовете на PDF файла: обектите се търсят по "obj",
        // а речникът им се взема до "stream" или "endobj".
        private sealed class PdfObj
        {
            public int Num;
            public int Pos;
            public string Dict;
        }

        /// <summary>
        /// Scans the text for each "obj" keyword and walks back over whitespace, the generation
        /// number, whitespace and the object number. In "12 0 obj", Num is 12 and Pos is the offset
        /// of "12". Dict is the text after "obj" up to "stream" or "endobj", whichever comes first.
        /// </summary>
        private static List<PdfObj> ParsePdfObjects(string text)
        {
            var list = new List<PdfObj>();
            int pos = 0;
            while (true)
            {
                int o = text.IndexOf("obj", pos, StringComparison.Ordinal);
                if (o < 0) break;
                int e = o - 1;
                while (e >= 0 && IsSpace(text[e])) e--;
                while (e >= 0 && char.IsDigit(text[e])) e--;
                while (e >= 0 && IsSpace(text[e])) e--;
                int end = e + 1;
                while (e >= 0 && char.IsDigit(text[e])) e--;
                int start = e + 1;
                int objNum;
                if (start < end && int.TryParse(text.Substring(start, end - start), out objNum))
                {
                    int c = o + 3;
                    int endobj = text.IndexOf("endobj", c, StringComparison.Ordinal);
                    if (endobj < 0) endobj = text.Length;
                    int ss = text.IndexOf("stream", c, StringComparison.Ordinal);
                    int dictEnd = ss >= 0 && ss < endobj ? ss : endobj;
                    list.Add(new PdfObj { Num = objNum, Pos = start, Dict = text.Substring(c, dictEnd - c) });
                    // Scanning resumes at "endobj". Its own "obj" has no digits before it, so it
                    // fails the parse and the scan just moves three characters on.
                    pos = endobj > o ? endobj : o + 3;
                }
                else pos = o + 3;
            }
            return list;
        }

        /// <summary>
        /// Returns the text between a "&lt;&lt;" at start and its matching "&gt;&gt;", counting
        /// nesting. "&lt;&lt; /A &lt;&lt; /B 1 &gt;&gt; &gt;&gt;" gives " /A &lt;&lt; /B 1 &gt;&gt;
        /// ". Returns null if start is not on "&lt;&lt;" or the brackets never balance.
        /// </summary>
        private static string GetSubDict(string s, int start)
        {
            if (start < 0 || start + 1 >= s.Length || s[start] != '<' || s[start + 1] != '<') return null;
            int depth = 0, i = start;
            while (i < s.Length - 1)
            {
                if (s[i] == '<' && s[i + 1] == '<') { depth++; i += 2; }
                else if (s[i] == '>' && s[i + 1] == '>') { depth--; i += 2; if (depth == 0) return s.Substring(start + 2, i - 2 - (start + 2)); }
                else i++;
            }
            return null;
        }

        /// <summary>
        /// Finds the single qualifying image reachable through this dictionary's XObject resources,
        /// following Form XObjects up to four levels deep. imageCount counts every image and every
        /// unresolved reference. unknown is set whenever the structure can't be resolved or more
        /// than one image qualifies.
        /// </summary>
        private static SourceImage AnalyzeContent(string dict, Dictionary<int, PdfObj> objs, int depth, ref int imageCount, ref bool unknown)
        {
            if (depth > 4) { unknown = true; return null; }
            string res = dict;
            // An indirect /Resources reference is resolved to that object's dictionary. Otherwise
            // the dictionary's own text is searched.
            var rm = System.Text.RegularExpressions.Regex.Match(dict, @"/Resources\s+(\d+)\s+0\s+R");
            if (rm.Success)
            {
                PdfObj ro;
                if (objs.TryGetValue(int.Parse(rm.Groups[1].Value), out ro)) res = ro.Dict;
                else unknown = true;
            }
            // Any /Font in the resources means the page has text of its own, so a large image
            // alone does not count as a scan.
            bool hasDirectText = res.IndexOf("/Font", StringComparison.Ordinal) >= 0;
            int xi = res.IndexOf("/XObject");
            if (xi < 0) return null;
            string xd = null;
            // The anchored pattern only matches a reference placed directly after the /XObject
            // key. Otherwise an inline dictionary is expected.
            var rm2 = System.Text.RegularExpressions.Regex.Match(res.Substring(xi), @"^/XObject\s+(\d+)\s+0\s+R");
            if (rm2.Success)
            {
                PdfObj xo;
                if (objs.TryGetValue(int.Parse(rm2.Groups[1].Value), out xo)) xd = xo.Dict;
                else unknown = true;
            }
            else
            {
                int brace = res.IndexOf("<<", xi);
                if (brace >= 0) xd = GetSubDict(res, brace);
            }
            if (xd == null) { unknown = true; return null; }

            SourceImage found = null;
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(xd, @"(\d+)\s+0\s+R"))
            {
                PdfObj xo;
                // Every /Width, /Height and /BitsPerComponent read on an image is the first match
                // in that object's dictionary text.
                if (!objs.TryGetValue(int.Parse(m.Groups[1].Value), out xo)) { unknown = true; imageCount++; continue; }
                if (System.Text.RegularExpressions.Regex.IsMatch(xo.Dict, @"/Subtype\s*/Image"))
                {
                    imageCount++;
                    int w = ReadInt(xo.Dict, "/Width"), h = ReadInt(xo.Dict, "/Height");
                    if (w <= 0 || h <= 0) { unknown = true; continue; }
                    bool buggyFilter = xo.Dict.IndexOf("/CCITTFaxDecode", StringComparison.Ordinal) >= 0 || xo.Dict.IndexOf("/JBIG2Decode", StringComparison.Ordinal) >= 0;
                    int bits = ReadInt(xo.Dict, "/BitsPerComponent");
                    if (bits <= 0) bits = buggyFilter ? 1 : 8;
                    bool big = w >= 1000 && h >= 1000;   // скенерска разделителна способност, не малка икона
                    // An image qualifies if it uses one of those two filters, or if it is at least
                    // 1000 px on both sides while the resources hold no fonts. A missing bit depth
                    // defaults to 1 for those filters and 8 otherwise.
                    bool replaced = buggyFilter || (big && !hasDirectText);
                    if (replaced)
                    {
                        if (found == null) found = new SourceImage { Width = w, Height = h, IsBilevel = (bits == 1) };
                        else unknown = true;
                    }
                }
                else if (System.Text.RegularExpressions.Regex.IsMatch(xo.Dict, @"/Subtype\s*/Form"))
                {
                    // A form's own dictionary holds its resources, so the search repeats on it
                    // with depth raised by one.
                    var f = AnalyzeContent(xo.Dict, objs, depth + 1, ref imageCount, ref unknown);
                    if (f != null)
                    {
                        if (found == null) found = f;
                        else unknown = true;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Returns one entry per page, or null when the page objects can't be matched to the
        /// document's page count or no page has a scan. A page only gets an entry when exactly one
        /// image was seen and nothing was unresolved.
        /// </summary>
        private static SourceImage[] AnalyzeSourceImages(byte[] bytes, int pageCount)
        {
            if (pageCount <= 0) return null;
            // Code page 28591 (Latin-1) maps every byte to one char, so string offsets equal byte
            // offsets.
            string text = System.Text.Encoding.GetEncoding(28591).GetString(bytes);
            List<PdfObj> objs = ParsePdfObjects(text);
            // When an object number is repeated, the first object found in the file is kept.
            var byNum = new Dictionary<int, PdfObj>();
            for (int i = 0; i < objs.Count; i++)
                if (!byNum.ContainsKey(objs[i].Num)) byNum[objs[i].Num] = objs[i];
            var pages = new List<PdfObj>();
            for (int i = 0; i < objs.Count; i++)
                if (System.Text.RegularExpressions.Regex.IsMatch(objs[i].Dict, @"/Type\s*/Page(?!s)")) pages.Add(objs[i]);
            if (pages.Count != pageCount) return null;
            // Page order is taken to be the order in which the page objects appear in the file.
            pages.Sort((a, b) => a.Pos.CompareTo(b.Pos));
            var result = new SourceImage[pageCount];
            bool any = false;
            for (int i = 0; i < pageCount; i++)
            {
                int n = 0; bool u = false;
                SourceImage sc = AnalyzeContent(pages[i].Dict, byNum, 0, ref n, ref u);
                if (sc != null && n == 1 && !u) { result[i] = sc; any = true; }
            }
            return any ? result : null;
        }

        private static bool IsSpace(char c) { return c == ' ' || c == '\r' || c == '\n' || c == '\t' || c == '\f' || c == '\0'; }

        /// <summary>
        /// Returns the first integer after the first occurrence of key, skipping any non-digit
        /// characters in between. "/Width 2480" gives 2480. Returns -1 when the key or a number is
        /// missing.
        /// </summary>
        private static int ReadInt(string dict, string key)
        {
            int i = dict.IndexOf(key, StringComparison.Ordinal);
            if (i < 0) return -1;
            i += key.Length;
            while (i < dict.Length && !char.IsDigit(dict[i]) && dict[i] != '-') i++;
            int s = i;
            if (i < dict.Length && dict[i] == '-') i++;
            while (i < dict.Length && char.IsDigit(dict[i])) i++;
            int v;
            if (i > s && int.TryParse(dict.Substring(s, i - s), out v)) return v;
            return -1;
        }

        /// <summary>
        /// Releases the in-memory source stream. The document reference is dropped, so the session
        /// can't be used afterwards.
        /// </summary>
        public void Dispose()
        {
            document = null;
            if (source != null) { source.Dispose(); source = null; }
        }
    }
}

/*
 * Builds an ordered list of PDF pages to merge. AddFiles counts each file's pages on a worker
 * thread and appends one PageItem per page. Thumbnails then renders the previews in the background
 * and posts each image to the UI thread. The buttons reorder or remove items, and Renumber keeps
 * each Slot equal to its position. Assemble copies the list into Result and the name into
 * OutputName, and the closed flag stops background work after the window closes.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace NordeTra;

/// <summary>
/// Assemblage PDF : une tuile par page de chaque PDF, dans l’ordre choisi. Les miniatures
/// sont rendues par le moteur PDF de Windows, hors du fil de l’interface.
/// </summary>
public partial class PdfMergeDialog : Window
{
    /// <summary>Pages dans l’ordre de leurs emplacements.</summary>
    public IReadOnlyList<PageItem> Result { get; private set; } = Array.Empty<PageItem>();
    public string OutputName { get; private set; } = "";

    private readonly ObservableCollection<PageItem> pages = new();
    /// <summary>
    /// Number of AddFiles calls still running; the progress bar hides only when it drops to zero,
    /// so it stays visible while adds overlap.
    /// </summary>
    private int loading;
    /// <summary>
    /// volatile because the thumbnail thread reads it while the UI thread sets it.
    /// </summary>
    private volatile bool closed;

    public PdfMergeDialog(IReadOnlyList<string> files)
    {
        InitializeComponent();
        Ui.Prepare(this);
        Title = Lx.T("pdf_title");
        Height = Math.Min(700, SystemParameters.WorkArea.Height);
        TitleText.Text = Lx.T("pdf_title");
        SubText.Text = Lx.T("pdf_sub");
        EmptyText.Text = Lx.T("pdf_empty");
        AddButton.Content = Lx.T("pdf_add");
        LeftButton.Content = "← " + Lx.T("pdf_left");
        RightButton.Content = Lx.T("pdf_right") + " →";
        RemoveButton.Content = Lx.T("pdf_remove");
        NameLabel.Text = Lx.T("pdf_name");
        NameBox.Text = Lx.T("pdf_default");
        CancelButton.Content = Lx.T("btn_cancel");
        AssembleButton.Content = Lx.T("pdf_assemble");
        PagesList.ItemsSource = pages;
        Refresh();
        // Files are loaded after the window appears, so counting pages does not delay showing it.
        Loaded += async (s, e) => await AddFiles(files);
        Closed += (s, e) => closed = true;
    }

    private void Refresh()
    {
        int i = PagesList.SelectedIndex;
        EmptyText.Visibility = pages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        LeftButton.IsEnabled = i > 0;
        RightButton.IsEnabled = i >= 0 && i < pages.Count - 1;
        RemoveButton.IsEnabled = i >= 0;
    }

    // Les emplacements suivent l’ordre affiché (1, 2, 3…).
    private void Renumber()
    {
        for (int i = 0; i < pages.Count; i++) pages[i].Slot = i + 1;
    }

    private async Task AddFiles(IEnumerable<string> paths)
    {
        var list = paths.ToList();
        if (list.Count == 0) return;
        loading++;
        Bar.Visibility = Visibility.Visible;
        var errors = new List<string>();
        var added = new List<PageItem>();
        foreach (var f in list)
        {
            string name = Path.GetFileName(f);
            // Files that are not PDFs, cannot be opened or have no pages are collected and
            // reported together after the loop; the rest are still added.
            if (!PdfCompress.IsPdf(f)) { errors.Add(Lx.T("pdf_err_notpdf", name)); continue; }
            var (count, error) = await Task.Run(() => PageCount(f));
            // The window may have closed during the await; returning leaves the collection
            // untouched.
            if (closed) return;
            if (error is not null) { errors.Add(name + " — " + error); continue; }
            if (count == 0) { errors.Add(Lx.T("pdf_err_nopages", name)); continue; }
            for (int p = 1; p <= count; p++)
            {
                // Page numbers are 1-based, and Thumbnails turns them into 0-based indexes; a
                // 3-page a.pdf gives labels a.pdf · p. 1 to a.pdf · p. 3.
                var item = new PageItem { Page = p, File = f, FileName = name, Label = $"{name} · p. {p}" };
                pages.Add(item);
                added.Add(item);
            }
        }
        Renumber();
        if (--loading == 0) Bar.Visibility = Visibility.Collapsed;
        Refresh();
        // Not awaited, so the list is usable at once; only the pages added by this call get
        // previews.
        if (added.Count > 0) _ = Task.Run(() => Thumbnails(added));
        if (errors.Count > 0)
            MessageDialog.Info(this, Lx.T(errors.Count == 1 ? "pdf_err_one" : "pdf_err_many"), string.Join("\n", errors));
    }

    // Nombre de pages lu par PdfPig, qui fera l’assemblage : ce qu’il ne lit pas ne pourrait pas être assemblé.
    private static (int Count, string? Error) PageCount(string file)
    {
        try
        {
            using var doc = UglyToad.PdfPig.PdfDocument.Open(file);
            return (doc.NumberOfPages, null);
        }
        catch (Exception ex) { return (0, PdfInspector.Explain(file, ex)); }
    }

    private void Thumbnails(List<PageItem> items)
    {
        // Each file is opened once for all of its pages; a file that fails to open leaves its
        // tiles without previews.
        foreach (var group in items.GroupBy(p => p.File))
        {
            Windows.Data.Pdf.PdfDocument doc;
            try { doc = PdfCompress.Open(group.Key); } catch { continue; }
            foreach (var item in group)
            {
                if (closed) return;
                try
                {
                    using var page = doc.GetPage((uint)(item.Page - 1));
                    var thumb = Render(page);
                    // Thumb is bound to the UI, so it is set through the Dispatcher; the bitmap is
                    // frozen and can cross threads.
                    Dispatcher.BeginInvoke(() => item.Thumb = thumb);
                }
                catch { }
            }
        }
    }

    // Petit rendu (tuile ×2 pour les écrans denses), fond blanc, image figée.
    private static BitmapSource Render(Windows.Data.Pdf.PdfPage p)
    {
        // The scale fits the page inside 264×340 and keeps its shape, and Math.Max guards against
        // a zero size. For a 612×792 page, k = min(0.431, 0.429), which gives about 263×340.
        double k = Math.Min(264 / Math.Max(1, p.Size.Width), 340 / Math.Max(1, p.Size.Height));
        var o = new Windows.Data.Pdf.PdfPageRenderOptions
        {
            DestinationWidth = (uint)Math.Max(1, Math.Round(p.Size.Width * k)),
            DestinationHeight = (uint)Math.Max(1, Math.Round(p.Size.Height * k)),
            BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255)
        };
        using var s = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        // Render runs on the thumbnail worker, so it waits synchronously for the WinRT render and
        // read.
        p.RenderToStreamAsync(s, o).AsTask().GetAwaiter().GetResult();
        uint len = (uint)s.Size;
        using var dr = new Windows.Storage.Streams.DataReader(s.GetInputStreamAt(0));
        dr.LoadAsync(len).AsTask().GetAwaiter().GetResult();
        var buf = new byte[len];
        dr.ReadBytes(buf);
        var b = new BitmapImage();
        b.BeginInit();
        // OnLoad decodes during EndInit, so the stream is no longer needed, and Freeze lets the
        // image be used from the UI thread.
        b.CacheOption = BitmapCacheOption.OnLoad;
        b.StreamSource = new MemoryStream(buf);
        b.EndInit();
        b.Freeze();
        return b;
    }

    private void Selection_Changed(object sender, SelectionChangedEventArgs e) => Refresh();

    private void Move(int delta)
    {
        int i = PagesList.SelectedIndex, j = i + delta;
        if (i < 0 || j < 0 || j >= pages.Count) return;
        // Move keeps the same item, so its thumbnail moves with it.
        pages.Move(i, j);
        Renumber();
        PagesList.SelectedIndex = j;
        PagesList.ScrollIntoView(pages[j]);
        Refresh();
    }

    private void Left_Click(object sender, RoutedEventArgs e) => Move(-1);
    private void Right_Click(object sender, RoutedEventArgs e) => Move(1);

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        int i = PagesList.SelectedIndex;
        if (i < 0) return;
        pages.RemoveAt(i);
        Renumber();
        // The selection stays at the same index, or moves to the new last page when the last page
        // was removed.
        if (pages.Count > 0) PagesList.SelectedIndex = Math.Min(i, pages.Count - 1);
        Refresh();
    }

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        var open = new OpenFileDialog { Multiselect = true, Filter = Lx.T("pdf_filter") };
        if (open.ShowDialog(this) != true) return;
        await AddFiles(open.FileNames);
    }

    private void Files_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Files_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] dropped) await AddFiles(dropped);
    }

    private void Assemble_Click(object sender, RoutedEventArgs e)
    {
        if (pages.Count == 0) { MessageDialog.Info(this, Lx.T("pdf_nopage_t"), Lx.T("pdf_nopage_m")); return; }
        string name = PdfTools.SanitizeName(NameBox.Text);
        if (name.Length == 0) { MessageDialog.Info(this, Lx.T("pdf_noname_t"), Lx.T("pdf_noname_m")); return; }
        Result = pages.ToList();
        OutputName = name;
        DialogResult = true;
    }
}

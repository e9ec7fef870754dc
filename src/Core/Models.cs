/*
 * Result records for the image tools, plus a lazily decoded image cache and a size estimator built
 * on it. ResizeEstimator owns one ImageSession; each EstimateAsync call clones the decoded image
 * on a pool thread, resizes it, applies the output quality and encodes it to count the bytes.
 * Disposing the estimator disposes the session, after which Clone throws.
 */
using System.IO;
using ImageMagick;

namespace NordeTra
{
    internal sealed record ToolOutcome(string Path, long Before, long After, bool Skipped, string Note = null);

    internal sealed record Rendered(byte[] Data, string Ext, string Suffix, bool Skipped, string Note = null);

    // One decode shared by every clone taken from the session. Serialised so concurrent estimates can
    // share the same session.
    internal sealed class ImageSession : IDisposable
    {
        private readonly string path;
        private MagickImage img;
        private bool disposed;
        private readonly object gate = new();
        public ImageSession(string p) => path = p;
        public MagickImage Clone()
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException(nameof(ImageSession));
                // The first Clone decodes and auto-orients once; later calls only copy the cached
                // image, so every clone is already upright before resizing.
                if (img == null) { var opened = MagickHelper.OpenImage(path); opened.AutoOrient(); img = opened; }
                return (MagickImage)img.Clone();
            }
        }
        public void Dispose() { lock (gate) { disposed = true; img?.Dispose(); img = null; } }
    }

    // Encodes the real result at a target pixel size for truthful size estimates.
    internal sealed class ResizeEstimator : IDisposable
    {
        private readonly ImageSession session;
        private readonly string outExt;
        public ResizeEstimator(string path) { session = new(path); outExt = ImageTools.OutExt(path); }
        public Task<long> EstimateAsync(int w, int h) => Task.Run<long>(() =>
        {
            using var img = session.Clone();
            // Aspect ratio is ignored, so the requested size is exact: a 1000x500 image asked for
            // 200x200 becomes 200x200, stretched.
            img.Resize(new MagickGeometry((uint)w, (uint)h) { IgnoreAspectRatio = true });
            ImageTools.ApplyQuality(img, outExt);
            // Only the encoded length is kept as the estimate; the bytes themselves are discarded.
            return ImageTools.BytesOf(img, outExt).Length;
        });

        public void Dispose() => session.Dispose();
    }
}

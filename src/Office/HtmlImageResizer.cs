/*
 * Rewrites signature HTML so that each img whose src is an absolute http or https URI carries the
 * image itself as a base64 data URI. Tags are found with regular expressions, and images are
 * fetched with the shared HttpClient. When the tag's width or height is smaller than the picture,
 * the image is redrawn at that size before encoding. Images that fail to download or decode stay
 * linked, while cancellation by the caller still throws.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    /// <summary>
    /// Inlines the linked images of a signature's HTML as data URIs, scaled down to the size the
    /// img tag shows them at.
    /// </summary>
    internal sealed class HtmlImageResizer
    {
        private const string Class = nameof(HtmlImageResizer);
        /// <summary>
        /// The match ends at the first '&gt;', so a '&gt;' inside an attribute value ends the tag
        /// early.
        /// </summary>
        private static readonly Regex ImgRegex = new Regex(@"<img\b[^>]*>", RegexOptions.IgnoreCase);
        /// <summary>
        /// The lookbehind keeps attributes such as data-src from matching. The value may be
        /// double-quoted, single-quoted or bare, and group v holds it without quotes.
        /// </summary>
        private static readonly Regex SrcRegex = new Regex(@"(?<![-\w])src\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s>]+))", RegexOptions.IgnoreCase);
        /// <summary>
        /// Only leading digits are read, so a zero or missing value counts as absent, and
        /// width="50%" reads as 50.
        /// </summary>
        private static readonly Regex WidthRegex = new Regex(@"(?<![-\w])width\s*=\s*[""']?(?<v>[1-9]\d*)", RegexOptions.IgnoreCase);
        private static readonly Regex HeightRegex = new Regex(@"(?<![-\w])height\s*=\s*[""']?(?<v>[1-9]\d*)", RegexOptions.IgnoreCase);

        private readonly HttpClient _httpClient;

        public HtmlImageResizer(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// Gives back <paramref name="html"/> with each http(s) img source replaced by a data URI.
        /// An image that cannot be downloaded or read stays linked.
        /// </summary>
        public async Task<string> ResizeImagesAsync(string html, CancellationToken cancel)
        {
            var result = new StringBuilder();
            // This marks how far the html has been appended to the result; text between replaced
            // sources is copied verbatim.
            var copied = 0;
            foreach (Match img in ImgRegex.Matches(html))
            {
                // Only the first src attribute of a tag is used.
                var src = SrcRegex.Match(img.Value).Groups["v"];
                // Sources in HTML escape their ampersands.
                if (!src.Success || !Uri.TryCreate(WebUtility.HtmlDecode(src.Value), UriKind.Absolute, out var uri)
                    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    continue;
                }

                var dataUri = await GetDataUriAsync(uri, GetSize(WidthRegex, img.Value), GetSize(HeightRegex, img.Value), cancel).ConfigureAwait(false);
                if (dataUri == null)
                {
                    continue;
                }

                // The src group's index is relative to the tag text, so adding the tag's index
                // gives its place in the html. Only the value is replaced, so any quotes around it
                // stay.
                var start = img.Index + src.Index;
                result.Append(html, copied, start - copied).Append(dataUri);
                copied = start + src.Length;
            }

            // Appends the rest after the last replacement; with no replacement this is a copy of
            // the input.
            return result.Append(html, copied, html.Length - copied).ToString();
        }

        private static int? GetSize(Regex regex, string img)
        {
            var match = regex.Match(img);
            return match.Success ? int.Parse(match.Groups["v"].Value) : (int?)null;
        }

        /// <summary>
        /// The size to draw at: the attributes' size, the missing one keeping the aspect ratio,
        /// but never larger than the image.
        /// </summary>
        private static Size GetScaledSize(Size image, int? width, int? height)
        {
            // With neither attribute the image keeps its own size, which later skips re-encoding.
            if (width == null && height == null)
            {
                return image;
            }

            // For example, a 400x200 image with only height 50 gives width 400*50/200 = 100, so
            // 100x50; the integer division rounds down.
            var scaledWidth = width ?? image.Width * height.Value / image.Height;
            var scaledHeight = height ?? image.Height * width.Value / image.Width;
            // Each side is capped at the image's and raised to at least 1. Width 800 alone on a
            // 400x200 image gives 800x400, then 400x200, so the original bytes are kept.
            return new Size(Math.Max(1, Math.Min(scaledWidth, image.Width)), Math.Max(1, Math.Min(scaledHeight, image.Height)));
        }

        private async Task<string> GetDataUriAsync(Uri uri, int? width, int? height, CancellationToken cancel)
        {
            const string ThisMethod = nameof(GetDataUriAsync);
            // Only the exceptions named in the filter become null; any other failure, including
            // cancellation through the caller's token, propagates out of ResizeImagesAsync.
            try
            {
                byte[] bytes;
                using (var response = await _httpClient.GetAsync(uri, cancel).ConfigureAwait(false))
                {
                    // A non-success status throws HttpRequestException, which the filter turns
                    // into a linked image.
                    response.EnsureSuccessStatusCode();
                    bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                }

                using (var stream = new MemoryStream(bytes))
                using (var image = Image.FromStream(stream))
                {
                    var size = GetScaledSize(image.Size, width, height);
                    Trace.WriteLine(new { Class, Method = ThisMethod, uri, image.Size, size });
                    if (size == image.Size)
                    {
                        // At the same size, the downloaded bytes are embedded unchanged under the
                        // MIME type of the decoder that matches their format.
                        var mimeType = ImageCodecInfo.GetImageDecoders().First(c => c.FormatID == image.RawFormat.Guid).MimeType;
                        return "data:" + mimeType + ";base64," + Convert.ToBase64String(bytes);
                    }

                    // Photos stay JPEG; anything else becomes PNG, which keeps transparency.
                    var isJpeg = image.RawFormat.Equals(ImageFormat.Jpeg);
                    // A new Bitmap is 32-bit ARGB, so the PNG output keeps the source's
                    // transparency.
                    using (var scaled = new Bitmap(size.Width, size.Height))
                    using (var scaledStream = new MemoryStream())
                    {
                        using (var graphics = Graphics.FromImage(scaled))
                        {
                            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            graphics.DrawImage(image, 0, 0, size.Width, size.Height);
                        }

                        // Saving without encoder parameters uses the JPEG encoder's default
                        // quality.
                        scaled.Save(scaledStream, isJpeg ? ImageFormat.Jpeg : ImageFormat.Png);
                        return (isJpeg ? "data:image/jpeg;base64," : "data:image/png;base64,") + Convert.ToBase64String(scaledStream.ToArray());
                    }
                }
            }
            // A timeout of the client cancels without the caller's token; Image.FromStream
            // rejects what is no image with ArgumentException.
            catch (Exception ex) when (ex is HttpRequestException || ex is ArgumentException || (ex is TaskCanceledException && !cancel.IsCancellationRequested))
            {
                Trace.WriteLine(new { Class, Method = ThisMethod, Text = "image stays linked", uri, ex = ex.Message });
                return null;
            }
        }
    }
}

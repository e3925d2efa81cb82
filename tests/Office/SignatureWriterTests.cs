/*
 * Drives SignatureWriter and HtmlImageResizer against the sandbox's signatures folder and a static
 * in-memory handler that serves one 40x20 PNG. The tests follow a pass's order,
 * ClearSignaturesAsync then WriteSignaturesAsync, and the cleanup's order, where a second writer
 * clears, reports a backup and restores. They check the written .htm, .txt and .rtf files, the
 * attached and resized images, and which files survive a restore.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Download;
using Melmeto.CloudSignatureUpdateAgent.Office;
using Xunit;

namespace Melmeto.CloudSignatureUpdateAgent.Tests.Office
{
    public sealed class SignatureWriterTests
    {
        /// <summary>
        /// This single PNG is the served linked image and also the content of every test
        /// attachment.
        /// </summary>
        private static readonly byte[] Png = MakePng();

        /// <summary>Serves a 40x20 PNG at /logo.png, a web page at /page and 404 elsewhere.</summary>
        private static readonly ServingHandler Handler = new ServingHandler((request, body) =>
            request.RequestUri.AbsolutePath == "/logo.png" ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Png) }
            : request.RequestUri.AbsolutePath == "/page" ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html></html>") }
            : new HttpResponseMessage(HttpStatusCode.NotFound));

        private static byte[] MakePng()
        {
            using (var bitmap = new Bitmap(40, 20))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>Built as App.GetSignatureWriter builds it.</summary>
        private static ISignatureWriter NewWriter() =>
            new SignatureWriter(new FileSystem.FileSystem(), new OutlookRegistryEditor(new Registry.Registry()), new HtmlImageResizer(new HttpClient(Handler)));

        /// <summary>
        /// The one signature, "Contoso Ann", carries an inline PNG attachment with content id
        /// logo@x, which cid:logo@x in a body refers to.
        /// </summary>
        private static ProfileAddress Downloaded(bool readOnly, params RenderedBody[] bodies) => new ProfileAddress(new MailAddress("ann@contoso.com"), "Outlook", false)
        {
            Status = AddressStatus.DownloadedFromServer,
            Signatures = new[]
            {
                new RenderedSignature(Guid.NewGuid(), "Contoso Ann", bodies, new[] { new RenderedAttachment(Png, "image/png", "logo@x", "logo.png", true) }, readOnly),
            },
        };

        /// <summary>
        /// Reads the first PNG data URI in the HTML and decodes its pixel size.
        /// </summary>
        private static Size DataUriImageSize(string html)
        {
            var base64 = Regex.Match(html, "data:image/png;base64,([\\w+/=]+)").Groups[1].Value;
            using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String(base64))))
            {
                return image.Size;
            }
        }

        [Fact]
        public async Task PassWritesTheSignaturesAndCleanupLeavesOnlyTheUsersOwn()
        {
            using (var sandbox = new OutlookSandbox())
            {
                var own = Path.Combine(sandbox.SignaturesFolder, "Mine.htm");
                File.WriteAllText(own, "mine");
                var writer = NewWriter();

                // As SignatureUpdater runs a pass.
                await writer.ClearSignaturesAsync(false, CancellationToken.None);
                // The bodies arrive out of order. The last one has three images: a cid reference,
                // a linked PNG with width 10 and an &amp; in its query, and a link that returns
                // 404.
                await writer.WriteSignaturesAsync(Downloaded(false,
                    new RenderedBody("<p>bottom</p>", "text/html", BodyPosition.Bottom),
                    new RenderedBody("Ann", "text/plain", BodyPosition.Top),
                    new RenderedBody("<p>top<img src=\"cid:logo@x\"><img width=\"10\" src=\"https://cdn.test/logo.png?a=1&amp;b=2\"><img src='https://cdn.test/gone.png'></p>", "text/html; charset=utf-8", BodyPosition.Top)), CancellationToken.None);

                var htmBytes = File.ReadAllBytes(Path.Combine(sandbox.SignaturesFolder, "Contoso Ann.htm"));
                // The .htm file begins with the UTF-8 byte order mark, which is skipped before
                // decoding.
                Assert.Equal(Encoding.UTF8.GetPreamble(), htmBytes.Take(3));
                var html = Encoding.UTF8.GetString(htmBytes, 3, htmBytes.Length - 3);
                // Top bodies come before Bottom ones even when the Top body is given later.
                Assert.True(html.IndexOf("top") < html.IndexOf("bottom"));
                // The cid reference is rewritten to a relative path in the "Contoso Ann_files"
                // folder, with the space escaped as %20, and the attachment is stored there.
                Assert.Contains("<img src=\"Contoso%20Ann_files/logo.png\">", html);
                Assert.Equal(Png, File.ReadAllBytes(Path.Combine(sandbox.SignaturesFolder, "Contoso Ann_files", "logo.png")));
                // The linked 40x20 PNG with width 10 is embedded as a data URI scaled to 10x5,
                // keeping its aspect ratio.
                Assert.Equal(new Size(10, 5), DataUriImageSize(html));
                // The &amp; entity is decoded before fetching, so the request query holds a plain
                // &.
                Assert.Contains(Handler.Requests, r => r.Item1.RequestUri.Query == "?a=1&b=2");
                // The image that returned 404 keeps its original link and quoting.
                Assert.Contains("src='https://cdn.test/gone.png'", html);
                // The plain-text body is written as UTF-16 with a byte order mark.
                Assert.Equal(Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("Ann")), File.ReadAllBytes(Path.Combine(sandbox.SignaturesFolder, "Contoso Ann.txt")));
                // No RTF body was given, so no .rtf file is written.
                Assert.False(File.Exists(Path.Combine(sandbox.SignaturesFolder, "Contoso Ann.rtf")));

                // As App.Cleanup runs, with a writer of its own.
                File.Delete(own);
                // Mine.htm was deleted before this writer clears, so its return after Restore can
                // only come from the backup taken by the pass's earlier clear.
                var cleanup = NewWriter();
                await cleanup.ClearSignaturesAsync(false, CancellationToken.None);
                Assert.True(cleanup.IsBackedUp);
                cleanup.Restore();

                // Only the user's file remains; the agent's .htm, .txt and _files folder are gone.
                Assert.Equal(new[] { own }, Directory.GetFileSystemEntries(sandbox.SignaturesFolder));
                Assert.Equal("mine", File.ReadAllText(own));
                // Restore consumes the backup.
                Assert.False(cleanup.IsBackedUp);
            }
        }

        [Fact]
        public async Task RemovingExistingSignaturesRemovesTheUsersOwnAndReadOnlyOnes()
        {
            using (var sandbox = new OutlookSandbox())
            {
                var own = Path.Combine(sandbox.SignaturesFolder, "Mine_files", "a.png");
                Directory.CreateDirectory(Path.GetDirectoryName(own));
                File.WriteAllBytes(own, Png);
                var writer = NewWriter();
                // A read-only signature writes its RTF body, typed application/rtf, to a .rtf file
                // marked read-only.
                await writer.WriteSignaturesAsync(Downloaded(true, new RenderedBody("{\\rtf1 Ann}", "application/rtf", BodyPosition.Top)), CancellationToken.None);
                var rtf = Path.Combine(sandbox.SignaturesFolder, "Contoso Ann.rtf");
                Assert.True(new FileInfo(rtf).IsReadOnly);

                // A second write replaces the read-only file, and a text/rtf body also produces
                // .rtf.
                await writer.WriteSignaturesAsync(Downloaded(true, new RenderedBody("{\\rtf1 Bob}", "text/rtf", BodyPosition.Top)), CancellationToken.None);
                Assert.Equal("{\\rtf1 Bob}", File.ReadAllText(rtf));

                // Passing true clears the user's own files as well as the agent's read-only ones.
                await writer.ClearSignaturesAsync(true, CancellationToken.None);
                Assert.Empty(Directory.GetFileSystemEntries(sandbox.SignaturesFolder));

                writer.Restore();
                Assert.Equal(Png, File.ReadAllBytes(own));
                // Restore brings back the user's image but not the agent's RTF file.
                Assert.False(File.Exists(rtf));
            }
        }

        /// <summary>
        /// A width alone or a height alone scales the 40x20 image proportionally to 10x5. Both
        /// attributes together are used as given, so 20x4 drops the aspect ratio. 80x80 is larger
        /// than the image, so it stays 40x20 and is not enlarged. A CSS max-width is ignored. The
        /// src is unquoted in every row.
        /// </summary>
        [Theory]
        [InlineData("width=\"10\"", 10, 5)]
        [InlineData("height='5'", 10, 5)]
        [InlineData("width=20 height=4", 20, 4)]
        [InlineData("width=\"80\" height=\"80\"", 40, 20)]
        [InlineData("style=\"max-width:10px\"", 40, 20)]
        public async Task LinkedImageIsScaledDownToItsAttributes(string attributes, int width, int height)
        {
            var html = await new HtmlImageResizer(new HttpClient(Handler)).ResizeImagesAsync("<img " + attributes + " src=https://cdn.test/logo.png>", CancellationToken.None);

            Assert.Equal(new Size(width, height), DataUriImageSize(html));
        }

        [Fact]
        public async Task ImageThatIsNoImageStaysLinked()
        {
            // The /page URL returns HTML, which cannot be decoded as an image, so the markup must
            // come back unchanged.
            const string Html = "<img src=\"https://cdn.test/page\" width=\"10\">";

            Assert.Equal(Html, await new HtmlImageResizer(new HttpClient(Handler)).ResizeImagesAsync(Html, CancellationToken.None));
        }
    }
}

/*
 * The tests render PelremexPDFViewer through bunit, with loose JSInterop, getTotalPages fixed at 3
 * and an HttpClient that answers every request with the test bytes. They then drive the viewer
 * through clicks, keys, script callbacks and parent re-renders. Most tests go through
 * RenderViewer, which sets the source, records OnPageChange, OnScaleChange and OnDegChange into
 * the lists, and waits for the full-screen listener registration so that later events run at once.
 * Assertions read the rendered markup and the recorded JS invocations, and LastCall gives the
 * arguments of the newest call to an identifier.
 */
using Bunit;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Pelremex.Component.PDFViewer.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
namespace Pelremex.Component.PDFViewer.Tests
{
    /// <summary>
    /// Renders the viewer as a host does, with bunit's JSInterop standing in for the script: it answers
    /// getTotalPages with 3 and records every call.
    /// </summary>
    public class PelremexPDFViewerTests : BunitContext
    {
        /// <summary>
        /// Passed to the viewer as PdfBytes and also served as the HTTP body, so both download
        /// tests can compare against the same Base64 text.
        /// </summary>
        private static readonly byte[] PdfBytes = { 37, 80, 68, 70, 45, 49, 46, 52 };
        /// <summary>
        /// The three lists record the callback values in order; xunit builds a new instance for
        /// each test, so every test starts with them empty.
        /// </summary>
        private readonly List<int> pages = new List<int>();
        private readonly List<float> scales = new List<float>();
        private readonly List<int> degs = new List<int>();

        public PelremexPDFViewerTests()
        {
            // In loose mode, calls with no setup return defaults instead of throwing, so only the
            // calls the tests read need setups.
            JSInterop.Mode = JSRuntimeMode.Loose;
            // Whatever the arguments, the document has 3 pages, which is why views show three
            // canvases and page 3 is the last.
            JSInterop.Setup<int>("getTotalPages", _ => true).SetResult(3);
            // The viewer's injected HttpClient reads from ServeBytes whatever the URL; the base
            // address lets relative paths such as "a.pdf" resolve.
            Services.AddSingleton(new HttpClient(new ServeBytes()) { BaseAddress = new Uri("http://localhost/") });
        }

        /// <summary>
        /// Serves the test's bytes for any URL, as the host's HttpClient serves the PDF.
        /// </summary>
        private class ServeBytes : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // With no status code set, the response keeps its default OK status, so the viewer
                // gets the bytes as a successful download.
                return Task.FromResult(new HttpResponseMessage { Content = new ByteArrayContent(PdfBytes) });
            }
        }

        /// <summary>
        /// Renders a viewer of PdfBytes, or of url when one is given, with the callbacks recorded, and
        /// waits until its first render's work, which ends by registering the full-screen listener, is done.
        /// A click dispatched while that work still runs would only be queued behind it.
        /// </summary>
        private IRenderedComponent<PelremexPDFViewer> RenderViewer(Action<ComponentParameterCollectionBuilder<PelremexPDFViewer>> parameters = null, string url = null)
        {
            // Counted before rendering, because some tests render several viewers in one context,
            // so the wait must see one registration more than this count.
            var registered = JSInterop.Invocations["registerFullScreenListener"].Count;
            var cut = Render<PelremexPDFViewer>(p =>
            {
                // A URL and bytes are never both set: when url is given, PdfBytes stays null.
                p.Add(v => v.PdfBytes, url == null ? PdfBytes : null)
                    .Add(v => v.PdfUrlOrPath, url)
                    .Add(v => v.OnPageChange, page => pages.Add(page))
                    .Add(v => v.OnScaleChange, scale => scales.Add(scale))
                    .Add(v => v.OnDegChange, deg => degs.Add(deg));
                // Runs after the recorded callbacks are added, so each test only adds the
                // parameters it changes.
                parameters?.Invoke(p);
            });
            // No render follows that call, so it is polled for rather than waited for with WaitForAssertion.
            Assert.True(SpinWait.SpinUntil(() => JSInterop.Invocations["registerFullScreenListener"].Count > registered, TimeSpan.FromSeconds(5)));
            // An empty dispatch, waited for, returns only after work already queued on the
            // renderer's dispatcher has run.
            cut.InvokeAsync(() => { }).Wait();
            return cut;
        }

        /// <summary>
        /// Reads the value attribute rendered for the page input, which is the viewer's current
        /// page.
        /// </summary>
        private static string PageInput(IRenderedComponent<PelremexPDFViewer> cut) => cut.Find("input.pelremex-pdf-viewer-page-now").GetAttribute("value");

        /// <summary>
        /// Last throws when the identifier was never invoked, so a missing call fails the test
        /// here.
        /// </summary>
        private object[] LastCall(string identifier) => JSInterop.Invocations[identifier].Last().Arguments.ToArray();

        /// <summary>
        /// Keys are sent to the container, where the viewer handles navigation keys.
        /// </summary>
        private void Key(IRenderedComponent<PelremexPDFViewer> cut, string key) => cut.Find(".pelremex-pdf-viewer-container").KeyDown(new KeyboardEventArgs { Key = key });

        [Fact]
        public void ViewsPdfFromBytes()
        {
            var cut = RenderViewer();

            Assert.Equal(3, cut.FindAll("canvas").Count);
            Assert.Equal("1", PageInput(cut));
            Assert.Equal("3", cut.Find(".pelremex-pdf-viewer-total-page").TextContent.Trim());
            var load = JSInterop.VerifyInvoke("showPdfByBase64");
            Assert.Equal(PdfBytes, load.Arguments[0]);
            // "AD1" is the signature sent when the test sets none.
            Assert.Equal("AD1", load.Arguments[1]);
        }

        [Fact]
        public void ViewsPdfFromUrl()
        {
            // A given Signature replaces the default and travels with the URL.
            var cut = RenderViewer(p => p.Add(v => v.Signature, "AD2"), "docs/a.pdf");

            Assert.Equal(3, cut.FindAll("canvas").Count);
            Assert.Equal(new object[] { "docs/a.pdf", "AD2" }, LastCall("showPdfByURLOrPath"));
            JSInterop.VerifyNotInvoke("showPdfByBase64");
        }

        [Fact]
        public void OpensAtStartPage()
        {
            // Page 2 shows in the input, the second canvas is scrolled into view and one page
            // event is raised.
            var cut = RenderViewer(p => p.Add(v => v.StartPage, 2));

            Assert.Equal("2", PageInput(cut));
            Assert.Equal("#" + cut.FindAll("canvas")[1].Id, LastCall("scrollToElementWithinParent")[0]);
            Assert.Equal(new[] { 2 }, pages);
        }

        [Fact]
        public void StartPageOutOfRangeOpensFirstPageWithoutEvent()
        {
            // Page 8 lies beyond the 3 pages, so the viewer stays on page 1 with no event and no
            // scroll.
            var cut = RenderViewer(p => p.Add(v => v.StartPage, 8));

            Assert.Equal("1", PageInput(cut));
            Assert.Empty(pages);
            JSInterop.VerifyNotInvoke("scrollToElementWithinParent");
        }

        [Fact]
        public async Task NavigatesPages()
        {
            var cut = RenderViewer(p => p.Add(v => v.StylePDFViewer, StylePDFViewer.Traditional));

            cut.Find(".pelremex-down-open").Click();
            cut.Find(".pelremex-down-open").Click();
            cut.Find(".pelremex-up-open").Click();
            var input = cut.Find("input.pelremex-pdf-viewer-page-now");
            input.Input("3");
            input.KeyUp(new KeyboardEventArgs { Key = "3" });
            Key(cut, "ArrowLeft");
            Key(cut, "Home");
            Key(cut, "ArrowRight");
            Key(cut, "Enter");
            Key(cut, "End");
            await cut.InvokeAsync(() => cut.Instance.GoToPageAsync(1));

            // Traced: down, down give 2 and 3; up gives 2; typing 3 gives 3; ArrowLeft 2, Home 1,
            // ArrowRight 2, Enter 3; End on page 3 still reports 3; GoToPageAsync(1) gives 1.
            Assert.Equal(new[] { 2, 3, 2, 3, 2, 1, 2, 3, 3, 1 }, pages);
            Assert.Equal("1", PageInput(cut));
            Assert.Equal("#" + cut.FindAll("canvas")[0].Id, LastCall("scrollToElementWithinParent")[0]);
        }

        [Fact]
        public void TypedPageStaysInInput()
        {
            var cut = RenderViewer();
            var input = cut.Find("input.pelremex-pdf-viewer-page-now");

            // Page 9 does not exist, so the input falls back to 1, and the list below shows that
            // this keyup still reports page 1.
            input.Input("9");
            input.KeyUp(new KeyboardEventArgs { Key = "9" });
            Assert.Equal("1", PageInput(cut));
            input.Input("2");
            input.KeyUp(new KeyboardEventArgs { Key = "2" });
            // Enter reaches no handler: the input stops its keydown from bubbling to the viewer.
            Assert.Throws<MissingEventHandlerException>(() => input.KeyDown(new KeyboardEventArgs { Key = "Enter" }));
            // This keyup adds no event: the list ends at 2, which the "2" keyup already reported.
            input.KeyUp(new KeyboardEventArgs { Key = "Enter" });

            Assert.Equal("2", PageInput(cut));
            Assert.Equal(new[] { 1, 2 }, pages);
        }

        [Fact]
        public async Task CurrentPageFollowsScroll()
        {
            var cut = RenderViewer();
            // The third argument of initializeIntersectionObserver is the reference the script
            // calls back through.
            var observer = (DotNetObjectReference<InvokePageHelper>)LastCall("initializeIntersectionObserver")[2];

            // Stands in for the script reporting page 3; on the last page the arrow keys scroll by
            // 100 pixels up or down.
            await cut.InvokeAsync(() => observer.Value.UpdatePageNow(3));
            Assert.Equal("3", PageInput(cut));
            Key(cut, "ArrowDown");
            Assert.Equal(100, LastCall("scrollToElementToPixels")[1]);
            Key(cut, "ArrowUp");
            Assert.Equal(-100, LastCall("scrollToElementToPixels")[1]);
        }

        [Fact]
        public void Zooms()
        {
            var cut = RenderViewer();

            cut.Find(".pelremex-minus-1").Click();
            cut.Find(".pelremex-divide").Click();
            cut.Find(".pelremex-plus-1").Click();

            // From the default 1.5, minus gives 1.25, divide returns to 1.5 and plus gives 1.75,
            // in steps of 0.25.
            Assert.Equal(new[] { 1.25f, 1.5f, 1.75f }, scales);
            Assert.Equal(1.75f, LastCall("renderAllPages")[0]);
        }

        [Theory]
        [InlineData(0.5f, ".pelremex-minus-1", 0.25f)]
        [InlineData(9.75f, ".pelremex-plus-1", 10f)]
        [InlineData(0.3f, ".pelremex-minus-1", null)]
        public void ZoomStaysWithinBounds(float scale, string icon, float? expected)
        {
            // Cases: 0.5 minus reaches the lower bound 0.25 and 9.75 plus reaches the upper bound
            // 10, each marking its icon "dishable"; 0.3 minus would go below 0.25, so nothing
            // changes and the icon stays unmarked.
            var cut = RenderViewer(p => p.Add(v => v.Scale, scale));
            var draws = JSInterop.Invocations["renderAllPages"].Count;

            cut.Find(icon).Click();

            Assert.Equal(expected.HasValue ? new[] { expected.Value } : new float[0], scales);
            // Each accepted change redraws all pages once, and a refused change redraws nothing.
            Assert.Equal(draws + scales.Count, JSInterop.Invocations["renderAllPages"].Count);
            Assert.Equal(expected.HasValue, cut.Find(icon).ClassList.Contains("dishable"));
        }

        [Theory]
        [InlineData(0, new[] { -90, 0, 90 })]
        [InlineData(270, new[] { 180, 270, 0 })]
        [InlineData(-270, new[] { 0, 90, 180 })]
        public void RotatesWithinRange(int deg, int[] expected)
        {
            // Steps of 90 wrap at a full turn: 270 gives 180, 270, then 0; -270 counter-clockwise
            // gives 0, then 90 and 180.
            var cut = RenderViewer(p => p.Add(v => v.Deg, deg));

            cut.Find(".pelremex-ccw").Click();
            cut.Find(".pelremex-cw-1").Click();
            cut.Find(".pelremex-cw-1").Click();

            Assert.Equal(expected, degs);
            // The newest redraw carries the final angle as its second argument.
            Assert.Equal(expected[2], LastCall("renderAllPages")[1]);
        }

        [Fact]
        public void InvalidInitialScaleAndDegAreCorrected()
        {
            // Scale 20 lies above the bound of 10 and 45 is not a step of 90, so the first draw
            // uses 1.5 and 0.
            RenderViewer(p => p.Add(v => v.Scale, 20f).Add(v => v.Deg, 45));

            Assert.Equal(1.5f, LastCall("renderAllPages")[0]);
            Assert.Equal(0, LastCall("renderAllPages")[1]);
        }

        [Fact]
        public void EmptySignatureLoadsNothing()
        {
            // Rendered without RenderViewer, since this test waits for no listener; with an empty
            // signature no load is started and no canvas appears.
            var cut = Render<PelremexPDFViewer>(p => p.Add(v => v.PdfBytes, PdfBytes).Add(v => v.Signature, ""));

            JSInterop.VerifyNotInvoke("showPdfByBase64");
            Assert.Empty(cut.FindAll("canvas"));
        }

        [Fact]
        public void DownloadsBytesUnderDateName()
        {
            var cut = RenderViewer();
            // The file name uses the year, month and day without zero padding.
            var now = DateTime.Now;

            cut.Find(".pelremex-download-1").Click();

            Assert.Equal(new object[] { $"DOC ({now.Year}-{now.Month}-{now.Day}).pdf", Convert.ToBase64String(PdfBytes) }, LastCall("saveAsFileDoc"));
        }

        [Fact]
        public void DownloadsUrlThroughHttpClientUnderGivenName()
        {
            // The URL source is fetched through the HttpClient, which returns the same bytes, and
            // ".pdf" is added to the given name.
            var cut = RenderViewer(p => p.Add(v => v.DocumentNameToDownload, "report"), "a.pdf");

            cut.Find(".pelremex-download-1").Click();

            Assert.Equal(new object[] { "report.pdf", Convert.ToBase64String(PdfBytes) }, LastCall("saveAsFileDoc"));
        }

        [Fact]
        public async Task EntersAndLeavesFullScreen()
        {
            var cut = RenderViewer();
            var container = cut.Find(".pelremex-pdf-viewer-container").Id;

            // The selector sent to the script is the container id with "#" in front.
            cut.Find(".pelremex-resize-full").Click();
            Assert.Equal("#" + container, LastCall("fullScreenPDF")[0]);
            // Stands in for the script's full-screen event, which switches the icon to
            // resize-normal.
            await cut.InvokeAsync(() => cut.Instance.OnFullScreenChanged(true));
            // Once isElementFullScreen answers true, clicking resize-normal calls
            // exitFullScreenPDF, and the full icon returns before any event arrives.
            JSInterop.Setup<bool>("isElementFullScreen", _ => true).SetResult(true);
            cut.Find(".pelremex-resize-normal").Click();
            JSInterop.VerifyInvoke("exitFullScreenPDF");
            Assert.Single(cut.FindAll(".pelremex-resize-full"));
            // A new event turns the icon back, so the viewer follows the state the script reports.
            await cut.InvokeAsync(() => cut.Instance.OnFullScreenChanged(true));
            Assert.Single(cut.FindAll(".pelremex-resize-normal"));
            Assert.Equal(container, LastCall("registerFullScreenListener")[0]);
        }

        [Fact]
        public void PresentsOnePageAtATime()
        {
            IRenderedComponent<PelremexPDFViewer> cut = null;
            var canvasAtDraw = new List<string>();
            // Records which canvas the page holds when renderPage looks its id up.
            JSInterop.SetupVoid(invocation =>
            {
                if (invocation.Identifier == "renderPage" && cut != null)
                {
                    canvasAtDraw.Add(cut.Find("canvas").Id);
                }
                return false;
            });
            cut = RenderViewer(p => p.Add(v => v.PresentationMode, true));

            // The single canvas carries its page number as its class.
            Assert.Equal("1", cut.Find("canvas").ClassName);
            Assert.Empty(cut.FindAll(".pelremex-left-open-1.only"));
            cut.Find(".pelremex-right-open-1").Click();
            // Drawing the next page finishes asynchronously, so the test waits for the call.
            cut.WaitForAssertion(() => Assert.Equal(2, LastCall("renderPage")[1]));

            var canvas = cut.Find("canvas");
            Assert.Equal("2", canvas.ClassName);
            // Arguments are canvas id, page, scale, degree and signature, with the defaults 1.5, 0
            // and "AD1".
            Assert.Equal(new object[] { canvas.Id, 2, 1.5f, 0, "AD1" }, LastCall("renderPage"));
            // One draw happened, and the canvas already carried page 2's id when it was looked up,
            // so the markup is rendered before the draw.
            Assert.Equal(new[] { canvas.Id }, canvasAtDraw);
            Assert.Single(cut.FindAll(".pelremex-left-open-1.only"));
        }

        [Fact]
        public void ShowsChosenOptionBar()
        {
            var traditional = RenderViewer(p => p.Add(v => v.StylePDFViewer, StylePDFViewer.Traditional).Add(v => v.Outline, true));
            Assert.Single(traditional.FindAll(".pelremex-pdf-viewer-options"));
            Assert.Contains("apdfvc-outline", traditional.Find(".pelremex-pdf-viewer-container").ClassName);

            // Set up before the modern viewer renders, so its bar measures 44 pixels and the
            // body's height is 100% minus 44px.
            JSInterop.Setup<int>("getHeightBySelectorPDF", _ => true).SetResult(44);
            var modern = RenderViewer();
            Assert.Empty(modern.FindAll(".pelremex-pdf-viewer-options"));
            // The measured selector finds the element holding the centred group.
            Assert.Single(modern.Find((string)LastCall("getHeightBySelectorPDF")[0]).QuerySelectorAll(".apdf-viewer-center-cont"));
            Assert.Equal("height:calc(100% - 44px);", modern.Find(".pelremex-pdf-viewer-body").GetAttribute("style"));
            Assert.DoesNotContain("apdfvc-outline", modern.Find(".pelremex-pdf-viewer-container").ClassName);
        }

        [Theory]
        [InlineData(nameof(PelremexPDFViewer.EnablePagination), ".pelremex-pdf-viewer-page-now")]
        [InlineData(nameof(PelremexPDFViewer.EnableZoom), ".pelremex-plus-1")]
        [InlineData(nameof(PelremexPDFViewer.EnableRotation), ".pelremex-cw-1")]
        [InlineData(nameof(PelremexPDFViewer.EnableDownload), ".pelremex-download-1")]
        [InlineData(nameof(PelremexPDFViewer.EnableFullScreen), ".pelremex-resize-full")]
        public void EnableSwitchLeavesOutItsControls(string enable, string control)
        {
            // Builds v => v.Property from the name in InlineData, because Add needs a property
            // selector rather than a string.
            var viewer = Expression.Parameter(typeof(PelremexPDFViewer));
            var parameter = Expression.Lambda<Func<PelremexPDFViewer, bool>>(Expression.Property(viewer, enable), viewer);
            foreach (var style in new[] { StylePDFViewer.Modern, StylePDFViewer.Traditional })
            {
                var cut = RenderViewer(p => p.Add(v => v.StylePDFViewer, style).Add(parameter, false));
                Assert.Empty(cut.FindAll(control));
                // Other icons still render, so the missing control is not caused by an empty bar.
                Assert.NotEmpty(cut.FindAll("i"));
            }
        }

        [Fact]
        public void LoaderShowsIconLoadOrLoadFragment()
        {
            // With no result set, this call stays pending, so loading never ends and the loader
            // stays visible.
            JSInterop.SetupVoid("showPdfByBase64");

            var standard = Render<PelremexPDFViewer>(p => p.Add(v => v.PdfBytes, PdfBytes).Add(v => v.IconLoad, "my-spinner"));
            Assert.Single(standard.FindAll(".cont-load .aui-pdfv-loader.my-spinner"));

            var custom = Render<PelremexPDFViewer>(p => p.Add(v => v.PdfBytes, PdfBytes).Add(v => v.Load, "<b class=\"mine\"></b>"));
            Assert.Single(custom.FindAll(".cont-load b.mine"));
            // A Load fragment replaces the standard loader entirely.
            Assert.Empty(custom.FindAll(".aui-pdfv-loader"));
        }

        [Fact]
        public void FollowsParentChanges()
        {
            var cut = RenderViewer();

            // Parent changes redraw with the new scale and degree; the empty lists below show they
            // raise no callbacks.
            cut.Render(p => p.Add(v => v.Scale, 2f).Add(v => v.Deg, 90));
            Assert.Equal(new object[] { 2f, 90 }, LastCall("renderAllPages").Take(2));
            var other = new byte[] { 37, 80, 68, 70 };
            // New bytes from the parent start a new load.
            cut.Render(p => p.Add(v => v.PdfBytes, other));
            cut.WaitForAssertion(() => Assert.Equal(other, LastCall("showPdfByBase64")[0]));

            Assert.Empty(scales);
            Assert.Empty(degs);
        }

        [Fact]
        public async Task DisposingUnregistersFullScreenListener()
        {
            RenderViewer();

            // Disposing the rendered viewer tells the script to drop its full-screen listener.
            await DisposeComponentsAsync();

            JSInterop.VerifyInvoke("unregisterFullScreenListener");
        }
    }
}

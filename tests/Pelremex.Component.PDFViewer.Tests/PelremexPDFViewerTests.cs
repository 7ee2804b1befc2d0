using Bunit;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using System.Net.Http;
using Xunit;
namespace Pelremex.Component.PDFViewer.Tests
{
    public class PelremexPDFViewerTests : BunitContext
    {
        private static readonly byte[] PdfBytes = { 37, 80, 68, 70, 45, 49, 46, 52 };

        public PelremexPDFViewerTests()
        {
            JSInterop.Mode = JSRuntimeMode.Loose;
            JSInterop.Setup<int>("getTotalPages", _ => true).SetResult(3);
            Services.AddSingleton(new HttpClient());
        }

        [Fact]
        public void ViewsPdfFromBytes()
        {
            var cut = Render<PelremexPDFViewer>(p => p.Add(v => v.PdfBytes, PdfBytes));

            cut.WaitForAssertion(() => Assert.Equal(3, cut.FindAll("canvas").Count));
            Assert.Equal("1", cut.Find("input.pelremex-pdf-viewer-page-now").GetAttribute("value"));
            Assert.Equal("3", cut.Find(".pelremex-pdf-viewer-total-page").TextContent.Trim());
            var load = JSInterop.VerifyInvoke("showPdfByBase64");
            Assert.Equal(PdfBytes, load.Arguments[0]);
            Assert.Equal("AD1", load.Arguments[1]);
        }
    }
}

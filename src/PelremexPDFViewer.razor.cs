using Pelremex.Component.PDFViewer.Helper;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
namespace Pelremex.Component.PDFViewer
{
    /// <summary>
    /// Provides a PDF viewer component for Blazor, based on PDF.js.
    /// 
    /// This component manages PDF rendering, page navigation, zoom, rotation, and full-screen behavior
    /// within a Blazor application. It integrates with JavaScript interop to leverage PDF.js for
    /// document rendering.
    /// </summary>
    public class PelremexPDFViewer : ComponentBase, IAsyncDisposable
    {
        [Parameter] public RenderFragment Load { get; set; }
        [Parameter] public string Signature { get; set; } = "AD1";
        [Parameter] public StylePDFViewer StylePDFViewer { get; set; } = StylePDFViewer.Modern;
        [Parameter] public bool Outline { get; set; } = false;
        [Parameter] public int StartPage { get; set; } = 1;
        [Parameter] public byte[]? PdfBytes { get; set; }
        [Parameter] public string PdfUrlOrPath { get; set; }
        [Parameter] public float Scale { get; set; } = 1.5f;
        [Parameter] public bool PresentationMode { get; set; } = false;
        [Parameter] public int Deg { get; set; } = 0;
        [Parameter] public string IconLoad { get; set; } = "pelremex-spin5";
        [Parameter] public string DocumentNameToDownload { get; set; }
        [Parameter] public bool EnablePagination { get; set; } = true;
        [Parameter] public bool EnableRotation { get; set; } = true;
        [Parameter] public bool EnableZoom { get; set; } = true;
        [Parameter] public bool EnableDownload { get; set; } = true;
        [Parameter] public bool EnableFullScreen { get; set; } = true;
        [Parameter] public EventCallback<int> OnPageChange { get; set; }
        [Parameter] public EventCallback<float> OnScaleChange { get; set; }
        [Parameter] public EventCallback<int> OnDegChange { get; set; }
        [Inject] private HttpClient _http { get; set; }
        [Inject] private IJSRuntime JSRuntime { get; set; }
        private bool load = true;
        private string heightBody = "100%";
        private float originScale = 1.5f;
        private string canvaBaseID = "acid";
        private string id = Guid.NewGuid().ToString("N");
        private string containerId = string.Empty;
        private string optionsId = string.Empty;
        private string bodyId = string.Empty;
        private string canvasContainerId = string.Empty;
        private string containerSelector = string.Empty;
        private string optionsSelector = string.Empty;
        private string bodySelector = string.Empty;
        private string canvasSelector = string.Empty;
        /// <summary>
        /// pageNow and totalPages stay 0 until a document reports its pages.
        /// </summary>
        private int pageNow = 0;
        private int totalPages = 0;
        //-------------------------------------------------------------------
        // referencias
        private ElementReference bodyRef;
        private ElementReference containerRef;
        private InvokePageHelper invokePageHelper;
        private DotNetObjectReference<PelremexPDFViewer> fullScreenRef;
        private DotNetObjectReference<InvokePageHelper> observerRef;
        private int? inputPageNow;
        private bool isFullScreen = false;
        //---------------------------------------------------------
        // Variables para el control de parámetros que se dispara Refresh
        // Detecta cambios de fuente, start page o modo de presentación
        private string? lastSourceSignature;
        // Detecta cambios en la escala después de un Refresh
        private float lastScale;
        // Detecta cambios en la rotación después de un Refresh
        private int lastDeg;
        // Evita recargar el mismo origen del pdf si no cambió
        // sin este control Blazor dispara OnParametersSetAsync cada vez que cambian parametros y ataca las url del pdf.
        private string lastSourceKey;
        private byte[]? lastPdfBytesRef;
        private int lastPdfBytesLength;
        private string lastPdfBytesHash;
        //---------------------------------------------------------

        /// <summary>
        /// Initializes the component by generating unique identifiers and selectors for elements.
        /// </summary>
        protected override void OnInitialized()
        {
            // Generation of unique IDs for each PDF viewer instance
            containerId = $"apdfvc{id}";
            optionsId = $"apdfvo{id}";
            bodyId = $"apdfvb{id}";
            canvasContainerId = $"apdfvic{id}";
            // Creation of CSS selectors for use in JavaScript
            containerSelector = $"#{containerId}";
            optionsSelector = $"#{optionsId}";
            bodySelector = $"#{bodyId}";
            // This matches every page canvas in the canvas container. renderAllPages and the
            // intersection observer both rely on it.
            canvasSelector = $"#{canvasContainerId} canvas";
        }

        /// <summary>
        /// It is invoked after the component has been rendered. It initializes the viewer on the first render.
        /// </summary>
        /// <param name="firstRender">Indicates whether it is the first time the component was rendered.</param>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // This helper must exist before RefreshAsync, because HandleScroll wraps it in the
                // reference handed to the intersection observer. It was built with
                // UpdatePageNowValue.
                invokePageHelper = new InvokePageHelper(UpdatePageNowValue);
                await RefreshAsync();
                await RegisterFullScreenListenerAsync();
            }
        }

        /// <summary>
        /// Detecta cambios en parametros del componente como principales directiva de control de scale, deg y fuente del archivo.
        /// NOTA: aqui se controla todas las dependencias externas de control del componente.
        /// Cuando el path del archivo cambia se debe close todo el estado del viewer y volver a cargar el pdf con la nueva fuente.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            var currentSourceSignature = BuildSourceSignature();
            var sourceChanged = !string.Equals(lastSourceSignature, currentSourceSignature, StringComparison.Ordinal);
            // On the first call lastSourceSignature is null, so this branch always runs once. The
            // comparison is ordinal, so any change in Signature, source key, StartPage or
            // PresentationMode counts as a new source.
            if (sourceChanged)
            {
                lastSourceSignature = currentSourceSignature;
                // Espera a que el primer render termine.
                // Luego recarga todo igual que si llamaras Refresh().
                if (bodyRef.Context != null)
                {
                    await RefreshAsync();
                }
                // The Scale and Deg comparison below is skipped after a source change.
                // RefreshAsync already copies the current Scale and Deg into lastScale and
                // lastDeg, so nothing is left to redraw here.
                return;
            }
            // Detectar cambios en Scale o Deg después del primer render.
            // Este bloque es para integraciones externas que cambian Scale o Deg
            // desde otro layer o capa.
            if (bodyRef.Context != null && totalPages > 0)
            {
                var changedScale = Scale != lastScale;
                var changedDeg = Deg != lastDeg;
                if (changedScale || changedDeg)
                {
                    lastScale = Scale;
                    lastDeg = Deg;
                    // Scale and Deg set by the parent are redrawn here without raising
                    // OnScaleChange or OnDegChange. Those callbacks fire only from the component's
                    // own zoom and rotation actions.
                    await RenderAllPages();
                }
            }
        }

        private string BuildSourceSignature()
        {
            var sourceKey = BuildSourceKey();
            return $"{Signature}|{sourceKey}|{StartPage}|{PresentationMode}";
        }

        private string BuildSourceKey()
        {
            if (PdfBytes != null && PdfBytes.Length > 0)
                return $"bytes:{GetPdfBytesHash()}";
            if (!string.IsNullOrEmpty(PdfUrlOrPath))
                return $"url:{Signature}|{PdfUrlOrPath}";
            return "none";
        }

        private string GetPdfBytesHash()
        {
            if (PdfBytes == null || PdfBytes.Length == 0)
                return "null";
            // Reutiliza el hash si en Blazor se pasan las mismas referencias.
            if (!ReferenceEquals(PdfBytes, lastPdfBytesRef) || PdfBytes.Length != lastPdfBytesLength || string.IsNullOrEmpty(lastPdfBytesHash))
            {
                using var sha256 = SHA256.Create();
                // Convert.ToHexString turns the 32-byte SHA-256 digest into a 64-character
                // uppercase hex string.
                var hash = sha256.ComputeHash(PdfBytes);
                lastPdfBytesRef = PdfBytes;
                lastPdfBytesLength = PdfBytes.Length;
                lastPdfBytesHash = Convert.ToHexString(hash);
            }
            return lastPdfBytesHash;
        }

        /// <summary>
        /// Updates the current page number input and navigates to the specified page in the PDF viewer when page navigation
        /// is enabled.
        /// </summary>
        /// <remarks>This method only updates the page and initiates navigation if page navigation is
        /// enabled and the new value has changed. No action is taken if navigation is disabled or the new value is the same
        /// as the current page.</remarks>
        /// <returns>A task that represents the asynchronous operation of updating the page number and navigating to the page.</returns>
        private async Task UpdatePageNow()
        {
            // An empty input binds to null, and nothing happens then.
            if (EnablePagination && inputPageNow.HasValue && inputPageNow != pageNow)
            {
                // When the typed number is outside 1..totalPages, the input is reset to the
                // current page. That page is then rendered and scrolled to again.
                if (inputPageNow >= 1 && inputPageNow <= totalPages)
                {
                    UpdatePageNowValue(inputPageNow.Value);
                }
                else
                {
                    UpdatePageNowValue(pageNow);
                }
                await GoToPage(pageNow);
            }
        }

        /// <summary>
        /// Calcula la nueva rotación válida aplicando un delta a la rotación actual del PDF.
        /// El resultado siempre queda normalizado al rango visual esperado de PDF.js:
        /// múltiplos de 90 grados y mayores a -360 grados.
        /// </summary>
        /// <param name="currentDeg">Rotación actual del PDF en grados.</param>
        /// <param name="delta">Cantidad de grados a sumar o restar.</param>
        /// <returns>La rotación normalizada.</returns>
        private static int NormalizeDeg(int currentDeg, int delta)
        {
            var newDeg = currentDeg + delta;
            // The result always lies within -270..270. For example, 270 + 90 = 360 becomes 0, and
            // -270 - 90 = -360 becomes 0. 180 + 90 stays at 270.
            while (newDeg > 270)
            {
                newDeg -= 360;
            }
            while (newDeg < -270)
            {
                newDeg += 360;
            }
            return newDeg;
        }

        /// <summary>
        /// Rota el PDF visible y todos los canvases cacheados aplicando un delta en grados.
        /// La rotación se normaliza antes de redibujar para evitar valores negativos incorrectos.
        /// -90 + 90 = 0,
        /// 0 + 90 = 90,
        /// 90 - 180 = -90,
        /// -90 + 360 = 270.
        /// </summary>
        /// <param name="degs">Grados a incrementar o decrementar. Use 90 o -90.</param>
        private async Task Rotate(int degs)
        {
            if (!EnableRotation)
            {
                return;
            }
            // Deg is a parameter. The parent sees the new value only through OnDegChange.
            Deg = NormalizeDeg(Deg, degs);
            await RunWithLoaderAsync(async () =>
            {
                await RenderAllPages();
                await OnDegChange.InvokeAsync(Deg);
            });
        }

        /// <summary>
        /// Restablece el nivel de zoom actual al valor original y aplica el cambio visualmente.
        /// </summary>
        /// <returns>Un objeto Task que representa la operación asíncrona de restablecimiento del zoom.</returns>
        private async Task ResetZoom()
        {
            if (!EnableZoom)
            {
                return;
            }
            Scale = originScale;
            // Zoom(0) reuses the range check, the loader, the redraw and OnScaleChange for the
            // restored scale.
            await Zoom(0);
        }
        /// <summary>
        /// Ajusta el nivel de zoom del visor de PDF según el incremento especificado, dentro de los límites permitidos.
        /// </summary>
        /// <remarks>El zoom solo se aplica si está habilitado y si el nuevo valor está dentro del rango
        /// válido. Si el zoom está deshabilitado o el ajuste supera los límites, no se realiza ningún cambio.</remarks>
        /// <param name="increment">Valor a sumar o restar al nivel de zoom actual. Debe ser un número positivo o negativo para incrementar o
        /// reducir el zoom respectivamente.</param>
        /// <returns>Una tarea que representa la operación asíncrona de aplicar el zoom.</returns>
        private async Task Zoom(float increment)
        {
            if (!EnableZoom)
            {
                return;
            }
            var calculatedScale = Scale + increment;
            // Both bounds are inclusive. With steps of 0.25 from 1.5, the zoom reaches 0.25 after
            // five steps down and 10 after thirty-four steps up. A step that would leave the range
            // is ignored without any redraw.
            if (calculatedScale < 0.25f || calculatedScale > 10)
            {
                return;
            }
            await RunWithLoaderAsync(async () =>
            {
                // Scale is set inside the loader action, so the loader is already visible when the
                // redraw starts.
                Scale = calculatedScale;
                await RenderAllPages();
                await OnScaleChange.InvokeAsync(Scale);
            });
        }
        /// <summary>
        /// Navigates to the next or previous page based on the specified direction asynchronously.
        /// </summary>
        /// <param name="position">The direction to navigate. A positive value moves to the next page; a negative value moves to the previous
        /// page.</param>
        /// <returns>A task that represents the asynchronous navigation operation.</returns>
        private Task NextBackPage(int position)
        {
            return ChangePage(position);
        }
        /// <summary>
        /// Moves to a different page relative to the current page in the paginated view.
        /// </summary>
        /// <param name="position">The number of pages to move forward (positive value) or backward (negative value) from the current page.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        private async Task ChangePage(int position)
        {
            if (!EnablePagination)
            {
                return;
            }
            var newPage = pageNow + position;
            await GoToPage(newPage);
        }
        /// <summary>
        /// Navigates to the specified page number within the document, updating the display accordingly.
        /// </summary>
        /// <remarks>If the specified page number is out of the valid range (less than 1 or greater than
        /// the total number of pages), no navigation occurs.</remarks>
        /// <param name="newPage">The target page number to navigate to. Must be between 1 and the total number of pages, inclusive.</param>
        /// <param name="firstRender">true to indicate that this is the initial render and all pages should be rendered; otherwise, false to
        /// update the current page display.</param>
        /// <returns>A task that represents the asynchronous navigation operation.</returns>
        private async Task GoToPage(int newPage, bool firstRender = false)
        {
            // With totalPages at 0, before a document is loaded, every page number is rejected.
            if (newPage < 1 || newPage > totalPages)
                return;
            await RunWithLoaderAsync(async () =>
            {
                UpdatePageNowValue(newPage);
                // Presentation mode draws only the canvas of the current page. Other modes scroll
                // to the canvas of the page inside the body.
                if (PresentationMode)
                {
                    await RenderPresentationMode();
                }
                else
                {
                    if (firstRender)
                    {
                        await RenderAllPages();
                        // Evita que el render inicial del pdf ocurra en la misma vuelta del motor de eventos de la interfaz.
                        // Evita una race condition cuando la carga de páginas se resuelve demasiado rápido.
                        await Task.Delay(1);
                    }
                    // El scroll inicial no se hace si el start es en la página #1
                    // Se evita otro render innecesario al estar en el top de la página.
                    if (!firstRender || newPage != 1)
                    {
                        await ScrollToPage(pageNow);
                    }
                }
                // Tampoco se actualiza el Page en caso del Start page sea la #1 
                // Se evita que se dispare el evento cuando el component carga por primera vez.
                if (!firstRender || newPage != 1)
                {
                    await OnPageChange.InvokeAsync(newPage);
                }
            });
        }

        /// <summary>
        /// This must match the canvas ids built in BuildRenderTree. Page 3 gives "#acid3" followed
        /// by the 32-character id.
        /// </summary>
        private string GetCanvasSelector(int page) => $"#{canvaBaseID}{page}{id}";
        /// <summary>
        /// Desplaza verticalmente la vista de la página hasta la ubicación del contenedor de página que corresponde al identificador especificado.
        /// </summary>
        /// <param name="pageScroll">El identificador de la página a desplazar. Debe ser un valor mayor o igual que 0.</param>
        /// <returns>A task that represents the asynchronous scroll operation.</returns>
        private async Task ScrollToPage(int pageScroll)
        {
            await JSRuntime.InvokeVoidAsync("scrollToElementWithinParent", GetCanvasSelector(pageScroll), bodySelector);
        }
        /// <summary>
        /// Toggles the application between full screen and normal screen modes asynchronously.
        /// </summary>
        /// <remarks>If full screen mode is enabled, this method checks the current screen state and
        /// either enters or exits full screen mode accordingly. The method has no effect if the EnableFullScreen property
        /// is false.</remarks>
        /// <returns>A task that represents the asynchronous full screen toggle operation.</returns>
        private async Task FullScreen()
        {
            if (!EnableFullScreen)
                return;
            // The current full-screen state is read from the browser rather than from
            // isFullScreen. Leaving full screen with the browser's own controls therefore does not
            // make the button toggle the wrong way.
            var fullScreen = await GetIsFullScreenAsync();
            if (fullScreen)
                await JSRuntime.InvokeVoidAsync("exitFullScreenPDF");
            else
                await JSRuntime.InvokeVoidAsync("fullScreenPDF", containerSelector);
            // OnFullScreenChanged may also report this change from the JS listener. Its equality
            // check skips a second render when both agree.
            isFullScreen = !isFullScreen;
        }

        /// <summary>
        /// Determines whether the application is currently in full-screen mode.
        /// </summary>
        /// <returns>A task that represents the asynchronous operation. The task result is <see langword="true"/> if the
        /// application is in full-screen mode; otherwise, <see langword="false"/>.</returns>
        private async Task<bool> IsFullScreen()
        {
            return await JSRuntime.InvokeAsync<bool>("isFullScreenBySelector", containerSelector);
        }


        /// <summary>
        /// Initiates an asynchronous download of the PDF document as a file.
        /// </summary>
        /// <remarks>The method determines the file source from either the document byte array or the
        /// specified URL or path. If neither is provided, the method returns without initiating a download. The saved
        /// file will have a name based on the current date if no document name is specified.</remarks>
        /// <returns>A task that represents the asynchronous operation of saving the PDF document.</returns>
        private async Task SavePdfDoc()
        {
            if (!EnableDownload)
                return;
            byte[] documentFile = null;
            // Bytes are preferred. A URL is downloaded again through the injected HttpClient on
            // every click.
            if (PdfBytes != null && PdfBytes.Length > 0)
            {
                documentFile = PdfBytes;
            }
            else if (!string.IsNullOrEmpty(PdfUrlOrPath))
            {
                documentFile = await _http.GetByteArrayAsync(PdfUrlOrPath);
            }
            if (documentFile != null && documentFile.Length > 0)
            {
                var dateNow = DateTime.Now;
                // The default name uses the current local year, month and day without zero
                // padding. ".pdf" is always appended, so "report.pdf" is saved as
                // "report.pdf.pdf".
                var nameDownload = string.IsNullOrEmpty(DocumentNameToDownload) ? $"DOC ({dateNow.Year}-{dateNow.Month}-{dateNow.Day})" : DocumentNameToDownload;
                // The file content is passed to JS as a Base64 string.
                await JSRuntime.InvokeVoidAsync("saveAsFileDoc", nameDownload + ".pdf", Convert.ToBase64String(documentFile));
            }
        }
        /// <summary>
        /// Desplaza verticalmente el contenido del elemento DOM de JavaScript correspondiente por la cantidad de píxeles especificada.
        /// Se utiliza para mover el scroll con las flechas arriba o abajo del teclado.
        /// NO mueve la vista entre páginas.
        /// </summary>
        /// <param name="pixels">El número de píxeles que se desea desplazar el scroll verticalmente. Use un valor positivo para desplazarse hacia
        /// abajo o un valor negativo para hacia arriba.</param>
        /// <returns>Una tarea que representa la operación asíncrona de desplazamiento del scroll.</returns>
        private async Task ScrollToPixels(int pixels = 10)
        {
            await JSRuntime.InvokeVoidAsync("scrollToElementToPixels", bodySelector, pixels);
        }
        /// <summary>
        /// Renders the current page of the document in presentation mode, updating the visual output to reflect the
        /// latest content.
        /// </summary>
        /// <remarks>This method should be called whenever the presentation content needs to be
        /// refreshed, such as after navigating to a different page.</remarks>
        /// <returns>A task that represents the asynchronous render operation.</returns>
        private async Task RenderPresentationMode()
        {
            // Inside an event handler the render that gives the canvas the new page's id waits for
            // the first yield, so it reaches the browser before renderPage looks the canvas up.
            await Task.Yield();
            await RenderPage($"{canvaBaseID}{pageNow}{id}", pageNow);
            StateHasChanged();
        }
        /// <summary>
        /// Renders all pages of the document asynchronously.
        /// </summary>
        /// <remarks>This method should be called when all document pages need to be re-rendered, such as
        /// after changes to the document content or rendering settings. The operation is performed asynchronously and may
        /// not complete before the method returns.</remarks>
        /// <returns>A task that represents the asynchronous render operation.</returns>
        private async Task RenderAllPages()
        {
            await JSRuntime.InvokeVoidAsync("renderAllPages", Scale, Deg, canvasSelector, Signature);
            await CenterHorizontalScroll();
        }
        /// <summary>
        /// Centers the horizontal scroll position of the primary document body to optimize visibility of its content.
        /// </summary>
        /// <remarks>This method is typically used to ensure that the main content area is horizontally
        /// centered in the viewport, improving the user's reading experience after loading or resizing the document. The
        /// operation is asynchronous and does not block the calling thread.</remarks>
        /// <returns>A task that represents the asynchronous centering operation.</returns>
        private async Task CenterHorizontalScroll()
        {
            await JSRuntime.InvokeVoidAsync("centerHorizontalScroll", bodySelector);
        }
        /// <summary>
        /// Renders the specified content in the canvas element identified by the given selector at the specified zoom and
        /// rotation levels.
        /// </summary>
        /// <param name="canvasId">The CSS selector or ID of the canvas element where the content will be rendered. Cannot be null or empty.</param>
        /// <param name="number">The numeric identifier for the content to be rendered. Must correspond to valid content in the application.</param>
        /// <returns>A task that represents the asynchronous rendering operation.</returns>
        private async Task RenderPage(string canvasId, int number)
        {
            await JSRuntime.InvokeVoidAsync("renderPage", canvasId, number, Scale, Deg, Signature);
        }
        /// <summary>
        /// Loads the PDF document from <see cref="PdfBytes"/> or, if no bytes are given, from <see cref="PdfUrlOrPath"/>
        /// and displays it within the viewer. Nothing is reloaded when the source has not changed.
        /// </summary>
        /// <returns>A task that represents the asynchronous load operation.</returns>
        private async Task LoadPdf()
        {
            var sourceKey = BuildSourceKey();
            // Evita recargar el mismo origen si no cambió
            if (string.Equals(lastSourceKey, sourceKey, StringComparison.Ordinal))
                return;

            lastSourceKey = sourceKey;
            if (PdfBytes != null && PdfBytes.Length > 0)
                await JSRuntime.InvokeVoidAsync("showPdfByBase64", PdfBytes, Signature);
            else if (!string.IsNullOrEmpty(PdfUrlOrPath))
                await JSRuntime.InvokeVoidAsync("showPdfByURLOrPath", PdfUrlOrPath, Signature);
        }
        /// <summary>
        /// Asynchronously retrieves the total number of pages from the JavaScript context and updates the UI state.
        /// </summary>
        /// <remarks>If the total number of pages is greater than zero after retrieval, the current
        /// page number is updated to 1. Otherwise, the current page number is set to 0.</remarks>
        private async Task GetTotalPageJS()
        {
            // This must run after LoadPdf. The current page is reset to 1, or to 0 when the
            // document reports no pages.
            totalPages = await JSRuntime.InvokeAsync<int>("getTotalPages", Signature);
            var newPageValue = totalPages > 0 ? 1 : 0;
            UpdatePageNowValue(newPageValue);
            StateHasChanged();
        }

        private void UpdatePageNowValue(int newValue)
        {
            pageNow = newValue;
            inputPageNow = newValue;
            StateHasChanged();
        }
        /// <summary>
        /// Renders the viewer layout, adjusting the body height to account for visible UI controls.
        /// </summary>
        /// <remarks>If any of the viewer features such as pagination, zoom, full screen, download, or
        /// rotation are enabled, the method calculates the remaining vertical space for the viewer body based on the
        /// current options region height and triggers a UI update. If none of these features are enabled, no action is
        /// performed.</remarks>
        /// <returns>A task that represents the asynchronous operation.</returns>
        private async Task RenderViewerLayout()
        {
            var enableOptions = EnablePagination || EnableZoom || EnableFullScreen || EnableDownload || EnableRotation;
            if (enableOptions)
            {
                // The body takes the space left under the option bar. For example, a 48 px bar
                // gives "calc(100% - 48px)". This needs the bar to be rendered already, which
                // holds because RefreshAsync first runs after the first render.
                var sizeOption = await JSRuntime.InvokeAsync<int>("getHeightBySelectorPDF", optionsSelector);
                heightBody = $"calc(100% - {sizeOption}px)";
                StateHasChanged();
            }
        }

        private async Task HandleScroll()
        {
            // The previous reference is disposed before a new one is created, so repeated
            // refreshes do not keep older .NET object references alive.
            observerRef?.Dispose();
            observerRef = DotNetObjectReference.Create(invokePageHelper);
            await JSRuntime.InvokeVoidAsync("initializeIntersectionObserver", bodyRef, canvasSelector, observerRef);
        }

        private async Task RegisterFullScreenListenerAsync()
        {
            // The previous reference is disposed first for the same reason as in HandleScroll,
            // because this can run more than once.
            fullScreenRef?.Dispose();
            fullScreenRef = DotNetObjectReference.Create(this);
            await JSRuntime.InvokeVoidAsync(
                "registerFullScreenListener",
                containerId,
                fullScreenRef);
        }

        private async Task<bool> GetIsFullScreenAsync()
        {
            return await JSRuntime.InvokeAsync<bool>(
                "isElementFullScreen",
                containerId);
        }

        /// <summary>
        /// This is called from JS through fullScreenRef. It only re-renders when the reported state
        /// differs from the stored one.
        /// </summary>
        [JSInvokable]
        public Task OnFullScreenChanged(bool isFullScreenNow)
        {
            if (isFullScreen == isFullScreenNow)
                return Task.CompletedTask;
            isFullScreen = isFullScreenNow;
            StateHasChanged();
            return Task.CompletedTask;
        }
        /// <summary>
        /// Reacciona al estado del Loader la cual indica que esta en progreso un cambio del componente como rotaciones, zoom, etc.
        /// </summary>
        private async Task RunWithLoaderAsync(Func<Task> action)
        {
            load = true;
            StateHasChanged();
            try
            {
                // The finally block clears the loader even when the action throws. A nested call
                // clears it as soon as the inner action finishes.
                await action();
            }
            finally
            {
                load = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Capture events from keyboards 
        /// </summary>
        private async Task HandleKeyDown(KeyboardEventArgs e)
        {
            switch (e.Key)
            {
                case "ArrowUp":
                    await ScrollToPixels(-100);
                    break;
                case "ArrowDown":
                    await ScrollToPixels(100);
                    break;
                case "ArrowLeft":
                    await ChangePage(-1);
                    break;
                case "ArrowRight":
                // Enter advances one page, the same as ArrowRight.
                case "Enter":
                    await ChangePage(1);
                    break;
                case "Home":
                    // Home and End call GoToPage directly instead of ChangePage.
                    await GoToPage(1);
                    break;
                case "End":
                    await GoToPage(totalPages);
                    break;
            }
        }
        /// <summary>
        /// Refreshes the viewer to reload the PDF document and update the display.
        /// </summary>
        /// <remarks>Call this method to force the viewer to reload and render the PDF content, which may
        /// be necessary after changes to the document source or configuration. This method does not return control
        /// until the refresh operation is complete.</remarks>
        /// <returns>A task that represents the asynchronous refresh operation.</returns>
        public async Task RefreshAsync()
        {
            if (!string.IsNullOrEmpty(Signature))
            {
                // valida initial scale
                if (Scale >= 0.25 && Scale <= 10)
                    originScale = Scale;
                else
                {
                    Scale = 1.5f;
                    originScale = 1.5f;
                    Console.Error.WriteLine("Incorrect Scale only Scales (>= 0.25 and <= 10) are supported.");
                }
                // valida initial Rotation
                if (Deg != 0 && Deg != 90 && Deg != 180 && Deg != 270 && Deg != -90 && Deg != -180 && Deg != -270)
                {
                    Deg = 0;
                    Console.Error.WriteLine("Incorrect Deg only Degs (-270, -180, -90, 0, 90, 180, 270) are supported.");
                }
                //  Sincroniza el estado monitoreado con el estado real del componente.
                //  si esto no esta sincronizado el cambio de página 
                //  o cuando se llama a Refresh() manualmente se pone en usa parelela 
                //  la versión sin actulizar del componente y la nueva actualizacion.
                //  Esto duplica el componente en memoria y evita cambio en las animaciones de páginación.
                lastScale = Scale;
                lastDeg = Deg;
                load = true;
                StateHasChanged();
                // The order matters. The layout is measured first, then the PDF is loaded, and
                // only then is the page count read. GoToPage rejects every page while totalPages
                // is 0, and HandleScroll needs the page canvases, which are rendered only once
                // totalPages > 0.
                await RenderViewerLayout();
                await LoadPdf();
                await GetTotalPageJS();
                try
                {
                    // Deja el foco sobre el contenedor principal del viewer desde que se carga el PDF
                    await containerRef.FocusAsync();
                }
                catch
                {
                    // Ignora el error si el contenedor principal del viewer todavía no está listo para recibir foco.
                }
                // A StartPage outside 2..totalPages falls back to page 1. For example, StartPage 8
                // on a 5-page document opens page 1.
                var pageNowSelected = StartPage > 1 && StartPage <= totalPages ? StartPage : 1;
                // Passing firstRender = true makes the non-presentation path render every page. It
                // also suppresses the scroll and OnPageChange when the start page is 1.
                await GoToPage(pageNowSelected, true);
                await HandleScroll();
                load = false;
                StateHasChanged();
            }
            else
            {
                Console.Error.WriteLine("The Component Signature parameter is required.");
            }
        }

        public async Task GoToPageAsync(int newPage)
        {
            await GoToPage(newPage);
        }

        public int GetCurrentPage()
        {
            return pageNow;
        }

        public int GetTotalPage()
        {
            return totalPages;
        }

        public float GetCurrentScale()
        {
            return Scale;
        }

        public float GetCurrentDeg()
        {
            return Deg;
        }

        public async ValueTask DisposeAsync()
        {
            // The JS listener may no longer be reachable, for example after the circuit has gone.
            // The references are disposed either way.
            try
            {
                await JSRuntime.InvokeVoidAsync("unregisterFullScreenListener");
            }
            catch
            {
                // Ignora el Dispose si el script JS ya no está disponible.
            }
            observerRef?.Dispose();
            observerRef = null;
            fullScreenRef?.Dispose();
            fullScreenRef = null;
        }

        /// <summary>
        /// Builds the viewer markup: loader, option bar (traditional or modern style) and the canvases of the pages.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", containerId);
            builder.AddAttribute(2, "class", "pelremex-pdf-viewer-container " + (Outline ? "apdfvc-outline" : null));
            // tabindex 0 makes the container focusable, so it can receive the key events handled
            // by HandleKeyDown and the focus set in RefreshAsync.
            builder.AddAttribute(3, "tabindex", "0");
            builder.AddAttribute(4, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
            builder.AddElementReferenceCapture(5, value => containerRef = value);

            if (load)
            {
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "cont-load");
                if (Load != null)
                {
                    builder.AddContent(8, Load);
                }
                else
                {
                    builder.AddMarkupContent(9, $"<div class=\"aui-pdfv-loader-container\"><div class=\"aui-pdfv-loader {IconLoad}\"></div></div>");
                }
                builder.CloseElement();
            }

            if (EnablePagination || EnableZoom || EnableFullScreen || EnableDownload || EnableRotation)
            {
                if (StylePDFViewer == StylePDFViewer.Traditional)
                {
                    // Each option bar opens its own region, so its inner sequence numbers can
                    // restart at 0 without clashing with this method.
                    BuildTraditionalOptions(builder, 10);
                }
                else
                {
                    BuildModernOptions(builder, 11);
                }
            }

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "id", bodyId);
            builder.AddAttribute(14, "class", "pelremex-pdf-viewer-body");
            builder.AddAttribute(15, "style", "height:" + heightBody + ";");
            builder.AddElementReferenceCapture(16, value => bodyRef = value);
            if (totalPages > 0)
            {
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "id", canvasContainerId);
                builder.AddAttribute(19, "class", "pelremex-pdf-viewer-cont");
                if (PresentationMode)
                {
                    builder.OpenElement(20, "canvas");
                    // In presentation mode the single canvas takes the id of the current page, so
                    // its id changes whenever pageNow changes.
                    builder.AddAttribute(21, "id", $"{canvaBaseID}{pageNow}{id}");
                    builder.AddAttribute(22, "class", pageNow);
                    builder.CloseElement();
                }
                else
                {
                    for (var page = 1; page <= totalPages; page++)
                    {
                        builder.OpenElement(23, "canvas");
                        builder.AddAttribute(24, "id", $"{canvaBaseID}{page}{id}");
                        builder.AddAttribute(25, "class", page);
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Option bar with pagination on the left, zoom in the middle and rotation, download and full screen on the right.
        /// </summary>
        private void BuildTraditionalOptions(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", optionsId);
            builder.AddAttribute(2, "class", "pelremex-pdf-viewer-options");

            if (EnablePagination)
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "fl pelremex-pdf-viewer-option-int-cont");
                BuildIconButton(builder, 5, "pelremex-up-open", "pelremex-up-open dishable", pageNow > 1, () => NextBackPage(-1));
                BuildIconButton(builder, 6, "pelremex-down-open", "pelremex-down-open dishable", pageNow < totalPages, () => NextBackPage(1));
                BuildPageInput(builder, 7);
                builder.OpenElement(8, "span");
                builder.AddAttribute(9, "class", "pelremex-pdf-viewer-total-page");
                builder.AddContent(10, " / ");
                builder.AddContent(11, totalPages);
                builder.CloseElement();
                builder.CloseElement();
            }

            if (EnableZoom)
            {
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "pelremex-pdf-viewer-option-int-cont");
                BuildZoomControls(builder, 14);
                builder.CloseElement();
            }

            if (EnableFullScreen || EnableDownload || EnableRotation)
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "fr pelremex-pdf-viewer-option-int-cont");
                if (EnableRotation)
                {
                    BuildIconButton(builder, 17, "pelremex-ccw", null, true, () => Rotate(-90));
                    builder.AddContent(18, " ");
                    BuildIconButton(builder, 19, "pelremex-cw-1", null, true, () => Rotate(90));
                }
                if (EnableDownload)
                {
                    BuildIconButton(builder, 20, "pelremex-download-1", null, true, SavePdfDoc);
                }
                if (EnableFullScreen)
                {
                    BuildIconButton(builder, 21, isFullScreen ? "pelremex-resize-normal" : "pelremex-resize-full", null, true, FullScreen);
                }
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Option bar with download, a centered navigation and zoom group, full screen, rotation and pagination.
        /// </summary>
        private void BuildModernOptions(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            // The bar carries the options id, so RenderViewerLayout measures its height as it
            // does for the traditional bar.
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "id", optionsId);
            builder.AddAttribute(20, "class", "apdf-viewer-options");

            if (EnableDownload)
            {
                BuildIconButton(builder, 0, "pelremex-download-1 apdfv-sep-only", null, true, SavePdfDoc);
            }

            if (EnableZoom || EnablePagination)
            {
                builder.OpenElement(1, "div");
                builder.AddAttribute(2, "class", "apdf-viewer-center-cont");
                if (EnablePagination)
                {
                    // Presentation mode shows left and right arrows, because pages are replaced
                    // rather than scrolled.
                    var previousIcon = PresentationMode ? "pelremex-left-open-1" : "pelremex-up-open";
                    BuildIconButton(builder, 3, previousIcon + " only", previousIcon + " only-dishable", pageNow > 1, () => NextBackPage(-1));
                }
                if (EnableZoom)
                {
                    builder.OpenElement(4, "div");
                    builder.AddAttribute(5, "class", "apdf-viewer-zoom-cont");
                    BuildZoomControls(builder, 6);
                    builder.CloseElement();
                }
                if (EnablePagination)
                {
                    var nextIcon = PresentationMode ? "pelremex-right-open-1" : "pelremex-down-open";
                    BuildIconButton(builder, 7, nextIcon + " only", nextIcon + " only-dishable", pageNow < totalPages, () => NextBackPage(1));
                }
                builder.CloseElement();
            }

            if (EnableFullScreen)
            {
                BuildIconButton(builder, 8, (isFullScreen ? "pelremex-resize-normal" : "pelremex-resize-full") + " apdfv-sep-only-ri", null, true, FullScreen);
            }

            if (EnableRotation)
            {
                BuildIconButton(builder, 9, "pelremex-ccw apdfv-sep-only-ri rotation-a", null, true, () => Rotate(-90));
                builder.AddContent(10, " ");
                BuildIconButton(builder, 11, "pelremex-cw-1 apdfv-sep-only-ri rotation-b", null, true, () => Rotate(90));
            }

            if (EnablePagination)
            {
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "apdf-viewer-pagination-cont");
                BuildPageInput(builder, 14);
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "pelremex-pdf-viewer-total-page");
                builder.AddContent(17, totalPages);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Zoom out, reset zoom and zoom in icons; each one is shown as disabled when it has no effect.
        /// </summary>
        private void BuildZoomControls(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            // The minus icon is disabled at the 0.25 floor and plus at 10. Reset is enabled only
            // while the zoom differs from originScale.
            BuildIconButton(builder, 0, "pelremex-minus-1", "pelremex-minus-1 dishable", Scale > 0.25, () => Zoom(-0.25f));
            BuildIconButton(builder, 1, "pelremex-divide", "pelremex-divide dishable", Scale != originScale, ResetZoom);
            BuildIconButton(builder, 2, "pelremex-plus-1", "pelremex-plus-1 dishable", Scale < 10f, () => Zoom(0.25f));
            builder.CloseRegion();
        }

        /// <summary>
        /// Input bound to the current page; it can only be edited when the document has more than one page.
        /// </summary>
        private void BuildPageInput(RenderTreeBuilder builder, int sequence)
        {
            var editable = totalPages > 1;
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "input");
            builder.AddAttribute(1, "class", "pelremex-pdf-viewer-page-now");
            if (editable)
            {
                // An editable input binds on every keystroke through oninput, and onkeyup then
                // navigates. A single-page document gets a disabled input instead.
                builder.AddAttribute(2, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, UpdatePageNow));
            }
            else
            {
                builder.AddAttribute(3, "disabled");
            }
            builder.AddAttribute(4, "value", BindConverter.FormatValue(inputPageNow));
            builder.AddAttribute(5, editable ? "oninput" : "onchange", EventCallback.Factory.CreateBinder(this, (int? value) => inputPageNow = value, inputPageNow));
            builder.SetUpdatesAttributeName("value");
            // Keys typed in the input stay in it: Enter must not reach the container's HandleKeyDown.
            builder.AddEventStopPropagationAttribute(6, "onkeydown", true);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Icon that runs the given action when clicked, or an inert icon with the disabled class.
        /// </summary>
        private void BuildIconButton(RenderTreeBuilder builder, int sequence, string enabledClass, string disabledClass, bool enabled, Func<Task> action)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "i");
            // A disabled icon gets no onclick handler, so clicking it does nothing. When the class
            // is null the attribute is left out.
            if (enabled)
            {
                builder.AddAttribute(1, "class", enabledClass);
                builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, action));
            }
            else
            {
                builder.AddAttribute(1, "class", disabledClass);
            }
            builder.CloseElement();
            builder.CloseRegion();
        }
    }
}

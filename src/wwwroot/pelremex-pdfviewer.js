// PDF.js glue for PelremexPDFViewer: every function the component invokes by name through IJSRuntime.
// A classic script: load it with a plain <script> tag before Blazor's own script.
(function () {
    var baseUrl = document.currentScript.src;
    var pdfjsLoad = null;
    // Open documents by the component's Signature.
    var documents = {};
    // Render still running on each canvas.
    var renderTasks = new WeakMap();
    // Intersection observer of each viewer body.
    var observers = new WeakMap();
    // Viewers told of full-screen changes: { containerId, dotNetRef }.
    var fullScreenViewers = [];

    function pdfjs() {
        if (!pdfjsLoad) {
            pdfjsLoad = import(new URL("pdfjs/pdf.min.mjs", baseUrl).href).then(function (lib) {
                lib.GlobalWorkerOptions.workerSrc = new URL("pdfjs/pdf.worker.min.mjs", baseUrl).href;
                return lib;
            });
        }
        return pdfjsLoad;
    }

    async function openDocument(source, signature) {
        var lib = await pdfjs();
        var previous = documents[signature];
        documents[signature] = await lib.getDocument(source).promise;
        if (previous) {
            previous.destroy();
        }
    }

    async function drawPage(canvas, pageNumber, scale, deg, signature) {
        var doc = documents[signature];
        if (!canvas || !doc) {
            return;
        }
        var page = await doc.getPage(pageNumber);
        var running = renderTasks.get(canvas);
        if (running) {
            running.cancel();
        }
        var rotation = (((page.rotate + deg) % 360) + 360) % 360;
        var viewport = page.getViewport({ scale: scale, rotation: rotation });
        canvas.width = Math.floor(viewport.width);
        canvas.height = Math.floor(viewport.height);
        var task = page.render({ canvas: canvas, viewport: viewport });
        renderTasks.set(canvas, task);
        try {
            await task.promise;
        }
        catch (e) {
            if (e.name !== "RenderingCancelledException") {
                throw e;
            }
        }
        finally {
            if (renderTasks.get(canvas) === task) {
                renderTasks.delete(canvas);
            }
        }
    }

    window.showPdfByBase64 = function (bytes, signature) {
        return openDocument({ data: bytes }, signature);
    };

    window.showPdfByURLOrPath = function (url, signature) {
        return openDocument({ url: new URL(url, document.baseURI).href }, signature);
    };

    window.getTotalPages = function (signature) {
        var doc = documents[signature];
        return doc ? doc.numPages : 0;
    };

    window.renderAllPages = function (scale, deg, canvasSelector, signature) {
        var canvases = Array.from(document.querySelectorAll(canvasSelector));
        return Promise.all(canvases.map(function (canvas) {
            return drawPage(canvas, Number(canvas.className), scale, deg, signature);
        }));
    };

    window.renderPage = function (canvasId, pageNumber, scale, deg, signature) {
        return drawPage(document.getElementById(canvasId), pageNumber, scale, deg, signature);
    };

    window.centerHorizontalScroll = function (bodySelector) {
        var body = document.querySelector(bodySelector);
        if (body) {
            body.scrollLeft = (body.scrollWidth - body.clientWidth) / 2;
        }
    };

    window.scrollToElementWithinParent = function (elementSelector, parentSelector) {
        var element = document.querySelector(elementSelector);
        var parent = document.querySelector(parentSelector);
        if (element && parent) {
            parent.scrollTop += element.getBoundingClientRect().top - parent.getBoundingClientRect().top;
        }
    };

    window.scrollToElementToPixels = function (selector, pixels) {
        var element = document.querySelector(selector);
        if (element) {
            element.scrollTop += pixels;
        }
    };

    window.getHeightBySelectorPDF = function (selector) {
        var element = document.querySelector(selector);
        return element ? element.offsetHeight : 0;
    };

    window.initializeIntersectionObserver = function (bodyElement, canvasSelector, dotNetRef) {
        var previous = observers.get(bodyElement);
        if (previous) {
            previous.disconnect();
        }
        var visibleHeights = new Map();
        var reportedPage = 0;
        var observer = new IntersectionObserver(function (entries) {
            entries.forEach(function (entry) {
                visibleHeights.set(entry.target, entry.isIntersecting ? entry.intersectionRect.height : 0);
            });
            var mostVisible = null;
            visibleHeights.forEach(function (height, canvas) {
                if (height > 0 && (!mostVisible || height > visibleHeights.get(mostVisible))) {
                    mostVisible = canvas;
                }
            });
            var page = mostVisible ? Number(mostVisible.className) : 0;
            if (page > 0 && page !== reportedPage) {
                reportedPage = page;
                dotNetRef.invokeMethodAsync("UpdatePageNow", page);
            }
        }, { root: bodyElement, threshold: [0, 0.1, 0.2, 0.3, 0.4, 0.5, 0.6, 0.7, 0.8, 0.9, 1] });
        bodyElement.querySelectorAll(canvasSelector).forEach(function (canvas) {
            observer.observe(canvas);
        });
        observers.set(bodyElement, observer);
    };

    document.addEventListener("fullscreenchange", function () {
        fullScreenViewers.forEach(function (viewer) {
            var container = document.getElementById(viewer.containerId);
            if (container) {
                viewer.dotNetRef.invokeMethodAsync("OnFullScreenChanged", document.fullscreenElement === container);
            }
        });
    });

    window.registerFullScreenListener = function (containerId, dotNetRef) {
        fullScreenViewers.push({ containerId: containerId, dotNetRef: dotNetRef });
    };

    // Called with no arguments when a viewer is disposed: its container leaves the page, and the
    // fullscreenchange handler above calls only viewers whose container is still there.
    window.unregisterFullScreenListener = function () {
        fullScreenViewers = fullScreenViewers.filter(function (viewer) {
            return document.getElementById(viewer.containerId) !== null;
        });
    };

    window.isElementFullScreen = function (containerId) {
        var container = document.getElementById(containerId);
        return container !== null && document.fullscreenElement === container;
    };

    window.fullScreenPDF = function (containerSelector) {
        var container = document.querySelector(containerSelector);
        if (container) {
            container.requestFullscreen();
        }
    };

    window.exitFullScreenPDF = function () {
        if (document.fullscreenElement) {
            document.exitFullscreen();
        }
    };

    window.saveAsFileDoc = function (fileName, base64) {
        var binary = atob(base64);
        var bytes = new Uint8Array(binary.length);
        for (var i = 0; i < binary.length; i++) {
            bytes[i] = binary.charCodeAt(i);
        }
        var link = document.createElement("a");
        link.href = URL.createObjectURL(new Blob([bytes], { type: "application/pdf" }));
        link.download = fileName;
        link.click();
        setTimeout(function () { URL.revokeObjectURL(link.href); }, 0);
    };
})();

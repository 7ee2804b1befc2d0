// Starts the example on a loopback port and drives it in Debian's headless chromium.
import { test, before, after } from "node:test";
import assert from "node:assert/strict";
import { spawn } from "node:child_process";
import { chromium } from "playwright-core";

const url = "http://127.0.0.1:5091/";
let server;
let browser;
let page;

before(async () => {
    server = spawn("dotnet", ["run", "--project", "example", "--no-build", "--urls", url], { stdio: "ignore", detached: true });
    for (let i = 0; i < 120; i++) {
        try {
            if ((await fetch(url)).ok) break;
        } catch { }
        await new Promise(resolve => setTimeout(resolve, 500));
    }
    browser = await chromium.launch({
        executablePath: "/usr/bin/chromium",
        args: ["--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update", "--disable-sync", "--no-first-run"]
    });
    page = await browser.newPage();
    page.setDefaultTimeout(15000);
    await page.goto(url);
});

after(async () => {
    await browser?.close();
    process.kill(-server.pid);
});

// Width and count of the drawn canvases (a canvas PDF.js has not drawn keeps its default 300 px width).
function drawnCanvases(viewer) {
    return viewer.locator("canvas").evaluateAll(canvases => canvases.filter(c => c.width !== 300 && c.height > 0).map(c => c.width));
}

test("the example shows both viewers and the traditional bar works", async () => {
    const viewers = page.locator(".pelremex-pdf-viewer-container");
    await page.waitForFunction(() => Array.from(document.querySelectorAll("canvas")).filter(c => c.width !== 300).length === 6);
    const traditional = viewers.nth(1);
    assert.equal((await drawnCanvases(viewers.nth(0))).length, 3);
    const widths = await drawnCanvases(traditional);
    assert.equal(widths.length, 3);

    await traditional.locator(".pelremex-down-open").click();
    await page.waitForFunction(() => document.querySelectorAll("input.pelremex-pdf-viewer-page-now")[1].value === "2");

    await traditional.locator(".pelremex-plus-1").click();
    await page.waitForFunction(width => document.querySelectorAll(".pelremex-pdf-viewer-container")[1].querySelector("canvas").width > width, widths[0]);

    const download = page.waitForEvent("download");
    await traditional.locator(".pelremex-download-1").click();
    const today = new Date();
    assert.equal((await download).suggestedFilename(), `DOC (${today.getFullYear()}-${today.getMonth() + 1}-${today.getDate()}).pdf`);
});

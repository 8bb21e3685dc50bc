// Opens a page of Resources/Raw in headless Chromium behind a loopback server, with the bridge
// stand-in served as _framework/hybridwebview.js.
import { createServer } from 'node:http';
import { readFile } from 'node:fs/promises';
import { join, extname } from 'node:path';
import { chromium } from 'playwright-core';

const here = new URL('.', import.meta.url).pathname;
const raw = join(here, '../../001_MelreVan/src/Resources/Raw');
const types = { '.html': 'text/html', '.js': 'text/javascript', '.svg': 'image/svg+xml', '.png': 'image/png' };

export async function open(path) {
  const server = createServer(async (req, res) => {
    const url = decodeURIComponent(new URL(req.url, 'http://x').pathname);
    const file = url.endsWith('/_framework/hybridwebview.js') ? join(here, 'hybridwebview.js') : join(raw, url);
    const body = await readFile(file).catch(() => null);
    if (body) res.writeHead(200, { 'content-type': types[extname(file)] || 'application/octet-stream' }).end(body);
    else res.writeHead(404).end();
  });
  await new Promise(r => server.listen(0, '127.0.0.1', r));
  const browser = await chromium.launch({
    executablePath: '/usr/bin/chromium',
    args: ['--headless', '--no-sandbox', '--disable-gpu', '--no-first-run', '--disable-background-networking',
      '--disable-component-update', '--disable-sync'], // playwright gives each launch a fresh profile
  });
  const page = await browser.newPage({ viewport: { width: 1000, height: 700 } });
  const errors = [];
  page.on('pageerror', e => errors.push(e.message));
  await page.goto(`http://127.0.0.1:${server.address().port}/${path}`);
  let seen = 0;
  return {
    page, errors,
    // Delivers a command as the app does.
    cmd: m => page.evaluate(m => dispatchEvent(new CustomEvent('HybridWebViewMessageReceived',
      { detail: { message: JSON.stringify(m) } })), m),
    // The next message of this type that the page sends after the last one taken.
    next: async type => {
      const i = await (await page.waitForFunction(([type, seen]) => {
        const i = window.sent.findIndex((m, i) => i >= seen && m.type === type);
        return i >= 0 && i + 1;
      }, [type, seen], { timeout: 10000 })).jsonValue();
      seen = i;
      return page.evaluate(i => window.sent[i - 1], i);
    },
    close: async () => { await browser.close(); server.close(); },
  };
}

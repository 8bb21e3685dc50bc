// Stands in for MAUI's HybridWebView bridge script (_framework/hybridwebview.js): it keeps every
// message the page sends in window.sent, parsed, for the tests to read.
window.sent = [];
window.HybridWebView = { SendRawMessage: m => window.sent.push(JSON.parse(m)) };

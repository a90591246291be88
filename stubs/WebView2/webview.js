// Stand-in for WebView2's window.chrome.webview, served by stubs/WebView2 on the page's own
// origin: postMessage goes to the host as a POST, the host's messages come as an event stream.
(function () {
  var lyssnare = [], ko = [], oppen = false;
  function skicka(x) {
    fetch('/__webview2/meddelande', { method: 'POST', body: JSON.stringify(x) });
  }
  var strom = new EventSource('/__webview2/strom');
  strom.onopen = function () {
    if (oppen) return;
    oppen = true;
    ko.splice(0).forEach(skicka);
  };
  strom.onmessage = function (e) {
    var h = { data: JSON.parse(e.data) };
    lyssnare.forEach(function (f) { f(h); });
  };
  window.chrome = window.chrome || {};
  window.chrome.webview = {
    postMessage: function (x) { if (oppen) skicka(x); else ko.push(x); },
    addEventListener: function (typ, f) { if (typ === 'message') lyssnare.push(f); }
  };
})();

// Reloads the page when a file of the project changes (kscript serve --live-reload). The server sends
// its revision on /_kscript/reload; a revision other than the one the page was served with means a change.
(function () {
  'use strict';
  var script = document.currentScript;
  var served = script && script.getAttribute('data-revision');
  if (!served || typeof EventSource === 'undefined') return;
  var events = new EventSource('/_kscript/reload');
  events.onmessage = function (message) {
    if (message.data && message.data !== served) {
      events.close();
      location.reload();
    }
  };
})();

// Stand-in for the ad page's player script. It reads what the app hands over in the query string
// (scenario, volume, launch_id, title), asks the ad network's SDK (here fixture-ima.js) for an
// ad, falls back to a second request once, plays the ad and posts each event to the app through
// window.chrome.webview.postMessage; "done" marks the event that ends the ad.
(function () {
  const query = new URLSearchParams(location.search);
  const scenario = query.get("scenario") || "";
  const launch = query.get("launch_id") || "";
  const volume = Math.min(100, Math.max(0, Number(query.get("volume") ?? 100)));
  const box = document.getElementById("ad");
  document.getElementById("title").textContent = query.get("title") || "";

  function post(event, done) {
    // Opened outside the app there is no host to tell.
    if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage({ event: event, done: done, launch_id: launch });
  }

  function request(attempt) {
    fixtureIma.request(scenario, attempt).then(function (ad) {
      post("loaded", false);
      fixtureIma.play(ad, box, volume, {
        started: function () { post("start", false); },
        ended: function () { post("complete", true); }
      });
    }, function (failure) {
      // No fill is an answer, not a failure: there is simply no ad, so no second request.
      if (failure.message === "no_fill") post("no_fill", true);
      else if (attempt === 0) { post("fallback", false); request(1); }
      else { box.textContent = ""; post("error", true); }
    });
  }

  request(0);
})();

// Stand-in for the ad network's SDK that the ad page loads, for the self-test (no real ads, no
// network). It offers what ads/player.js calls: request(scenario, attempt) answers from the
// scenario the page was given, and play(ad, box, volume, handlers) shows a countdown for the
// ad's length.
//   complete: a 1.5 s ad; fallback: the first request fails, the second (attempt 1) gets a
//   1.5 s ad; no_fill: no ad at once; cancel: a 30 s ad (the app cancels it). "disabled" never
//   reaches the page, and any other scenario fails.
window.fixtureIma = {
  request: function (scenario, attempt) {
    return new Promise(function (resolve, reject) {
      setTimeout(function () {
        if (scenario === "no_fill") reject(new Error("no_fill"));
        else if (scenario === "fallback" && attempt === 0) reject(new Error("request_failed"));
        else if (scenario === "complete" || scenario === "fallback") resolve({ duration: 1500 });
        else if (scenario === "cancel") resolve({ duration: 30000 });
        else reject(new Error("unknown_scenario"));
      }, 50);
    });
  },

  play: function (ad, box, volume, handlers) {
    const end = Date.now() + ad.duration;
    const sound = volume > 0 ? "" : " · без звука";
    function show() {
      const left = end - Date.now();
      if (left <= 0) { clearInterval(timer); box.textContent = ""; handlers.ended(); return; }
      box.textContent = "Реклама · " + Math.ceil(left / 1000) + " с" + sound;
    }
    handlers.started();
    const timer = setInterval(show, 250);
    show();
  }
};

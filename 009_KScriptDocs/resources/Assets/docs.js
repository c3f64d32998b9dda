// The KScript docs in the browser: the search box, the .kscript/XML switch, Copy, and Run for the examples.
(function () {
  "use strict";
  var html = document.documentElement;
  var root = html.getAttribute("data-root") || "";
  var stored = null;
  try { stored = localStorage.getItem("kscript-docs-format"); } catch (e) { }
  if (stored) html.setAttribute("data-format", stored);

  // The format switch shows one form of every example and name.
  document.addEventListener("click", function (event) {
    var button = event.target.closest("[data-format]");
    if (!button || button.tagName !== "BUTTON") return;
    var format = button.getAttribute("data-format");
    html.setAttribute("data-format", format);
    try { localStorage.setItem("kscript-docs-format", format); } catch (e) { }
  });

  // Copy puts a block's code on the clipboard.
  document.addEventListener("click", function (event) {
    var copy = event.target.closest("button.copy");
    if (!copy) return;
    var code = copy.closest(".code").querySelector("code");
    if (code && navigator.clipboard) navigator.clipboard.writeText(code.textContent);
  });

  // Run sends an example to kscript docs, which runs it in a sandbox and answers with its output.
  function addRunButtons() {
    if (location.protocol === "file:") return;
    document.querySelectorAll(".try").forEach(function (box) {
      var bar = box.querySelector(".code-actions");
      if (!bar || bar.querySelector(".run")) return;
      var run = document.createElement("button");
      run.type = "button"; run.className = "link run"; run.textContent = "Run";
      bar.insertBefore(run, bar.firstChild);
      run.addEventListener("click", function () {
        var format = box.getAttribute("data-format") || "xml";
        var out = box.querySelector(".output") || box.appendChild(document.createElement("pre"));
        out.className = "output"; out.textContent = "Running...";
        fetch("/api/run", {
          method: "POST", headers: { "Content-Type": "application/json", "X-KScript-Docs": "1" },
          body: JSON.stringify({ code: box.querySelector("code").textContent, format: format, input: box.getAttribute("data-input") || "" })
        }).then(function (r) { return r.json(); }).then(function (r) {
          out.textContent = (r.output || "") + (r.error ? "\n" + r.error : "") || "(no output)";
        }).catch(function () { out.textContent = "kscript docs isn't running, so examples can't run here."; });
      });
    });
  }

  // Search: the exported copy carries its list in search.js; kscript docs serves search.json.
  var entries = window.KScriptDocsSearch || null;
  function load() {
    if (entries) return Promise.resolve(entries);
    return fetch(root + "/assets/search.json").then(function (r) { return r.json(); }).then(function (list) { entries = list; return list; });
  }
  function find(words, list) {
    var terms = words.toLowerCase().split(/\s+/).filter(Boolean);
    if (terms.length === 0) return [];
    return list.map(function (e) {
      var title = ((e.c || e.t) + "").toLowerCase(), text = ((e.t || "") + " " + (e.d || "") + " " + (e.s || "")).toLowerCase();
      var score = 0;
      for (var i = 0; i < terms.length; i++) {
        if (title === terms[i]) score += 10;
        else if (title.indexOf(terms[i]) >= 0) score += 4;
        else if (text.indexOf(terms[i]) >= 0) score += 1;
        else return null;
      }
      return { e: e, score: score };
    }).filter(Boolean).sort(function (a, b) { return b.score - a.score; }).slice(0, 12).map(function (x) { return x.e; });
  }
  var box = document.getElementById("search"), results = document.getElementById("results");
  function show(words) {
    load().then(function (list) {
      var found = find(words, list);
      results.innerHTML = "";
      found.forEach(function (e) {
        var a = document.createElement("a");
        a.href = (e.u.charAt(0) === "/" ? root : "") + e.u;
        a.textContent = e.t;
        var small = document.createElement("small");
        small.textContent = [e.k, e.s].filter(Boolean).join(" · ") + (e.d ? ": " + e.d : "");
        a.appendChild(small);
        results.appendChild(a);
      });
      results.classList.toggle("open", found.length > 0);
    });
  }
  if (box) {
    box.addEventListener("input", function () { show(box.value); });
    box.addEventListener("keydown", function (event) {
      if (event.key === "Enter") { var first = results.querySelector("a"); if (first) location.href = first.href; }
      if (event.key === "Escape") results.classList.remove("open");
    });
    var asked = new URLSearchParams(location.search).get("q");
    if (asked) { box.value = asked; show(asked); }
  }
  addRunButtons();
})();

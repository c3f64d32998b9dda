using System.Buffers.Text;
using System.Text;
using KScript.Runtime;

namespace KScript.Pages;

/// <summary>
/// The live-block protocol: the signed tokens a page hands the browser (a block's state, a handler's
/// arguments, the route proof), the post the browser sends back when a handler fires, and the script
/// the browser runs to send it and put the block's new markup in place.
/// </summary>
public static class PageLive
{
    /// <summary>Sign values for the browser to hand back: base64url JSON, a dot, and the app secret's signature of the scope and the JSON.</summary>
    public static string Sign(Dictionary<string, object?> values, string? scope = null)
    {
        // Base64url output holds no '.', so the last dot in a token always splits payload from
        // signature.
        var payload = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(Values.ToJson(values)));
        // The scope goes into the signed text, with NUL separating it from the payload, so a token
        // signed under one scope fails under another. A null scope counts as empty.
        return payload + "." + AppSecret.Sign("live", (scope ?? string.Empty) + "\0" + payload);
    }

    /// <summary>The values a token carries, when it was signed under this scope; a token that wasn't is expired.</summary>
    public static Dictionary<string, object?> Verify(string? token, string? scope = null)
    {
        // Null gives -1, and a missing dot also gives -1.
        var dot = token?.LastIndexOf('.') ?? -1;
        // This covers a null token, a token without a dot, and an empty payload (dot at 0); all of
        // them count as expired.
        if (dot <= 0) throw new LiveExpiredException();
        var payload = token![..dot];
        // The signature is checked before the payload is decoded, so a payload that fails it is
        // never parsed.
        if (!AppSecret.Verify("live", (scope ?? string.Empty) + "\0" + payload, token[(dot + 1)..]))
            throw new LiveExpiredException();
        try
        {
            // Bad base64 (FormatException) and JSON that is not an object are both treated as an
            // expired token.
            return Values.ParseJson(Encoding.UTF8.GetString(Base64Url.DecodeFromChars(payload))) as Dictionary<string, object?> ?? throw new LiveExpiredException();
        }
        catch (FormatException) { throw new LiveExpiredException(); }
    }

    /// <summary>JSON text as values, or null when it isn't JSON.</summary>
    public static object? ParseJson(string? json)
    {
        // Null text gives null; JSON errors surface as KScriptException and also give null.
        try { return json is null ? null : Values.ParseJson(json); }
        catch (KScriptException) { return null; }
    }

    /// <summary>
    /// Read a live post: the page it came from (page), its block, the handler, the block's state and the handler's arguments
    /// as the page signed them, the bound values, the event, and for a routed block its parents ({ id, state }, outermost first). The state and arguments tokens are kept as sent;
    /// those signed without a scope are read here, the scoped ones by the block that owns them.
    /// </summary>
    public static (string Path, LiveEvent Event) ParseRequest(string json, bool routed)
    {
        // Invalid JSON and any JSON that is not an object, such as an array or a number, are
        // refused alike.
        if (ParseJson(json) is not Dictionary<string, object?> body)
            throw new PageException("A live request is a JSON object.");
        var path = body.GetValueOrDefault("page") as string;
        // A routed block's post may leave out the page; it then counts as the root.
        if (path is null && routed) path = "/";
        // The page must be a local path: one leading '/', not "//" (which a URL reads as another
        // host), and no backslash.
        if (path is null || !path.StartsWith('/') || path.StartsWith("//", StringComparison.Ordinal) || path.Contains('\\'))
            throw new PageException("A live request names the page it came from, as a path starting with /.");
        var live = new LiveEvent
        {
            BlockId = body.GetValueOrDefault("block") as string ?? throw new PageException("A live request names its block's id."),
            StateToken = body.GetValueOrDefault("state") as string,
            ArgsToken = body.GetValueOrDefault("args") as string,
            Handler = body.GetValueOrDefault("handler") is double handler && handler == Math.Floor(handler) ? (int)handler : -1,
            Binds = body.GetValueOrDefault("binds") as Dictionary<string, object?> ?? new(StringComparer.Ordinal),
            Event = body.GetValueOrDefault("event") as Dictionary<string, object?> ?? new(StringComparer.Ordinal),
        };
        // One malformed parent fails the whole post rather than being skipped.
        if (body.GetValueOrDefault("parents") is List<object?> parents)
            foreach (var parent in parents)
                live.Parents.Add(parent is Dictionary<string, object?> pair && pair.GetValueOrDefault("id") is string id && pair.GetValueOrDefault("state") is string token
                    ? (id, token) : throw new PageException("Each parent of a live block is its id and its state."));
        // A scoped token fails here and leaves State or Args empty. StateToken and ArgsToken still
        // hold it so the owning block can verify it under its scope.
        live.State = Unscoped(live.StateToken);
        live.Args = Unscoped(live.ArgsToken);
        return (path, live);
    }

    // A token signed without a scope, read; any other token is read later under its own scope.
    private static Dictionary<string, object?> Unscoped(string? token)
    {
        // No token means empty values, not an expired post.
        if (token is null) return new(StringComparer.Ordinal);
        try { return Verify(token); }
        catch (LiveExpiredException) { return new(StringComparer.Ordinal); }
    }

    /// <summary>The on-* handlers of a live block in document order, nested live blocks left out; each gets its index.</summary>
    internal static List<PageAttribute> Handlers(PageElement block)
    {
        var handlers = new List<PageAttribute>();
        // Nested live blocks are not entered, since their handlers are indexed within their own
        // block.
        void Walk(PageElement element)
        {
            foreach (var attribute in element.Attributes.Where(a => a.Name.StartsWith("on-", StringComparison.Ordinal)))
            {
                // The index is the handler number a live post sends back, so the same markup has
                // to be walked in the same order each time for it to name the same attribute.
                attribute.HandlerIndex = handlers.Count;
                handlers.Add(attribute);
            }
            foreach (var child in element.Children.OfType<PageElement>())
                if (child.Name != "live") Walk(child);
        }
        // The block's own on-* attributes are numbered first, from 0, before any attribute of its
        // children.
        foreach (var attribute in block.Attributes.Where(a => a.Name.StartsWith("on-", StringComparison.Ordinal)))
        {
            attribute.HandlerIndex = handlers.Count;
            handlers.Add(attribute);
        }
        foreach (var child in block.Children.OfType<PageElement>())
            if (child.Name != "live") Walk(child);
        // Each listed attribute's HandlerIndex equals its position in the returned list.
        return handlers;
    }

    /// <summary>
    /// The browser's side, served at /_ks/live.js: posts a block's handler, bindings and tokens, and swaps in the markup that comes back;
    /// runs the passkey buttons' ceremonies, saves autosave forms as they are edited, and follows live-navigate links in place.
    /// </summary>
    public const string Script = """
        (function () {
          'use strict';
          var events = ['click', 'submit', 'change', 'input', 'keydown', 'keyup', 'focusin', 'focusout'];
          function owner(el) { return el && el.closest ? el.closest('[data-ks-live]') : null; }
          function parents(block) {
            var list = [], p = owner(block.parentElement);
            while (p) { list.unshift({ id: p.getAttribute('data-ks-live'), state: p.getAttribute('data-ks-state') }); p = owner(p.parentElement); }
            return list;
          }
          function binds(block) {
            var out = {};
            block.querySelectorAll('[data-ks-bind]').forEach(function (input) {
              if (owner(input) !== block) return;
              var name = input.getAttribute('data-ks-bind');
              if (input.type === 'checkbox') out[name] = input.checked;
              else if (input.type === 'radio') { if (input.checked) out[name] = input.value; }
              else if (input.multiple) out[name] = Array.prototype.map.call(input.selectedOptions, function (o) { return o.value; });
              else out[name] = input.value;
            });
            return out;
          }
          // What the action streamed (the X-KScript-Stream header): each update's HTML put in or after its live-stream target's.
          function streamed(header, root) {
            if (!header) return;
            JSON.parse(decodeURIComponent(header)).forEach(function (update) {
              var target = root.querySelector('[data-ks-live-stream="' + CSS.escape(update.target) + '"]');
              if (!target) return;
              if (update.mode === 'replace') target.innerHTML = update.content;
              else target.insertAdjacentHTML('beforeend', update.content);
            });
          }
          function send(block, handler, source, detail) {
            var route = block.getAttribute('data-ks-route'), stream = null;
            var body = {
              page: location.pathname + location.search,
              block: block.getAttribute('data-ks-live'),
              parents: parents(block),
              state: block.getAttribute('data-ks-state'),
              handler: handler,
              args: source ? (source.getAttribute('data-ks-args-' + handler) || source.getAttribute('data-ks-args')) : null,
              binds: binds(block),
              event: detail || {}
            };
            return fetch(route ? location.pathname + location.search : '/_ks/live', {
              method: 'POST', credentials: 'same-origin',
              headers: { 'Content-Type': 'application/json', 'X-KScript-Live': route || '1' },
              body: JSON.stringify(body)
            }).then(function (response) {
              if (response.status === 409) { location.reload(); return null; }
              if (!response.ok) throw new Error('The live request failed with ' + response.status + '.');
              stream = response.headers.get('X-KScript-Stream');
              return response.text();
            }).then(function (html) {
              if (html === null) return;
              var template = document.createElement('template');
              template.innerHTML = html.trim();
              var fresh = template.content.firstElementChild;
              if (!fresh) { streamed(stream, block); return; }
              if (fresh.hasAttribute('data-ks-live-preserve')) block.setAttribute('data-ks-state', fresh.getAttribute('data-ks-state'));
              else block.replaceWith(fresh);
              var redirect = fresh.getAttribute('data-ks-redirect');
              if (redirect) { location.href = redirect; return; }
              streamed(stream, fresh.isConnected ? fresh : block);
              start(fresh.isConnected ? fresh : block);
            }).catch(function (error) { console.error(error); });
          }
          events.forEach(function (kind) {
            var name = kind === 'focusin' ? 'focus' : kind === 'focusout' ? 'blur' : kind;
            document.addEventListener(kind, function (e) {
              var el = e.target && e.target.closest ? e.target.closest('[data-ks-on-' + name + ']') : null;
              if (!el) {
                if (kind === 'change' && e.target.hasAttribute && e.target.hasAttribute('data-ks-bind') && owner(e.target)) send(owner(e.target), -1, null, {});
                return;
              }
              var block = owner(el);
              if (!block) return;
              // The handler's modifiers (data-ks-mods-*): key, self, prevent, confirm, once and debounce.
              var mods = JSON.parse(el.getAttribute('data-ks-mods-' + name) || '{}');
              if (mods.key && (e.key || '').toLowerCase() !== String(mods.key).toLowerCase()) return;
              if (mods.key && (mods['with'] || []).some(function (m) { return !e[m + 'Key']; })) return;
              if (mods.self && e.target !== el) return;
              if (mods.prevent || kind === 'submit' || (kind === 'click' && el.tagName === 'A')) e.preventDefault();
              if (mods.confirm && !window.confirm(mods.confirm)) return;
              if (mods.once) { if (el.__ksDone) return; el.__ksDone = true; }
              var detail = { type: name, value: e.target.value, checked: !!e.target.checked, key: e.key || null };
              if (kind === 'submit') { var form = {}; new FormData(el).forEach(function (v, k) { form[k] = typeof v === 'string' ? v : v.name; }); detail.form = form; }
              var fire = function () { send(block, parseInt(el.getAttribute('data-ks-on-' + name), 10), el, detail); };
              if (mods.debounce) { clearTimeout(el.__ksTimer); el.__ksTimer = setTimeout(fire, mods.debounce); } else fire();
            }, true);
          });
          function start(root) {
            var blocks = root.matches && root.matches('[data-ks-live-lazy]') ? [root] : [];
            blocks = blocks.concat(Array.prototype.slice.call(root.querySelectorAll('[data-ks-live-lazy]')));
            blocks.forEach(function (block) { send(block, -2, null, {}); });
            root.querySelectorAll('[data-ks-every][data-ks-on-tick]').forEach(function (el) {
              var timer = setInterval(function () {
                if (!el.isConnected) { clearInterval(timer); return; }
                var block = owner(el); if (block) send(block, parseInt(el.getAttribute('data-ks-on-tick'), 10), el, { type: 'tick' });
              }, parseInt(el.getAttribute('data-ks-every'), 10));
            });
          }
          // Passkey buttons (data-ks-passkey): the ceremony's options from /_ks/passkeys/, the browser's credential, and
          // the verdict: a redirect, or the refusal's text in the button's data-ks-passkey-status.
          function bytes(text) {
            var raw = atob(text.replace(/-/g, '+').replace(/_/g, '/'));
            return Uint8Array.from(raw, function (c) { return c.charCodeAt(0); });
          }
          function base64url(buffer) {
            var raw = '';
            new Uint8Array(buffer).forEach(function (b) { raw += String.fromCharCode(b); });
            return btoa(raw).replace(/\+/g, '-').replace(/\//g, '_').replace(/=+$/, '');
          }
          function passkey(button) {
            var ceremony = button.getAttribute('data-ks-passkey'), creating = ceremony !== 'login';
            var post = function (step, body) {
              return fetch('/_ks/passkeys/' + ceremony + '/' + step, {
                method: 'POST', credentials: 'same-origin',
                headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body)
              }).then(function (response) { return response.json(); }).then(function (answer) {
                if (answer.error) throw new Error(answer.error);
                return answer;
              });
            };
            var field = button.form && button.form.elements.namedItem('name'), status = button.nextElementSibling;
            var show = function (text) { if (status && status.hasAttribute('data-ks-passkey-status')) status.textContent = text; };
            button.disabled = true;
            show('');
            post('options', ceremony === 'signup' && field && field.value ? { name: field.value } : {}).then(function (options) {
              options.challenge = bytes(options.challenge);
              (options.excludeCredentials || options.allowCredentials || []).forEach(function (key) { key.id = bytes(key.id); });
              if (!creating) return navigator.credentials.get({ publicKey: options });
              options.user.id = bytes(options.user.id);
              return navigator.credentials.create({ publicKey: options });
            }).then(function (credential) {
              var r = credential.response, response = { clientDataJSON: base64url(r.clientDataJSON) };
              if (creating) {
                response.attestationObject = base64url(r.attestationObject);
                response.transports = r.getTransports ? r.getTransports() : [];
              } else {
                response.authenticatorData = base64url(r.authenticatorData);
                response.signature = base64url(r.signature);
                response.userHandle = r.userHandle ? base64url(r.userHandle) : null;
              }
              return post('verify', {
                id: credential.id, rawId: base64url(credential.rawId), type: credential.type,
                response: response, clientExtensionResults: credential.getClientExtensionResults()
              });
            }).then(function (answer) {
              var redirect = button.getAttribute('data-ks-passkey-redirect') || answer.redirect;
              if (redirect) location.href = redirect; else location.reload();
            }).catch(function (error) { console.error(error); show(error.message); })
              .then(function () { button.disabled = false; });
          }
          document.addEventListener('click', function (e) {
            var button = e.target.closest ? e.target.closest('button[data-ks-passkey]') : null;
            if (button && !button.disabled) { e.preventDefault(); passkey(button); }
          });
          // Autosave forms (data-ks-autosave, a delay in ms): each edit posts the form after the delay, marked
          // X-KScript-Model-Form: save, and the answer (204, or an error's text) shows in its data-ks-save-status.
          function autosave(form) {
            var status = form.querySelector('[data-ks-save-status]');
            var show = function (text) { if (status) status.textContent = text; };
            var body = new URLSearchParams(new FormData(form));
            show('Saving…');
            form.__ksSaving = (form.__ksSaving || Promise.resolve()).then(function () {
              return fetch(form.getAttribute('action'), {
                method: 'POST', credentials: 'same-origin',
                headers: { 'X-KScript-Model-Form': 'save' }, body: body
              });
            }).then(function (response) {
              if (response.status === 204) { show('Saved'); return; }
              var plain = (response.headers.get('Content-Type') || '').indexOf('text/plain') === 0;
              return response.text().then(function (text) { show(plain && text ? text : 'Not saved (' + response.status + ')'); });
            }).catch(function (error) { console.error(error); show('Not saved'); });
          }
          document.addEventListener('input', function (e) {
            var form = e.target.form;
            if (!form || !form.hasAttribute('data-ks-autosave')) return;
            clearTimeout(form.__ksSave);
            form.__ksSave = setTimeout(function () { autosave(form); }, parseInt(form.getAttribute('data-ks-autosave'), 10) || 0);
          });
          // Live-navigate links (<a live-navigate>): the page is fetched and its body swapped in, with history kept.
          // Its scripts run again, except kscript's own (this one and serve's reload script, already running) and a
          // <script live-navigate-once> that has already run.
          var shown = location.pathname + location.search, ran = {}, own = ['/_ks/live.js', '/_kscript/reload.js'];
          function once(script) { return script.getAttribute('src') || script.textContent; }
          function navigate(url, push) {
            return fetch(url, { credentials: 'same-origin', headers: { Accept: 'text/html' } }).then(function (response) {
              var html = (response.headers.get('Content-Type') || '').indexOf('text/html') === 0;
              if (!response.ok || !html || new URL(response.url).origin !== location.origin) { location.href = url; return; }
              return response.text().then(function (text) {
                var page = new DOMParser().parseFromString(text, 'text/html'), target = new URL(response.url);
                target.hash = new URL(url, location.href).hash;
                if (push) history.pushState(null, '', target.href);
                shown = target.pathname + target.search;
                document.title = page.title;
                document.body.replaceWith(document.adoptNode(page.body));
                document.body.querySelectorAll('script').forEach(function (old) {
                  if (own.indexOf(old.getAttribute('src')) >= 0) return;
                  if (old.hasAttribute('live-navigate-once')) { if (ran[once(old)]) return; ran[once(old)] = true; }
                  var script = document.createElement('script');
                  Array.prototype.forEach.call(old.attributes, function (a) { script.setAttribute(a.name, a.value); });
                  script.async = false;
                  script.textContent = old.textContent;
                  old.replaceWith(script);
                });
                var anchor = target.hash && document.getElementById(decodeURIComponent(target.hash.slice(1)));
                if (anchor) anchor.scrollIntoView(); else if (push) window.scrollTo(0, 0);
                start(document.body);
              });
            }).catch(function (error) { console.error(error); location.href = url; });
          }
          document.addEventListener('click', function (e) {
            var link = e.target.closest ? e.target.closest('a[live-navigate]') : null;
            if (!link || e.defaultPrevented || e.button !== 0 || e.metaKey || e.ctrlKey || e.shiftKey || e.altKey) return;
            if ((link.target && link.target !== '_self') || link.hasAttribute('download') || link.origin !== location.origin) return;
            if (link.pathname + link.search === shown && link.hash) return;
            e.preventDefault();
            navigate(link.href, true);
          });
          window.addEventListener('popstate', function () {
            if (location.pathname + location.search !== shown) navigate(location.href, false);
          });
          document.querySelectorAll('script[live-navigate-once]').forEach(function (script) { ran[once(script)] = true; });
          if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', function () { start(document); });
          else start(document);
        })();
        """;
}

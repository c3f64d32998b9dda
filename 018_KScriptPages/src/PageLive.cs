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
        var payload = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(Values.ToJson(values)));
        return payload + "." + AppSecret.Sign("live", (scope ?? string.Empty) + "\0" + payload);
    }

    /// <summary>The values a token carries, when it was signed under this scope; a token that wasn't is expired.</summary>
    public static Dictionary<string, object?> Verify(string? token, string? scope = null)
    {
        var dot = token?.LastIndexOf('.') ?? -1;
        if (dot <= 0) throw new LiveExpiredException();
        var payload = token![..dot];
        if (!AppSecret.Verify("live", (scope ?? string.Empty) + "\0" + payload, token[(dot + 1)..]))
            throw new LiveExpiredException();
        try
        {
            return Values.ParseJson(Encoding.UTF8.GetString(Base64Url.DecodeFromChars(payload))) as Dictionary<string, object?> ?? throw new LiveExpiredException();
        }
        catch (FormatException) { throw new LiveExpiredException(); }
    }

    /// <summary>JSON text as values, or null when it isn't JSON.</summary>
    public static object? ParseJson(string? json)
    {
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
        if (ParseJson(json) is not Dictionary<string, object?> body)
            throw new PageException("A live request is a JSON object.");
        var path = body.GetValueOrDefault("page") as string;
        if (path is null && routed) path = "/";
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
        if (body.GetValueOrDefault("parents") is List<object?> parents)
            foreach (var parent in parents)
                live.Parents.Add(parent is Dictionary<string, object?> pair && pair.GetValueOrDefault("id") is string id && pair.GetValueOrDefault("state") is string token
                    ? (id, token) : throw new PageException("Each parent of a live block is its id and its state."));
        live.State = Unscoped(live.StateToken);
        live.Args = Unscoped(live.ArgsToken);
        return (path, live);
    }

    // A token signed without a scope, read; any other token is read later under its own scope.
    private static Dictionary<string, object?> Unscoped(string? token)
    {
        if (token is null) return new(StringComparer.Ordinal);
        try { return Verify(token); }
        catch (LiveExpiredException) { return new(StringComparer.Ordinal); }
    }

    /// <summary>The on-* handlers of a live block in document order, nested live blocks left out; each gets its index.</summary>
    internal static List<PageAttribute> Handlers(PageElement block)
    {
        var handlers = new List<PageAttribute>();
        void Walk(PageElement element)
        {
            foreach (var attribute in element.Attributes.Where(a => a.Name.StartsWith("on-", StringComparison.Ordinal)))
            {
                attribute.HandlerIndex = handlers.Count;
                handlers.Add(attribute);
            }
            foreach (var child in element.Children.OfType<PageElement>())
                if (child.Name != "live") Walk(child);
        }
        foreach (var attribute in block.Attributes.Where(a => a.Name.StartsWith("on-", StringComparison.Ordinal)))
        {
            attribute.HandlerIndex = handlers.Count;
            handlers.Add(attribute);
        }
        foreach (var child in block.Children.OfType<PageElement>())
            if (child.Name != "live") Walk(child);
        return handlers;
    }

    /// <summary>The browser's side, served at /_ks/live.js: posts a block's handler, bindings and tokens, and swaps in the markup that comes back.</summary>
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
          if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', function () { start(document); });
          else start(document);
        })();
        """;
}

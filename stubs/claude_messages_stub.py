#!/usr/bin/env python3
"""Stands in for the Claude Messages API (POST /v1/messages) that KScript.AI's
ClaudeModel calls (019_KScriptAI/src/ClaudeModel.cs, Transport.cs). Point
ANTHROPIC_BASE_URL at it (http://127.0.0.1:PORT) and set ANTHROPIC_API_KEY to
any key but "bad-key".

It computes its answer from the request, nothing is canned:
- no x-api-key / Authorization, or the key "bad-key": 401 with an error body;
- the last user text contains "refuse": stop_reason "refusal" with an explanation;
- the last user text contains "forbidden": 403 with a permission_error body;
- the last user text contains "flaky": 529 with x-should-retry: true for the first
  request with that text, then an answer (so retries can be seen);
- tools offered and no tool result yet: a tool_use block for the first tool, whose
  input fills each declared property from the prompt (numbers found in it, else words);
- a tool result in the last message: the text "Tool <name> said: <content>";
- output_config.format.schema: JSON built to the schema from the prompt;
- otherwise: "a + b" style sums in the prompt are worked out, else the prompt is
  answered with its word count and the prompt reversed word by word.
Usage: claude_messages_stub.py [port]   (0 or none: a free port; the port is printed)
"""
import json
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

seen_flaky = set()


def user_text(message):
    content = message.get("content")
    if isinstance(content, str):
        return content
    return "".join(b.get("text", "") for b in content if b.get("type") == "text")


def numbers(text):
    return [float(n) if "." in n else int(n) for n in re.findall(r"-?\d+(?:\.\d+)?", text)]


def words(text):
    return re.findall(r"[A-Za-z]+", text)


def shaped(schema, prompt, name=""):
    kind = schema.get("type")
    if isinstance(kind, list):
        kind = next((k for k in kind if k != "null"), "string")
    if "enum" in schema:
        return schema["enum"][0]
    if kind == "object":
        props = schema.get("properties", {})
        return {key: shaped(sub, prompt, key) for key, sub in props.items()}
    if kind == "array":
        item = schema.get("items", {"type": "string"})
        if item.get("type", "string") == "string":
            return words(prompt)
        return [shaped(item, prompt)]
    if kind in ("number", "integer"):
        found = numbers(prompt)
        return found[0] if found else len(words(prompt))
    if kind == "boolean":
        return "not" not in prompt.lower().split()
    ws = words(prompt)
    return ws[-1] if ws else prompt


def answer(body):
    messages = body.get("messages", [])
    last = messages[-1] if messages else {"role": "user", "content": []}
    content = last.get("content") if isinstance(last.get("content"), list) else []
    results = [b for b in content if b.get("type") == "tool_result"]
    prompt = next((user_text(m) for m in reversed(messages) if m.get("role") == "user" and user_text(m)), "")
    tools = body.get("tools", [])

    if "refuse" in prompt.lower():
        return {"content": [], "stop_reason": "refusal",
                "stop_details": {"explanation": "the stub refuses prompts that ask it to refuse"}}
    if results:
        names = {}
        for m in messages:
            for b in m.get("content", []) if isinstance(m.get("content"), list) else []:
                if b.get("type") == "tool_use":
                    names[b["id"]] = b["name"]
        text = " ".join("Tool %s said: %s" % (names.get(r.get("tool_use_id"), "?"), r.get("content")) for r in results)
        return {"content": [{"type": "text", "text": text}], "stop_reason": "end_turn"}
    if tools:
        tool = tools[0]
        schema = tool.get("input_schema", {})
        found = numbers(prompt)
        ws = words(prompt)
        args = {}
        for i, (key, sub) in enumerate(schema.get("properties", {}).items()):
            if sub.get("type") in ("number", "integer"):
                args[key] = found[i] if i < len(found) else len(ws)
            else:
                args[key] = shaped(sub, prompt, key)
        return {"content": [{"type": "text", "text": "Calling %s." % tool["name"]},
                            {"type": "tool_use", "id": "toolu_%d" % len(messages), "name": tool["name"], "input": args}],
                "stop_reason": "tool_use"}
    schema = body.get("output_config", {}).get("format", {}).get("schema")
    if schema is not None:
        return {"content": [{"type": "text", "text": json.dumps(shaped(schema, prompt))}], "stop_reason": "end_turn"}
    m = re.search(r"(-?\d+(?:\.\d+)?)\s*\+\s*(-?\d+(?:\.\d+)?)", prompt)
    if m:
        total = float(m.group(1)) + float(m.group(2))
        text = str(int(total)) if total.is_integer() else str(total)
    else:
        ws = prompt.split()
        text = "%d words: %s" % (len(ws), " ".join(reversed(ws)))
    if body.get("system"):
        text = "[%s] %s" % (body["system"], text)
    return {"content": [{"type": "text", "text": text}], "stop_reason": "end_turn"}


class Handler(BaseHTTPRequestHandler):
    def send(self, status, payload, headers=()):
        data = json.dumps(payload).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        for k, v in headers:
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        if self.path != "/v1/messages":
            return self.send(404, {"type": "error", "error": {"type": "not_found_error", "message": "no route " + self.path}})
        key = self.headers.get("x-api-key") or (self.headers.get("Authorization") or "").removeprefix("Bearer ")
        if not key or key == "bad-key":
            return self.send(401, {"type": "error", "error": {"type": "authentication_error", "message": "invalid x-api-key"}})
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        if not body.get("messages") or not body.get("model") or "max_tokens" not in body:
            return self.send(400, {"type": "error", "error": {"type": "invalid_request_error", "message": "model, max_tokens and messages are required"}})
        prompt = next((user_text(m) for m in reversed(body["messages"]) if m.get("role") == "user" and user_text(m)), "")
        if "forbidden" in prompt:
            return self.send(403, {"type": "error", "error": {"type": "permission_error", "message": "this prompt is not allowed"}})
        if "flaky" in prompt and prompt not in seen_flaky:
            seen_flaky.add(prompt)
            return self.send(529, {"type": "error", "error": {"type": "overloaded_error", "message": "Overloaded"}}, [("x-should-retry", "true")])
        reply = answer(body)
        reply.update({"id": "msg_stub", "type": "message", "role": "assistant", "model": body["model"],
                      "usage": {"input_tokens": len(json.dumps(body["messages"])) // 4, "output_tokens": 1}})
        self.send(200, reply)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()

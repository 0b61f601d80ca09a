#!/usr/bin/env python3
"""Stand-in for the SQL copilot's LLM (not a model): a plain local server that answers the
OpenAI-compatible `POST {base}/chat/completions` call of OpenAiCompatibleCopilotClient on 127.0.0.1.

The answer is built from the request it receives: when the question is itself a SQL statement,
that statement comes back; after a failure, the failed statement is dropped for a plain SELECT;
otherwise a SELECT of the schema's columns over the file's FROM clause given in the instructions.
The connection test gets an empty sql and "ok".

Start: python3 stubs/copilot_llm.py [port]  (default 11435); then, in Settings > Copilot, choose
provider OpenAI with base URL http://127.0.0.1:11435/v1 and any key.
"""
import json
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SQL_START = re.compile(r"^\s*(select|with|from|describe|show|summarize|pivot|create|insert|update|delete|copy|drop)\b", re.I)


def tag(text, name):
    m = re.search(rf"<{name}[^>]*>\n?(.*?)\n?</{name}>", text, re.S)
    return m.group(1).strip() if m else ""


def answer(system, user):
    if "connectivity test" in system:
        return {"sql": "", "explanation": "ok"}
    question = tag(user, "question")
    m = re.search(r"Read the file with exactly this clause: (.*)", system)
    source = m.group(1).strip() if m else ""
    if SQL_START.match(question) and not tag(user, "failed_sql"):
        return {"sql": question, "explanation": "Runs the statement given in the question."}
    columns = [line.rsplit(": ", 1)[0] for line in tag(user, "schema").splitlines() if ": " in line]
    select = ", ".join(columns) if columns else "*"
    if not source.upper().startswith("FROM"):
        source = "FROM " + source
    return {"sql": f"SELECT {select} {source} LIMIT 100",
            "explanation": f"Lists the first 100 rows ({len(columns)} columns) of the file."}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if not self.path.rstrip("/").endswith("/chat/completions"):
            self.send_error(404)
            return
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        messages = {m.get("role"): m.get("content", "") for m in body.get("messages", [])}
        content = json.dumps(answer(messages.get("system", ""), messages.get("user", "")))
        reply = json.dumps({"object": "chat.completion", "model": body.get("model", ""),
                            "choices": [{"index": 0, "finish_reason": "stop",
                                         "message": {"role": "assistant", "content": content}}]}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 11435
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()

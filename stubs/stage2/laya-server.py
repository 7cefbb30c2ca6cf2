#!/usr/bin/env python3
# Stand-in for the stage-2 decision server (FolioDecisionStage2; FENVAREX_LAYA_URL), which is not
# available here. It answers GET /v1/models and POST /v1/systemone on loopback only: for each
# choice question it compares the document excerpt with every option's text (shared words, weighted
# by rarity among the options), picks the best, reports its confidence, and answers "abstain" with
# high confidence when no option fits. Port: --port, else FENVAREX_LAYA_PORT, else 8642.
import argparse, json, math, os, re
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MODEL = "laya-typed-decisions"
SENTINELS = {"abstain", "multiple"}
STOP = set("a an and are as at be by for from in is it of on or the this to with its their each every per".split())


def words(text):
    found = re.findall(r"[a-z0-9]+", (text or "").lower())
    return {w[:-1] if len(w) > 3 and w.endswith("s") else w for w in found if w not in STOP and len(w) > 1}


def choose(excerpt, options):
    doc = words(excerpt)
    real = {k: words(v) for k, v in options.items() if k not in SENTINELS}
    if not real or not doc:
        return "abstain", 0.9
    df = {}
    for ws in real.values():
        for w in ws:
            df[w] = df.get(w, 0) + 1
    def score(ws):
        return sum(1 + math.log(len(real) / df[w]) for w in ws & doc)
    scores = sorted(((score(ws), k) for k, ws in real.items()), reverse=True)
    best, label = scores[0]
    runner = scores[1][0] if len(scores) > 1 else 0.0
    if best < 2.0:
        return "abstain", 0.9
    margin = (best - runner) / best
    return label, round(min(0.99, 0.55 + 0.45 * margin), 3)


class Handler(BaseHTTPRequestHandler):
    def _send(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path == "/v1/models":
            self._send(200, {"object": "list", "data": [{"id": MODEL, "object": "model"}]})
        else:
            self._send(404, {"error": "not found"})

    def _body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length", 0)))
        data = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0].strip(), 16)
            if size == 0:
                self.rfile.readline()
                return data
            data += self.rfile.read(size)
            self.rfile.readline()

    def do_POST(self):
        if self.path != "/v1/systemone":
            return self._send(404, {"error": "not found"})
        try:
            req = json.loads(self._body())
            document = req["prompt"]["document"]
            excerpt = (document.get("title") or "") + "\n" + (document.get("text") or "")
            answers = {}
            for name, q in req["questions"].items():
                choice, conf = choose(excerpt, q.get("options") or {})
                answers[name] = {"choice": choice, "answer_confidence": conf}
        except (KeyError, TypeError, ValueError) as e:
            return self._send(400, {"error": f"malformed request: {e}"})
        self._send(200, {"answers": answers, "laya_apple": {"model": MODEL, "model_revision": "stand-in-1", "device": "cpu"}})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=int(os.environ.get("FENVAREX_LAYA_PORT", "8642")))
    ThreadingHTTPServer(("127.0.0.1", parser.parse_args().port), Handler).serve_forever()

#!/usr/bin/env python3
"""Stand-in for the AI service that ZentaVia asks to reconcile expenses against a bank balance.

It serves, on 127.0.0.1 only, POST /reconcile with the JSON the program sends:
    {"bankBalance": 1000.00, "confirmedBalance": 1271.20,
     "transactions": [{"id": "EXP-001", "date": "...", "payee": "Acme", "amount": -271.20}, ...]}
and works out, from those numbers alone, which of the transactions explain the difference between the two balances
(the smallest set whose amounts add up to bank balance - confirmed balance, to the cent). It answers
    {"lines": ["Difference to explain: -271.20", ...], "matchedIds": ["EXP-001"]}
with an empty matchedIds when no set of the transactions adds up. A request without a bank balance is an error (400).

    python3 ai_server.py PORT

Point the program at it with ZENTAVIA_AI_URL=http://127.0.0.1:PORT
"""
import json
import os
import sys
from decimal import Decimal
from http.server import ThreadingHTTPServer
from itertools import combinations

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), ".."))
from json_server import JsonHandler  # noqa: E402


def cents(value):
    return int((Decimal(str(value)) * 100).to_integral_value())


def explain(difference, transactions):
    """The smallest set of transactions whose amounts add up to the difference (at most 16 are tried)."""
    items = transactions[:16]
    for size in range(0, len(items) + 1):
        for combo in combinations(items, size):
            if sum(cents(t["amount"]) for t in combo) == difference:
                return list(combo)
    return None


class Handler(JsonHandler):
    def do_POST(self):
        if self.path != "/reconcile":
            return self.answer(404, {"error": "Post to /reconcile."})
        request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        if request.get("bankBalance") is None:
            return self.answer(400, {"error": "The bank balance is missing."})
        transactions = request.get("transactions") or []
        difference = cents(request["bankBalance"]) - cents(request.get("confirmedBalance") or 0)
        lines = [f"Bank balance {Decimal(cents(request['bankBalance'])) / 100:.2f}, confirmed balance "
                 f"{Decimal(cents(request.get('confirmedBalance') or 0)) / 100:.2f}: a difference of {Decimal(difference) / 100:.2f}.",
                 f"Looked at {len(transactions)} transaction(s)."]
        found = explain(difference, transactions)
        if found is None:
            lines.append("No set of these transactions adds up to the difference: a transaction may be missing or mistyped.")
            found = []
        else:
            for t in found:
                lines.append(f"{t['id']} {t.get('payee', '')} {Decimal(cents(t['amount'])) / 100:.2f} is on the statement.")
        self.answer(200, {"lines": lines, "matchedIds": [t["id"] for t in found]})


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print(f"ai on http://127.0.0.1:{server.server_port}", flush=True)
    server.serve_forever()

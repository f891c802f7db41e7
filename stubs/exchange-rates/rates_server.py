#!/usr/bin/env python3
"""Stand-in for the exchange-rate service that ZentaVia asks when a company changes its currency.

It serves, on 127.0.0.1 only, GET /rate?from=USD&to=CAD&date=YYYY-MM-DD and answers {"rate": <to per from>}
from a local rates table: a CSV file whose rows are  date,currency,units_per_usd.  The cross rate is worked out
from the two currencies' rows for that exact date. A date or currency with no row is an error (HTTP 404,
{"error": "..."}), never a guess.

    python3 rates_server.py PORT RATES.csv

Point the program at it with ZENTAVIA_EXCHANGE_RATES_URL=http://127.0.0.1:PORT
"""
import csv
import os
import sys
from decimal import Decimal
from urllib.parse import parse_qs, urlparse

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), ".."))
from json_server import JsonHandler, serve  # noqa: E402


def load(path):
    table = {}
    with open(path, newline="") as f:
        for row in csv.reader(f):
            if len(row) == 3 and not row[0].startswith("#") and row[0] != "date":
                table[(row[0].strip(), row[1].strip().upper())] = Decimal(row[2].strip())
    return table


class Handler(JsonHandler):
    def do_GET(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path != "/rate" or not all(k in query for k in ("from", "to", "date")):
            return self.answer(400, {"error": "Ask for /rate?from=XXX&to=YYY&date=YYYY-MM-DD."})
        table = load(self.server.data_path)
        source, target, date = query["from"].upper(), query["to"].upper(), query["date"]
        per_usd = {c: table.get((date, c)) for c in (source, target)}
        per_usd["USD"] = Decimal(1)
        missing = [c for c in (source, target) if per_usd[c] is None]
        if missing:
            return self.answer(404, {"error": f"No {'/'.join(missing)} exchange rate is known for {date}."})
        self.answer(200, {"rate": float(per_usd[target] / per_usd[source])})


if __name__ == "__main__":
    serve(Handler, "rates")

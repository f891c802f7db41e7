#!/usr/bin/env python3
"""Stand-in for the AI service that reads spreadsheet rows the import's direct column mapping could not place.

It serves, on 127.0.0.1 only, POST /map-rows {"target": "Customers", "fields": [...], "columns": [...], "rows": [[...]]}
and answers {"rows": [{field: value}, ...]}: each cell is placed by its value, not its heading: an e-mail address on
Email, a phone number on Phone, a date on Date (then DueDate), a number on the first free amount-like field, and text on
the first free text field, in the order the request lists the fields. Each request is appended to the log file.

    python3 ai_server.py PORT LOG.json

Point the program at it with ZENTAVIA_IMPORT_AI_URL=http://127.0.0.1:PORT
"""
import json
import os
import re
import sys

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), ".."))
from json_server import JsonHandler, serve  # noqa: E402

KINDS = {
    "email": ["Email"],
    "phone": ["Phone"],
    "date": ["Date", "DueDate"],
    "number": ["Amount", "UnitPrice", "PayRate", "CostPrice", "Quantity"],
    "text": ["Name", "Customer", "Payee", "Description", "Address", "ContactPerson", "Position", "Category", "Country",
             "Sku", "PaymentTerms", "Province", "Number", "ItemType"],
}


def kind(value):
    if re.fullmatch(r"[^@\s]+@[^@\s]+\.[^@\s]+", value):
        return "email"
    if re.fullmatch(r"\d{4}-\d{2}-\d{2}|\d{1,2}/\d{1,2}/\d{4}", value):
        return "date"
    if re.fullmatch(r"[-(]?[$€£]?[\d,]+(\.\d+)?\)?", value):
        return "number"
    if re.fullmatch(r"[+()\d][\d\s().-]{6,}", value) and len(re.sub(r"\D", "", value)) >= 7:
        return "phone"
    return "text"


def map_row(fields, row):
    out = {}
    for value in (str(v).strip() for v in row):
        if not value:
            continue
        for field in KINDS[kind(value)]:
            if field in fields and field not in out:
                out[field] = value
                break
    return out


class Handler(JsonHandler):
    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        if self.path != "/map-rows":
            return self.answer(404, {"error": "Unknown address."})
        fields = body.get("fields") or []
        if not fields:
            return self.answer(400, {"error": "The request names no fields."})
        with open(self.server.data_path, "a") as log:
            log.write(json.dumps({"target": body.get("target"), "rows": len(body.get("rows") or [])}) + "\n")
        self.answer(200, {"rows": [map_row(fields, row) for row in body.get("rows") or []]})


if __name__ == "__main__":
    serve(Handler, "AI import")

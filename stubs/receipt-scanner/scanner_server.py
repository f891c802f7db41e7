#!/usr/bin/env python3
"""Stand-in for the AI receipt-scanning service that ZentaVia sends receipt files to.

It serves, on 127.0.0.1 only:
  POST /scan   (body: the file; header X-File-Name: its name)  reads the text of the file (a plain-text receipt, or a
               simple PDF whose text is drawn with Tj/TJ) and answers what it finds:
               {"supplier", "date": "YYYY-MM-DD" or null, "documentType", "lines": [{"description", "quantity",
               "unitPrice", "confidence"}], "tax", "total", "used", "allowance"}
  GET /usage   {"used", "allowance"} for this month.
A file with no readable text (a photo) is refused (HTTP 422). The plan's monthly allowance is kept in force: the
data file is JSON {"allowance": N, "months": {"YYYY-MM": scans used}}; past the allowance a scan is refused
(HTTP 402) and not counted.

    python3 scanner_server.py PORT USAGE.json

Point the program at it with ZENTAVIA_RECEIPT_SCANNER_URL=http://127.0.0.1:PORT
"""
import datetime
import json
import os
import re
import sys
import zlib

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), ".."))
from json_server import JsonHandler, serve  # noqa: E402

MONTHS = {m: i + 1 for i, m in enumerate(["jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec"])}
SKIP = re.compile(r"^(sub ?total|total|tax|gst|hst|vat|pst|change|cash|card|visa|balance|amount due|thank)", re.I)
AMOUNT = r"\$?\s*([0-9OoSl]+[.,][0-9OoSl]{2})"


def pdf_text(data):
    """The text a simple PDF draws: the strings shown by Tj and TJ, a line per text line."""
    lines = []
    for raw in re.findall(rb"stream\r?\n(.*?)\r?\nendstream", data, re.S):
        try:
            raw = zlib.decompress(raw)
        except zlib.error:
            pass
        for block in re.findall(rb"BT(.*?)ET", raw, re.S):
            current = []
            for op in re.finditer(rb"\((?:\\.|[^\\)])*\)\s*Tj|\[(.*?)\]\s*TJ|T\*|Td|TD|'", block, re.S):
                token = op.group(0)
                if token.endswith(b"Tj") or token.endswith(b"TJ"):
                    current += [s[1:-1] for s in re.findall(rb"\((?:\\.|[^\\)])*\)", token)]
                elif current:
                    lines.append(b"".join(current))
                    current = []
            if current:
                lines.append(b"".join(current))
    return "\n".join(re.sub(rb"\\(.)", rb"\1", line).decode("latin-1") for line in lines)


def number(text):
    """The amount, and whether letters had to be read as digits (O as 0, S as 5, l as 1)."""
    fixed = text.replace(",", ".").translate(str.maketrans("OoSl", "0051"))
    return float(fixed), fixed != text.replace(",", ".")


def find_date(text):
    m = re.search(r"(\d{4})-(\d{2})-(\d{2})", text)
    if m:
        return f"{m.group(1)}-{m.group(2)}-{m.group(3)}"
    m = re.search(r"(\d{1,2})/(\d{1,2})/(\d{4})", text)
    if m:
        return f"{m.group(3)}-{int(m.group(1)):02d}-{int(m.group(2)):02d}"
    m = re.search(r"([A-Za-z]{3})[a-z]* (\d{1,2}), (\d{4})", text)
    if m and m.group(1).lower() in MONTHS:
        return f"{m.group(3)}-{MONTHS[m.group(1).lower()]:02d}-{int(m.group(2)):02d}"
    return None


def read_receipt(text):
    rows = [r.strip() for r in text.splitlines() if r.strip()]
    lines, tax, total = [], 0.0, None
    for row in rows[1:]:
        amount = re.search(AMOUNT + r"\s*$", row)
        if not amount:
            continue
        value, guessed = number(amount.group(1))
        label = row[:amount.start()].strip(" .:-\t")
        if re.match(r"^(tax|gst|hst|vat|pst)", label, re.I):
            tax += value
        elif re.match(r"^total", label, re.I) or re.match(r"^amount due", label, re.I):
            total = value
        elif label and not SKIP.match(label) and not find_date(label):
            qty = re.match(r"^(\d+)\s*[xX@]\s+(.+)$", label) or re.match(r"^(.+?)\s+[xX]\s*(\d+)$", label)
            quantity, name = (int(qty.group(1)), qty.group(2)) if qty and qty.group(1).isdigit() else \
                (int(qty.group(2)), qty.group(1)) if qty else (1, label)
            lines.append({"description": name.strip(), "quantity": quantity, "unitPrice": round(value / quantity, 2),
                          "confidence": 0.4 if guessed else 0.95})
    if total is not None and lines and abs(sum(l["quantity"] * l["unitPrice"] for l in lines) + tax - total) > 0.01:
        for line in lines:
            line["confidence"] = min(line["confidence"], 0.5)
    upper = text.upper()
    kind = next((k for k in ("Credit Note", "Statement", "Invoice") if k.upper() in upper), "Receipt")
    return {"supplier": rows[0] if rows else "", "date": find_date(text), "documentType": kind, "lines": lines,
            "tax": round(tax, 2), "total": total if total is not None else round(sum(l["quantity"] * l["unitPrice"] for l in lines) + tax, 2)}


class Handler(JsonHandler):
    def usage(self):
        usage = {}
        if os.path.exists(self.server.data_path):
            with open(self.server.data_path) as f:
                usage = json.load(f)
        month = datetime.date.today().strftime("%Y-%m")
        return usage, month, usage.get("months", {}).get(month, 0), usage.get("allowance", 25)

    def do_GET(self):
        if self.path != "/usage":
            return self.answer(404, {"error": "Ask for /usage or POST /scan."})
        _, _, used, allowance = self.usage()
        self.answer(200, {"used": used, "allowance": allowance})

    def do_POST(self):
        if self.path != "/scan":
            return self.answer(404, {"error": "POST the file to /scan."})
        data = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        usage, month, used, allowance = self.usage()
        if used >= allowance:
            return self.answer(402, {"error": f"This month's allowance of {allowance} AI scans is used up.", "used": used, "allowance": allowance})
        name = self.headers.get("X-File-Name", "").lower()
        text = pdf_text(data) if data.startswith(b"%PDF") else "" if name.endswith((".png", ".jpg", ".jpeg")) else data.decode("utf-8", "replace")
        result = read_receipt(text)
        if not result["lines"] and result["total"] in (None, 0):
            return self.answer(422, {"error": "No receipt text could be read from this file.", "used": used, "allowance": allowance})
        usage.setdefault("months", {})[month] = used + 1
        with open(self.server.data_path, "w") as f:
            json.dump(usage, f)
        self.answer(200, dict(result, used=used + 1, allowance=allowance))


if __name__ == "__main__":
    serve(Handler, "receipt scanner")

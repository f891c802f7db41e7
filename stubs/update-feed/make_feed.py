#!/usr/bin/env python3
"""Stand-in for ZentaVia's update feed (https://bookkeeping.example/resources/updates).

Packs a build of this program as a Velopack full package of the given version (`vpk pack`, the dotnet tool
`vpk`), which also writes releases.linux.json with the package's size and hashes, and signs each package with a
test Ed25519 key made here on first use (openssl): <package>.sig holds the base64 signature the program checks.
With --tamper the package is changed after signing and the feed's size and hashes rewritten to match, so only
the signature gives it away.

    python3 stubs/update-feed/make_feed.py OUT VERSION [--tamper]
    python3 -m http.server 8790 --bind 127.0.0.1 --directory OUT/feed
    ZENTAVIA_UPDATE_URL=http://127.0.0.1:8790 ZENTAVIA_UPDATE_PUBLIC_KEY=$(cat OUT/public-key.txt) \\
    ZENTAVIA_UPDATE_TEST_LOCATOR=1 dotnet run --project ZentaVia.csproj
"""
import base64, hashlib, json, os, subprocess, sys

out, version = os.path.abspath(sys.argv[1]), sys.argv[2]
root = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "..")
feed, publish, key = os.path.join(out, "feed"), os.path.join(out, "publish"), os.path.join(out, "update-key.pem")
os.makedirs(feed, exist_ok=True)

if not os.path.exists(key):
    subprocess.run(["openssl", "genpkey", "-algorithm", "ed25519", "-out", key], check=True)
der = subprocess.run(["openssl", "pkey", "-in", key, "-pubout", "-outform", "DER"], check=True, capture_output=True).stdout
with open(os.path.join(out, "public-key.txt"), "w") as f:
    f.write(base64.b64encode(der[-32:]).decode())

subprocess.run(["dotnet", "publish", os.path.join(root, "ZentaVia.csproj"), "-c", "Release", "-r", "linux-x64",
                "--self-contained", "false", f"-p:Version={version}", "-o", publish], check=True)
vpk = os.path.expanduser("~/.dotnet/tools/vpk")
subprocess.run([vpk if os.path.exists(vpk) else "vpk", "pack", "--packId", "ZentaViaApp", "--packVersion", version,
                "--packDir", publish, "--mainExe", "ZentaVia", "--channel", "linux", "--outputDir", feed], check=True)

package = os.path.join(feed, f"ZentaViaApp-{version}-linux-full.nupkg")
sig = subprocess.run(["openssl", "pkeyutl", "-sign", "-rawin", "-inkey", key, "-in", package],
                     check=True, capture_output=True).stdout
with open(package + ".sig", "w") as f:
    f.write(base64.b64encode(sig).decode())

if "--tamper" in sys.argv:
    with open(package, "ab") as f:
        f.write(b"tampered")
    data = open(package, "rb").read()
    releases = os.path.join(feed, "releases.linux.json")
    doc = json.load(open(releases))
    for asset in doc["Assets"]:
        if asset["FileName"] == os.path.basename(package):
            asset.update(Size=len(data), SHA1=hashlib.sha1(data).hexdigest().upper(),
                         SHA256=hashlib.sha256(data).hexdigest().upper())
    json.dump(doc, open(releases, "w"))
print(f"feed in {feed}; public key {open(os.path.join(out, 'public-key.txt')).read()}")

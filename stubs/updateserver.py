#!/usr/bin/env python3
# Stand-in for the update server at https://updates.example/game-updates, which can't be had here.
# It serves a releases folder laid out as <folder>/<komponente>/<kanal>/<name>-<version>.<ext>
# (an optional <file>.notes holds the release notes). Each manifest is worked out from the files
# on every request: latest = the highest version (compared as Aktualisierer.VergleicheVersion
# does), size and sha256 from the file, releaseId from the file's hash. The artifacts are served
# under /game-updates/files/<releaseId>/<fileName>, with Range requests answered by 206.
import argparse, hashlib, json, os, re, ssl
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

BASIS = "https://updates.example/game-updates"
KOMPONENTEN = ("game", "server", "launcher", "news")
KANAELE = ("stable", "dev")
DATEINAME = re.compile(r"^(.+?)-(\d[0-9A-Za-z.+-]*)\.([A-Za-z0-9]+)$")


def version_schluessel(version):
    # Segment by segment as numbers; a non-numeric segment counts as 0, missing ones too.
    teile = []
    for teil in re.split(r"[.+-]", version):
        teile.append(int(teil) if teil.isdigit() else 0)
    while teile and teile[-1] == 0:
        teile.pop()
    return teile


def sha256(pfad):
    h = hashlib.sha256()
    with open(pfad, "rb") as f:
        for block in iter(lambda: f.read(1 << 20), b""):
            h.update(block)
    return h.hexdigest()


def release_id(summe):
    # 36 characters of lowercase hex and '-', taken from the file's hash: a republished file gets a new id.
    return "-".join((summe[0:8], summe[8:12], summe[12:16], summe[16:20], summe[20:32]))


def neuestes(ordner, komponente, kanal):
    pfad = os.path.join(ordner, komponente, kanal)
    beste = None
    if os.path.isdir(pfad):
        for name in os.listdir(pfad):
            treffer = DATEINAME.match(name)
            datei = os.path.join(pfad, name)
            if not treffer or name.endswith(".notes") or not os.path.isfile(datei):
                continue
            schluessel = (version_schluessel(treffer.group(2)), os.path.getmtime(datei))
            if beste is None or schluessel > beste[0]:
                beste = (schluessel, treffer.group(2), datei)
    if beste is None:
        return None
    version, datei = beste[1], beste[2]
    summe = sha256(datei)
    rid = release_id(summe)
    notizen = ""
    if os.path.isfile(datei + ".notes"):
        with open(datei + ".notes", encoding="utf-8") as f:
            notizen = f.read().strip()
    name = os.path.basename(datei)
    return {"schemaVersion": 1, "releaseId": rid, "version": version, "notes": notizen,
            "artifact": {"url": "%s/files/%s/%s" % (BASIS, rid, name), "fileName": name,
                         "size": os.path.getsize(datei), "sha256": summe}}


class Anfrage(BaseHTTPRequestHandler):
    def antworten(self, status, daten, art="application/json", kopf=None):
        self.send_response(status)
        self.send_header("Content-Type", art)
        self.send_header("Content-Length", str(len(daten)))
        for k, v in (kopf or {}).items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(daten)

    def fehler(self, status, text):
        self.antworten(status, json.dumps({"error": text}).encode())

    def do_GET(self):
        ordner = self.server.ordner
        teile = self.path.split("?")[0].strip("/").split("/")
        if len(teile) == 7 and teile[:3] == ["game-updates", "v1", "game"] and teile[4] == "windows-x64" \
                and teile[6] == "latest.json" and teile[3] in KOMPONENTEN and teile[5] in KANAELE:
            manifest = neuestes(ordner, teile[3], teile[5])
            if manifest is None:
                return self.fehler(404, "no_release")
            return self.antworten(200, json.dumps(manifest).encode())
        if len(teile) == 4 and teile[:2] == ["game-updates", "files"]:
            for komponente in KOMPONENTEN:
                for kanal in KANAELE:
                    datei = os.path.join(ordner, komponente, kanal, teile[3])
                    if os.path.isfile(datei) and release_id(sha256(datei)) == teile[2]:
                        return self.senden(datei)
        return self.fehler(404, "unknown_path")

    def senden(self, datei):
        with open(datei, "rb") as f:
            daten = f.read()
        bereich = re.match(r"^bytes=(\d+)-$", self.headers.get("Range", ""))
        if bereich and not self.server.ohne_range:
            ab = int(bereich.group(1))
            if ab >= len(daten):
                return self.antworten(416, b"", "application/octet-stream", {"Content-Range": "bytes */%d" % len(daten)})
            return self.antworten(206, daten[ab:], "application/octet-stream",
                                  {"Content-Range": "bytes %d-%d/%d" % (ab, len(daten) - 1, len(daten))})
        self.antworten(200, daten, "application/octet-stream")


def main():
    a = argparse.ArgumentParser(description="Stand-in update server")
    a.add_argument("--ordner", required=True, help="the releases folder")
    a.add_argument("--zertifikat", required=True)
    a.add_argument("--schluessel", required=True)
    a.add_argument("--port", type=int, default=443)
    a.add_argument("--ohne-range", action="store_true", help="ignore Range and answer 200 with the whole file")
    o = a.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", o.port), Anfrage)
    server.ordner, server.ohne_range = os.path.abspath(o.ordner), o.ohne_range
    tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    tls.load_cert_chain(o.zertifikat, o.schluessel)
    server.socket = tls.wrap_socket(server.socket, server_side=True)
    print("Update-Server (Stand-in) auf https://127.0.0.1:%d, Ordner %s" % (o.port, server.ordner), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

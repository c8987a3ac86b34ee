"""Stand-in for the MEME RADAR local service, which is not in the repository (standard library only).

It serves, on a free loopback port written to the launcher's ready file, the reports kept as
<profile>/informes/<id>.json (a JSON list of objects) and their JSON and CSV exports. Sign-in is
not rebuilt: the service runs in demo mode. It exits once the launcher's process is gone.
"""
import csv
import io
import json
import logging
import os
import re
import threading
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DATA = os.environ["MEME_RADAR_DATA"]
READY = os.environ["MEME_RADAR_READY"]
PARENT = int(os.environ["MEME_RADAR_PARENT"])
REPORTS = os.path.join(DATA, "informes")
REPORT_ID = re.compile(r"^[0-9a-f]{8}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{12}$")
EXPORT = re.compile(r"^/informe/([0-9A-Fa-f-]{36})/exportar/(json|csv)$")
logging.basicConfig(filename=os.path.join(DATA, "servidor.log"), level=logging.INFO,
                    format="%(asctime)s %(message)s")


def report_ids():
    names = sorted(os.listdir(REPORTS)) if os.path.isdir(REPORTS) else []
    return [name[:-5] for name in names if name.endswith(".json") and REPORT_ID.match(name[:-5])]


def load(report_id):
    with open(os.path.join(REPORTS, report_id + ".json"), encoding="utf-8") as source:
        rows = json.load(source)
    if not isinstance(rows, list) or not all(isinstance(row, dict) for row in rows):
        raise ValueError("not a list of objects")
    return rows


def as_csv(rows):
    columns = []
    for row in rows:
        columns += [key for key in row if key not in columns]
    text = io.StringIO()
    writer = csv.DictWriter(text, fieldnames=columns, restval="")
    writer.writeheader()
    writer.writerows(rows)
    return text.getvalue()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?", 1)[0]
        if path == "/":
            return self.send_page(self.home())
        if path == "/acceso":
            return self.send_page("<h1>Acceso</h1><p>No se ha concedido acceso: el servicio funciona en modo demo.</p>")
        match = EXPORT.match(path)
        if not match:
            return self.send_error(404)
        try:
            report_id = str(uuid.UUID(match.group(1)))
            rows = load(report_id)
        except (ValueError, OSError):
            return self.send_error(404)
        if match.group(2) == "json":
            body, kind = json.dumps(rows, ensure_ascii=False, indent=2), "application/json"
        else:
            body, kind = as_csv(rows), "text/csv"
        name = "meme-radar-demo-%s.%s" % (report_id, match.group(2))
        self.send_body(body, kind + "; charset=utf-8", 'attachment; filename="%s"' % name)

    def home(self):
        items = []
        for report_id in report_ids():
            try:
                count = "%d filas" % len(load(report_id))
            except (ValueError, OSError):
                count = "no se puede leer"
            items.append('<li>Informe %s (%s) <a href="/informe/%s/exportar/json">Exportar JSON</a> '
                         '<a href="/informe/%s/exportar/csv">Exportar CSV</a></li>'
                         % (report_id, count, report_id, report_id))
        return ("<h1>MEME RADAR</h1><p>Modo demo</p><ul>%s</ul>"
                '<p><a href="/acceso/en-navegador">Acceder desde el navegador</a></p>'
                '<p><a href="https://solana.com/">Solana</a> '
                '<a href="https://explorer.solana.com/" target="_blank">Explorador de Solana</a></p>'
                % ("".join(items) or "<li>No hay informes.</li>"))

    def send_page(self, body):
        self.send_body('<!DOCTYPE html><html><head><meta charset="utf-8"><title>MEME RADAR</title></head>'
                       "<body>%s</body></html>" % body, "text/html; charset=utf-8")

    def send_body(self, text, kind, disposition=None):
        body = text.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        if disposition:
            self.send_header("Content-Disposition", disposition)
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        logging.info("%s %s", self.address_string(), format % args)


def watch_parent():
    while True:
        time.sleep(1)
        try:
            os.kill(PARENT, 0)
        except OSError:
            logging.info("launcher %d is gone; stopping", PARENT)
            os._exit(0)


def main():
    server = ThreadingHTTPServer(("127.0.0.1", 0), Handler)
    port = server.server_address[1]
    # Written under another name and then renamed, so the launcher never reads half a file.
    with open(READY + ".tmp", "w") as ready:
        ready.write(str(port))
    os.replace(READY + ".tmp", READY)
    logging.info("listening on 127.0.0.1:%d", port)
    threading.Thread(target=watch_parent, daemon=True).start()
    server.serve_forever()


if __name__ == "__main__":
    main()

#!/usr/bin/env python3
# Заглушка адресного сервиса FMAddress (AddressService.svc), которого нет в этом коммите. К нему обращается
# NORTALIN.Base.FMAclient (001_NORTALIN/src/Base/FMAclient.cs) по http://fma_ip:fma_http из config.cfg.
# Отвечает простым текстом (UTF-8) по данным файла addresses.txt рядом:
#   /AddressService.svc/getaddress?x=<долгота>&y=<широта>&lang=<язык> -> адрес ближайшего известного места
#       не дальше MAX_KM, иначе "Адрес не определен" (FMAclient заменяет его своим переводом AddressNotDefined);
#   /AddressService.svc/getgsmcoords?mcc=&mnc=&lac=&cid= -> "<широта>;<долгота>;<радиус>" известной соты, иначе "".
# Запуск: python3 stubs/AddressService/address_service.py [config.cfg] - слушает 127.0.0.1:<fma_http> (8009 по умолчанию);
# если порт уже занят (сервис запущен), сразу выходит.
import math, os, sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlparse, parse_qs

MAX_KM = 50
places, cells = [], {}
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "addresses.txt"), encoding="utf-8") as f:
    for line in f:
        p = line.rstrip("\n").split("\t")
        if p[0] == "place":
            places.append((float(p[1]), float(p[2]), p[3]))
        elif p[0] == "cell":
            cells[tuple(int(v) for v in p[1:5])] = ";".join(p[5:8])


def num(q, key):  # FMAclient пишет числа в текущей культуре: допускаем и запятую
    return float(q[key][0].replace(",", "."))


def km(lat1, lon1, lat2, lon2):  # расстояние по большому кругу
    a = math.sin(math.radians(lat2 - lat1) / 2) ** 2 + math.cos(math.radians(lat1)) * math.cos(math.radians(lat2)) * math.sin(math.radians(lon2 - lon1) / 2) ** 2
    return 6371 * 2 * math.asin(math.sqrt(a))


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        u = urlparse(self.path)
        q = parse_qs(u.query)
        try:
            if u.path == "/AddressService.svc/getaddress":
                lat, lon = num(q, "y"), num(q, "x")
                d, name = min((km(lat, lon, p[0], p[1]), p[2]) for p in places)
                body = name if d <= MAX_KM else "Адрес не определен"
            elif u.path == "/AddressService.svc/getgsmcoords":
                body = cells.get(tuple(int(q[k][0]) for k in ("mcc", "mnc", "lac", "cid")), "")
            else:
                self.send_error(404)
                return
        except (KeyError, ValueError):
            self.send_error(400)
            return
        data = body.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


port = 8009
cfg = sys.argv[1] if len(sys.argv) > 1 else "config.cfg"
if os.path.exists(cfg):
    for line in open(cfg, encoding="utf-8"):
        k, _, v = line.partition("=")
        if k.strip() == "fma_http":
            port = int(v)
try:
    server = HTTPServer(("127.0.0.1", port), Handler)
except OSError:  # порт занят: сервис уже запущен
    sys.exit(0)
server.serve_forever()

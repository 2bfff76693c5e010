#!/usr/bin/env python3
"""Stand-in for the timetable site (timetable.ekitan.com) and the nearest-station API
(map.simpleapi.net/stationapi). It is run as the HTTP proxy the program is pointed at
(http_proxy=http://127.0.0.1:PORT), so the program's own URLs arrive here unchanged. Every page is
computed from stations.json beside this file and the request, in the shape FormMain's parsers read.
Usage: python3 stubs/server.py [PORT]   (default 8089)"""
import json
import math
import os
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote_to_bytes, urlsplit

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "stations.json"), encoding="utf-8") as f:
    DATA = json.load(f)
DAYS = ["平日", "土曜", "休日"]


def query(raw, encoding):
    pairs = (p.split("=", 1) for p in raw.split("&") if "=" in p)
    return {k: unquote_to_bytes(v.replace("+", " ")).decode(encoding, "replace") for k, v in pairs}


def page(title, body):
    return '<html>\n<head>\n<meta charset="Shift_JIS">\n<title>%s</title>\n</head>\n<body>\n%s\n</body>\n</html>\n' % (title, body)


def time_search(args):
    name = args.get("SFNAME", "").strip()
    found = [s for s in DATA["stations"] if name and name in s["name"]]
    if "SFCODE" in args:
        found = [s for s in found if s["code"] == args["SFCODE"]]
    if not found:
        return page("エラー画面｜駅探", '<p class="error">駅が見つかりませんでした</p>')
    if len(found) > 1:
        options = "\n".join('<option value="%s">%s</option>' % (s["code"], s["name"]) for s in found)
        return page("駅候補｜駅探", '<table>\n<tr><td>駅候補があります。</td></tr>\n<tr><td><select name="SFCODE">\n%s\n</select></td></tr>\n</table>' % options)
    station = found[0]
    lines = []
    for line in station["lines"]:
        lines.append('<h3><span>%s</span></h3>' % line["name"])
        for d in line["directions"]:
            lines.append('<li><a href="/train/TimeStation/%s.shtml">%s</a></li>' % (d["code"], d["name"]))
    return page("%s駅 時刻表｜駅探" % station["name"], '<div class="detail_list">\n%s\n</div>\n<div class="banner"></div>' % "\n".join(lines))


def departures(direction, day):
    trains = {}
    for s in direction["services"]:
        every = s["every"][day]
        for hour in range(s["from"], s["to"] + 1):
            for minute in range(s["at"], 60, every):
                trains.setdefault(hour, []).append((minute, s["type"], s["dest"]))
    return sorted(trains.items())


def time_station(code, day):
    for station in DATA["stations"]:
        for line in station["lines"]:
            for d in line["directions"]:
                if d["code"] == code:
                    rows = ['<table summary="電車時刻表">', "<tr><th>時刻</th><td></td></tr>"]
                    for hour, trains in departures(d, day):
                        rows.append("<tr><th>%d</th><td>" % (hour % 24))
                        for minute, kind, dest in sorted(trains):
                            rows.append('<ul class="kncr" stnm="%s" lgkd="%s">' % (dest, kind))
                            rows.append("<li><span>[%s]</span><span>%s行</span></li>" % (kind, dest))
                            rows.append('<li class="min"><em>%02d</em></li></ul>' % minute)
                        rows.append("</td></tr>")
                    rows += ["</table>", "<!-- /[timetable] -->"]
                    title = "%s駅 %s %s %s 電車時刻表｜駅探" % (station["name"], line["name"], d["name"], DAYS[day])
                    return page(title, "\n".join(rows))
    return None


def nearest(args):
    lon, lat = float(args["x"]), float(args["y"])
    found = []
    for s in DATA["stations"]:
        dy = math.radians(s["lat"] - lat)
        dx = math.radians(s["lon"] - lon) * math.cos(math.radians(lat))
        km = 6371 * math.hypot(dx, dy)
        if km <= DATA["reach_km"]:
            found.append((km, s))
    items = "".join("<station><name>%s</name><line>%s</line><distance>%dm</distance></station>"
                    % (s["name"], s["lines"][0]["name"], km * 1000) for km, s in sorted(found, key=lambda f: f[0]))
    return '<?xml version="1.0" encoding="UTF-8"?>\n<result>%s</result>\n' % items


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        host = url.netloc or self.headers.get("Host", "")
        body, ctype, encoding = None, "text/html; charset=Shift_JIS", "shift_jis"
        try:
            if host.startswith("timetable.ekitan.com") and url.path == "/train/TimeSearch":
                body = time_search(query(url.query, "shift_jis"))
            elif host.startswith("timetable.ekitan.com"):
                m = re.match(r"^/train/TimeStation/(.+)_DW([012])\.shtml$", url.path)
                body = m and time_station(m.group(1), int(m.group(2)))
            elif host.startswith("map.simpleapi.net") and url.path == "/stationapi":
                body, ctype, encoding = nearest(query(url.query, "utf-8")), "text/xml; charset=UTF-8", "utf-8"
        except (KeyError, ValueError):
            body = None
        if body is None:
            self.send_error(404)
            return
        data = body.encode(encoding)
        self.send_response(200)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8089
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()

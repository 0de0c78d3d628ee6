#!/usr/bin/env python3
"""Stand-in for the product web services (UPCItemDB and Open Food, Beauty and Pet Food Facts) on a machine
without internet. It is an HTTP proxy on 127.0.0.1: a CONNECT to one of the four API hosts is answered with
TLS on a certificate made at start with openssl, and the requests inside are answered from catalogue.json.

Usage: python3 stubs/product_api.py PORT DIR
It writes DIR/cert.pem once it listens; clients use HTTPS_PROXY=http://127.0.0.1:PORT SSL_CERT_FILE=DIR/cert.pem
"""
import json
import os
import ssl
import subprocess
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HOSTS = {
    "api.upcitemdb.com": "upcitemdb",
    "world.openfoodfacts.org": "food",
    "world.openbeautyfacts.org": "beauty",
    "world.openpetfoodfacts.org": "pet",
}

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "catalogue.json"), encoding="utf-8") as f:
    CATALOGUE = json.load(f)


def known(service, code):
    return [p for p in CATALOGUE if service in p["services"] and p["code"] == code]


def matching(service, text):
    words = text.lower().split()
    return [p for p in CATALOGUE
            if service in p["services"] and words and all(w in p["title"].lower() for w in words)]


def upc_answer(products):
    return {"code": "OK", "total": len(products), "offset": 0, "items": [
        {"ean": p["code"].zfill(13), "upc": p["code"], "title": p["title"], "brand": p["brand"],
         "category": p["category"], "images": [p["image"]], "lowest_recorded_price": p["price"]}
        for p in products]}


def answer(service, path, query):
    """The JSON body for a request to one of the services, or None for a path it does not serve."""
    arg = lambda name: query.get(name, [""])[0]
    if service == "upcitemdb":
        if path == "/prod/trial/lookup":
            return upc_answer(known(service, arg("upc")))
        if path == "/prod/trial/search":
            return upc_answer(matching(service, arg("s")))
    elif path.startswith("/api/v0/product/") and path.endswith(".json"):
        code = path[len("/api/v0/product/"):-len(".json")]
        found = known(service, code)
        if not found:
            return {"code": code, "status": 0, "status_verbose": "product not found"}
        p = found[0]
        return {"code": code, "status": 1, "status_verbose": "product found", "product": {
            "product_name": p["title"], "brands": p["brand"], "categories": p["category"],
            "image_front_url": p["image"]}}
    elif service == "food" and path == "/cgi/search.pl":
        products = matching(service, arg("search_terms"))[:int(arg("page_size") or 24)]
        return {"count": len(products), "products": [
            {"code": p["code"], "id": p["code"], "product_name": p["title"]} for p in products]}
    return None


class ProxyHandler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tls = None
    service = None

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0]
        if host not in HOSTS:
            self.send_error(403, "Only the product API hosts are served")
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        self.connection = self.tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        self.service = HOSTS[host]
        self.close_connection = False
        while not self.close_connection:
            self.handle_one_request()

    def do_GET(self):
        url = urlsplit(self.path)
        body = answer(self.service, url.path, parse_qs(url.query)) if self.service else None
        if body is None:
            self.send_error(404)
            return
        data = json.dumps(body).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        sys.stderr.write("product-api stand-in: %s\n" % (format % args))


def main():
    port, folder = int(sys.argv[1]), sys.argv[2]
    key, cert = os.path.join(folder, "key.pem"), os.path.join(folder, "cert.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2",
                    "-subj", "/CN=Product API stand-in", "-keyout", key, "-out", cert + ".new",
                    "-addext", "subjectAltName=" + ",".join("DNS:" + h for h in HOSTS)],
                   check=True, capture_output=True)
    ProxyHandler.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ProxyHandler.tls.load_cert_chain(cert + ".new", key)
    server = ThreadingHTTPServer(("127.0.0.1", port), ProxyHandler)
    os.rename(cert + ".new", cert)
    server.serve_forever()


if __name__ == "__main__":
    main()

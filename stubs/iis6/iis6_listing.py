#!/usr/bin/env python3
"""Stand-in for an IIS 6 web server with directory browsing on: serves a real folder on 127.0.0.1,
its files as they are and its folders as listings in IIS 6's format, the page IIS6Directory parses.

Usage: python3 iis6_listing.py PORT [FOLDER]   (FOLDER defaults to the current one)
"""
import datetime
import html
import http.server
import os
import sys
import urllib.parse


class ListingHandler(http.server.SimpleHTTPRequestHandler):
    def list_directory(self, path):
        url = urllib.parse.urlsplit(self.path).path
        if not url.endswith("/"):
            url += "/"
        title = html.escape(f"127.0.0.1 - {url}")
        rows = [f'<A HREF="{html.escape(os.path.dirname(url.rstrip("/")) or "/")}">[To Parent Directory]</A><br><br>']
        for name in sorted(os.listdir(path), key=str.lower):
            full = os.path.join(path, name)
            written = datetime.datetime.fromtimestamp(os.path.getmtime(full))
            stamp = f"{written.month}/{written.day}/{written.year}  {written.strftime('%I:%M %p').lstrip('0'):>8}"
            is_folder = os.path.isdir(full)
            size = "       &lt;dir&gt;" if is_folder else str(os.path.getsize(full))
            href = urllib.parse.quote(url + name) + ("/" if is_folder else "")
            rows.append(f' {stamp} {size:>12} <A HREF="{href}">{html.escape(name)}</A><br>')
        page = (f"<html><head><title>{title}</title></head><body><H1>{title}</H1><hr>\r\n\r\n"
                f"<pre>{''.join(rows)}</pre><hr></body></html>").encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(page)))
        self.end_headers()
        self.wfile.write(page)


if __name__ == "__main__":
    folder = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else ".")
    handler = lambda *args: ListingHandler(*args, directory=folder)
    http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), handler).serve_forever()

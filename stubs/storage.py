#!/usr/bin/env python3
"""Stand-in for the remote storage service, which can't be had here.

A static file server on 127.0.0.1 (Python's http.server, which sends Content-Length) for the folder it is given:
the part list and parts that ClientFilesUrl and their Links name, and updates/latest.ver with
updates/<version>/game-files.zip for /update.

Usage: storage.py <folder> [port] [bytes per second]
The port defaults to 8642, the one the shipped ClientFilesUrl names. A rate sends each file at most that many
bytes a second, as a far server would, so that a download lasts long enough to pause and cancel.
"""
import functools, http.server, sys, time

class Handler(http.server.SimpleHTTPRequestHandler):
    rate = 0

    def copyfile(self, source, outputfile):
        if not self.rate:
            return super().copyfile(source, outputfile)
        while chunk := source.read(self.rate):
            outputfile.write(chunk)
            time.sleep(1)

if __name__ == "__main__":
    folder, port, Handler.rate = sys.argv[1], int(sys.argv[2]) if len(sys.argv) > 2 else 8642, int(sys.argv[3]) if len(sys.argv) > 3 else 0
    http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=folder)).serve_forever()

#!/usr/bin/env python3
# Stand-in for the release site that publishes the builds, for runs and tests on this machine.
# Usage: python3 stubs/site.py FOLDER [PORT]. FOLDER holds one sub-folder per release, named rN,
# with that release's files. Serves on 127.0.0.1 and prints the address to set KOLMAFIA_SITE to.
import http.server, os, re, sys

folder = sys.argv[1]
root = "/kolmafia/kolmafia/releases"


class Handler(http.server.BaseHTTPRequestHandler):
	def do_GET(self):
		if self.path == root:
			tags = sorted((int(n[1:]) for n in os.listdir(folder) if re.fullmatch(r"r\d+", n)), reverse=True)
			body = "".join('<a href="%s/tag/r%d">r%d</a>\n' % (root, n, n) for n in tags).encode()
			return self.answer(200, "text/html", body)
		m = re.fullmatch(re.escape(root) + r"/download/(r\d+)/([^/]+)", self.path)
		path = m and os.path.join(folder, m[1], m[2])
		if path and os.path.isfile(path):
			with open(path, "rb") as f:
				return self.answer(200, "application/java-archive", f.read())
		self.answer(404, "text/plain", b"Not Found\n")

	def answer(self, code, kind, body):
		self.send_response(code)
		self.send_header("Content-Type", kind)
		self.send_header("Content-Length", str(len(body)))
		self.end_headers()
		self.wfile.write(body)


server = http.server.HTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
print("http://127.0.0.1:%d" % server.server_port, flush=True)
server.serve_forever()

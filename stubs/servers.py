#!/usr/bin/python3
"""Stand-in for the developer's update server (downloads.example) and report server
(installer-reports.example): one HTTP server on 127.0.0.1.

  GET  /downloads/talletor-latest.json  release metadata for --version, in the schema that
                                        InstallerUpdates.Parse accepts (URLs as DownloadUrl builds them)
  POST /cgi-bin/talletor-report.cgi     stores the JSON body as STORE/report-<reportId>.json and
                                        answers 200 {"id": "<reportId>"}

usage: servers.py --version 0.7.0 [--port 8089] [--store DIR]
"""
import argparse, hashlib, http.server, json, os, re

ASSETS = {'windows-x86': 'TalleTor-Windows-x86-%s.exe', 'macos-arm64': 'TalleTor-macOS-osx-arm64-%s.zip',
          'macos-x64': 'TalleTor-macOS-osx-x64-%s.zip', 'android': 'TalleTor-android-%s.apk'}

def release(version):
    downloads = {}
    for platform, pattern in ASSETS.items():
        asset = pattern % version  # nothing is downloaded: the hash and size are placeholders
        downloads[platform] = {'url': 'https://downloads.example/downloads/' + asset,
                               'sha256': hashlib.sha256(asset.encode()).hexdigest(), 'bytes': 1048576}
    return {'schemaVersion': 1, 'version': version, 'downloads': downloads}

class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'  # answers "Expect: 100-continue" of .NET's HttpWebRequest at once

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.send_header('Connection', 'close')
        self.end_headers()
        self.wfile.write(data)
        self.close_connection = True

    def do_GET(self):
        if self.path.split('?')[0] == '/downloads/talletor-latest.json': self.answer(200, release(ARGS.version))
        else: self.answer(404, {'error': 'not found'})

    def do_POST(self):
        if self.path.split('?')[0] != '/cgi-bin/talletor-report.cgi': return self.answer(404, {'error': 'not found'})
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        try: report_id = json.loads(body.decode('utf-8'))['reportId']
        except (ValueError, KeyError, TypeError): return self.answer(400, {'error': 'invalid report'})
        name = re.sub(r'[^A-Za-z0-9-]', '_', str(report_id))[:100]
        with open(os.path.join(ARGS.store, 'report-%s.json' % name), 'wb') as f: f.write(body)
        self.answer(200, {'id': report_id})

if __name__ == '__main__':
    ap = argparse.ArgumentParser(description=__doc__.split('\n')[0])
    ap.add_argument('--version', required=True); ap.add_argument('--port', type=int, default=8089)
    ap.add_argument('--store', default='.')
    ARGS = ap.parse_args()
    os.makedirs(ARGS.store, exist_ok=True)
    http.server.ThreadingHTTPServer(('127.0.0.1', ARGS.port), Handler).serve_forever()

# Stand-in for the crash report web service ("ExceptionService", SOAP binding ExceptionServiceSoap in
# http://www.zallara.com/services/exceptionservice) that the shell's crash dialog sends reports to.
# GET on any path answers the discovery (DISCO) document naming this server as the SOAP address;
# POST of Report(key, details, comments) writes the report to a file in the reports folder.
#   python3 report_service.py [--port 8765] [--host localhost] [--reports DIR] [--fail]
# Point the shell at http://localhost:<port>/ ; --fail answers every Report with a SOAP fault.
import argparse
import http.server
import os
import xml.etree.ElementTree as ET
from datetime import datetime
from xml.sax.saxutils import escape

NS = "http://www.zallara.com/services/exceptionservice"
SOAP = "http://schemas.xmlsoap.org/soap/envelope/"


class Handler(http.server.BaseHTTPRequestHandler):
    def reply(self, status, body):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def envelope(self, body):
        return ('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="%s"><soap:Body>%s'
                '</soap:Body></soap:Envelope>' % (SOAP, body))

    def do_GET(self):
        address = "http://%s/" % self.headers.get("Host", "%s:%d" % self.server.server_address[:2])
        self.reply(200, '<?xml version="1.0" encoding="utf-8"?>'
                        '<discovery xmlns="http://schemas.xmlsoap.org/disco/">'
                        '<soap address="%s" xmlns:q1="%s" binding="q1:ExceptionServiceSoap" '
                        'xmlns="http://schemas.xmlsoap.org/disco/soap/" /></discovery>' % (escape(address), NS))

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        if self.server.fail:
            self.reply(500, self.envelope('<soap:Fault><faultcode>soap:Server</faultcode>'
                                          '<faultstring>The report service is refusing reports (--fail).</faultstring>'
                                          '</soap:Fault>'))
            return
        report = ET.fromstring(body).find(".//{%s}Report" % NS)
        if report is None:
            self.reply(400, self.envelope('<soap:Fault><faultcode>soap:Client</faultcode>'
                                          '<faultstring>No Report call in the request.</faultstring></soap:Fault>'))
            return
        os.makedirs(self.server.reports, exist_ok=True)
        name = os.path.join(self.server.reports, "report-%s.xml" % datetime.now().strftime("%Y%m%d-%H%M%S-%f"))
        root = ET.Element("report")
        for part in ("key", "details", "comments"):
            ET.SubElement(root, part).text = report.findtext("{%s}%s" % (NS, part)) or ""
        ET.ElementTree(root).write(name, encoding="utf-8", xml_declaration=True)
        print("report written to " + name, flush=True)
        self.reply(200, self.envelope('<ReportResponse xmlns="%s"><ReportResult>%s</ReportResult></ReportResponse>'
                                      % (NS, escape(os.path.basename(name)))))


def main():
    parser = argparse.ArgumentParser(description="Stand-in crash report service")
    parser.add_argument("--host", default="localhost")
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--reports", default="reports", help="folder the received reports are written to")
    parser.add_argument("--fail", action="store_true", help="answer every Report with a SOAP fault")
    args = parser.parse_args()
    server = http.server.HTTPServer((args.host, args.port), Handler)
    server.reports = args.reports
    server.fail = args.fail
    print("report service on http://%s:%d/ writing to %s" % (args.host, server.server_address[1], args.reports), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

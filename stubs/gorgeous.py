#!/usr/bin/env python3
"""Stand-in for the vendor's Gorgeous web service (class WS), for the Smile Store Service.

SOAP 1.1, document/literal, the two operations that the service calls:
SendSMS2 records each SMS as one line in the SMS file and on standard output;
GetPostCodeList answers from the postcode data file (CSV). The service reaches it
through http_proxy, with WS's own URL in the request line.

usage: gorgeous.py PORT SMS_FILE POSTCODES_CSV
"""
import csv
import http.server
import sys
import threading
import xml.etree.ElementTree as ET
from xml.sax.saxutils import escape

NS = 'http://www.clinicsoftware.example/'
ENVELOPE = ('<?xml version="1.0" encoding="utf-8"?>'
            '<soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"'
            ' xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance"'
            ' xmlns:xsd="http://www.w3.org/2001/XMLSchema"><soap:Body>%s</soap:Body></soap:Envelope>')
FIELDS = ['ID', 'PostCodeName', 'Suburb', 'StateCode', 'StateName', 'Category', 'Deleted', 'Version']
lock = threading.Lock()


def send_sms2(args):
    line = '\t'.join(args.get(k, '') for k in ('RegoCode', 'Mobile', 'Message', 'ReplyEmail'))
    with lock, open(sms_file, 'a') as f:
        f.write(line + '\n')
    print('SMS', line, flush=True)
    return '<SendSMS2Result>1</SendSMS2Result>'


def get_post_code_list(args):
    with open(postcodes) as f:
        rows = list(csv.DictReader(f))
    asked = int(args.get('CurrentVersion') or 0)
    current = max([int(r['Version']) for r in rows] + [asked])
    items = ''.join('<anyType xsi:type="PostCode">%s</anyType>'
                    % ''.join('<%s>%s</%s>' % (k, escape(r[k]), k) for k in FIELDS)
                    for r in rows if int(r['Version']) > asked)
    return ('<GetPostCodeListResult><CurrentVersion>%d</CurrentVersion><PostCodes>%s</PostCodes>'
            '</GetPostCodeListResult>' % (current, items))


OPERATIONS = {'SendSMS2': send_sms2, 'GetPostCodeList': get_post_code_list}


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        operation = self.headers.get('SOAPAction', '').strip('"')[len(NS):]
        body = ET.fromstring(self.rfile.read(int(self.headers['Content-Length'])))
        request = body.find('.//{%s}%s' % (NS, operation))
        if operation not in OPERATIONS or request is None:
            self.answer(500, '<soap:Fault><faultcode>soap:Client</faultcode><faultstring>Unknown operation %s'
                             '</faultstring></soap:Fault>' % escape(operation))
            return
        args = {child.tag[len(NS) + 2:]: child.text or '' for child in request}
        result = OPERATIONS[operation](args)
        self.answer(200, '<%sResponse xmlns="%s">%s</%sResponse>' % (operation, NS, result, operation))

    def answer(self, status, content):
        data = (ENVELOPE % content).encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', 'text/xml; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == '__main__':
    port, sms_file, postcodes = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    print('Gorgeous web service stand-in on 127.0.0.1:%d' % port, flush=True)
    http.server.ThreadingHTTPServer(('127.0.0.1', port), Handler).serve_forever()

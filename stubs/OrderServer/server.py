#!/usr/bin/env python3
# Stand-in for the web-to-print order server that AWI talks to: its REST API, order files, report
# PDFs, brand logo and SignalR 2 hub "applicationHub"; also plain stand-ins for a JMF printer
# (POST /jmf...) and an Onyx RIP (POST /onyx/printers/{device}/jobs). Everything is computed from
# the data folder (--data) and from what the client sends; changes are kept in <data>/state.json
# and <data>/received/. Standard library only.
import argparse, datetime as dt, hashlib, html, json, math, os, re, secrets, struct, sys, threading, time
import urllib.parse as up, urllib.request, uuid, zlib
import xml.etree.ElementTree as ET
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler

D = '.'
COND = threading.Condition()
CACHE, SEEN, TOKENS, CONNS, MSGS = {}, {}, {}, {}, []  # MSGS: (seq, subscriber id, hub message)
STATE = {'Stages': {}}
MEANINGS = ('none EstimateClarification Quote QuoteAcceptance OrderReceived Prepress notUsed6 notUsed7 Press '
            'Bindery Special Shipping OrderCompleted OrderCancelled NoneItem EstimateRequest').split()
FILE_KINDS = 'Assets AssetsExternal AssetsLocal ProductionFiles ProductionPreviews ProductionProofs Uploads Other UploadPreviews'.split()


class Err(Exception):
    def __init__(self, code, msg=''):
        self.code, self.msg = code, msg


def J(name):  # a data file, re-read when it changes
    p = os.path.join(D, name + '.json')
    m = os.stat(p).st_mtime
    if CACHE.get(name, (None,))[0] != m:
        with open(p, encoding='utf-8') as f:
            d = json.load(f)
        CACHE[name] = (m, d.get(name.title(), d))  # {"_about": ..., "Sites": [...]} -> the list
    return CACHE[name][1]


def iso(t):
    return dt.datetime.fromtimestamp(t, dt.timezone.utc).strftime('%Y-%m-%dT%H:%M:%SZ')


def ptime(s):  # .NET DateTime JSON -> epoch seconds (no offset = UTC)
    m = re.match(r'(\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d)(\.\d+)?(Z|[+-]\d\d:\d\d)?', s or '')
    if not m:
        raise Err(400, 'bad date ' + str(s))
    return dt.datetime.fromisoformat(m[1] + (m[3] or 'Z').replace('Z', '+00:00')).timestamp() + float(m[2] or 0)


def same(a, b):
    return str(a).lower() == str(b).lower()


def find(lst, key, val):
    return next((x for x in lst if same(x.get(key), val)), None)


# ---------- orders folder: load, watch, signal ----------

def scan(signal=True):
    od = os.path.join(D, 'orders')
    names = {f for f in os.listdir(od) if f.endswith('.json')}
    for f in sorted(names):
        m = os.stat(os.path.join(od, f)).st_mtime
        old = SEEN.get(f)
        if old and old[0] == m:
            continue
        try:
            with open(os.path.join(od, f), encoding='utf-8') as fh:
                o = json.load(fh)
        except ValueError:
            continue  # half written: try again on the next pass
        first = old[1] if old else time.time()
        o.setdefault('OrderID', str(uuid.uuid5(uuid.NAMESPACE_OID, f'order {o["OrderNumber"]}')))  # ids may be left out
        for i in o.get('OrderItems', []):
            i.setdefault('ItemId', str(uuid.uuid5(uuid.NAMESPACE_OID, f'item {o["OrderNumber"]}-{i["Seq"]}')))
        o['_date'] = ptime(o['OrderDate']) if o.get('OrderDate') else first - 86400 * o.get('DaysAgo', 0)
        known = {v[2]['OrderNumber'] for v in SEEN.values()}
        SEEN[f] = (m, first, o)
        if signal:
            fire(old and old[2], o, known)
    for f in set(SEEN) - names:
        del SEEN[f]


def fire(a, o, known):  # a: the file's previous content; known: order numbers seen before
    if o['OrderNumber'] not in known:
        return push('OrderPlaced', o)
    if not a or a['OrderNumber'] != o['OrderNumber']:
        return
    if o.get('IsPaid') and not a.get('IsPaid'):
        push('PaymentReceived', o)
    before = {i['Seq']: i for i in a.get('OrderItems', [])}
    for i in o.get('OrderItems', []):
        for k, kind in (('IsApproved', 'OrderItemApproved'), ('IsDenied', 'OrderItemDenied')):
            if i.get(k) and not before.get(i['Seq'], {}).get(k):
                push(kind, o, i)


def push(kind, o, i=None):
    s = find(J('sites'), 'SiteId', o['SiteID']) or {}
    data = {'OrderId': o['OrderID'], 'OrderNumber': o['OrderNumber'], 'SiteId': o['SiteID'], 'SiteName': s.get('SiteName')}
    if i:
        data.update(OrderItemId=i['ItemId'], OrderItemSeq=i['Seq'])
    arg = json.dumps({'Type': kind, 'Timestamp': iso(time.time()), 'Data': data})
    with COND:
        MSGS.append((len(MSGS) + 1, str(s.get('SubscriberId')).lower(), {'H': 'applicationHub', 'M': kind, 'A': [arg]}))
        COND.notify_all()
    log(f'signal {kind} order {o["OrderNumber"]}' + (f' item {i["Seq"]}' if i else ''))


def watch():
    while True:
        time.sleep(1)
        try:
            scan()
        except Exception as e:
            log(f'watch: {e!r}')


def orders_of(sub):
    sites = {s['SiteId'].lower() for s in J('sites') if same(s['SubscriberId'], sub)}
    return sorted((v[2] for v in list(SEEN.values()) if v[2]['SiteID'].lower() in sites), key=lambda o: o['OrderNumber'])


def find_item(sub, iid):
    for o in orders_of(sub):
        i = find(o['OrderItems'], 'ItemId', iid)
        if i:
            return o, i
    raise Err(404, 'no such order item')


# ---------- workflow stages ----------

def stages(sub):
    st = J('stages')
    return st['Standard'] + [c for c in st['Custom'] if same(c['SubscriberId'], sub)]


def stage_out(s):
    std = find(J('stages')['Standard'], 'Meaning', s['Meaning']) or {}
    return {'WorkflowStageId': s['WorkflowStageId'], 'WorkflowMeaningId': s.get('WorkflowMeaningId', std.get('WorkflowMeaningId')),
            'PrinterStage': s['PrinterStage'], 'CustomerStage': s.get('CustomerStage', s['PrinterStage']),
            'Description': s.get('Description'), 'Meaning': s['Meaning'], 'Department': s.get('Department')}


def item_stage(sub, i):
    sid = STATE['Stages'].get(i['ItemId'].lower(), {}).get('WorkflowStageId') or i.get('WorkflowStageId')
    return find(stages(sub), 'WorkflowStageId', sid) or find(J('stages')['Standard'], 'Meaning', 'OrderReceived')


def save_state():
    p = os.path.join(D, 'state.json')
    with open(p + '.tmp', 'w', encoding='utf-8') as f:
        json.dump(STATE, f, indent=1)
    os.replace(p + '.tmp', p)


# ---------- JSON shapes ----------

def site_of(o):
    return find(J('sites'), 'SiteId', o['SiteID']) or {}


def user_out(c):
    return {k: c.get(k) for k in ('UserId', 'Login', 'Email', 'FirstName', 'LastName', 'Phone', 'MisId')} | {
        'UserCustomProfileFields': [{'AttributeName': k, 'AttributeValue': v, 'IsActive': True, 'IsDisplay': True}
                                    for k, v in c.get('ProfileFields', {}).items()]}


def product_out(p):
    return {k: v for k, v in p.items() if k != 'Attributes'} | {'IsActive': True, 'Attributes': [
        {'ProductId': p['ProductId'], 'AttributeId': str(uuid.uuid5(uuid.NAMESPACE_URL, k)), 'AttributeValue': v,
         'SubscriberAttribute': {'AttributeName': k, 'AttributeId': str(uuid.uuid5(uuid.NAMESPACE_URL, k))}}
        for k, v in p.get('Attributes', {}).items()]}


def item_out(o, i, base, sub):
    p = find(J('products'), 'ProductId', i['ProductId']) or {}
    s, c, st = site_of(o), find(J('customers'), 'UserId', o['UserId']) or {}, item_stage(sub, i)
    q, price = i.get('Quantity', 1), i.get('Price', 0)
    files = {k: [base + '/files/' + up.quote(f) for f in i.get('Files', {}).get(k, [])] for k in FILE_KINDS}
    return {'OrderID': o['OrderID'], 'ItemId': i['ItemId'], 'Seq': i['Seq'], 'ProductId': i['ProductId'],
            'ProductName': p.get('ProductName'), 'ItemName': i.get('ItemName'), 'Notes': i.get('Notes'),
            'ProductUrl': f"http://{s.get('Domains', ['-'])[0]}/products/{re.sub('[^a-z0-9]+', '-', str(p.get('ProductName')).lower())}",
            'Quantity': q, 'TotalItems': q, 'Price': price, 'Total': price, 'Status': st['PrinterStage'],
            'StatusMeaning': MEANINGS.index(st['Meaning']), 'IsApproved': bool(i.get('IsApproved')),
            'IsDenied': bool(i.get('IsDenied')), 'IsPaid': bool(o.get('IsPaid')), 'IsApprovedWithModifications': False,
            'PrintersPartNumber': p.get('PrintersPartNum'), 'PublicPartNumber': p.get('PublicPartNum'),
            'CultureCode': s.get('Culture'), 'ShipTo': c.get('ShipTo'), 'EDocInfo': None, 'Files': files, 'ShippingType': 'Ship',
            'ShippingMethod': i.get('ShippingMethod', o.get('ShippingMethod')), 'Shipments': i.get('Shipments', []),
            'PricingParameters': {'Quantities': [q], 'Options': [], 'NotValid': False, 'Attributes':
                                  [{'Key': k, 'Value': v} for k, v in i.get('Attributes', {}).items()]}}


def order_out(o, base, sub):
    s, c = site_of(o), find(J('customers'), 'UserId', o['UserId']) or {}
    items = [item_out(o, i, base, sub) for i in o['OrderItems']]
    total = sum(i['Total'] for i in items)
    return {'OrderID': o['OrderID'], 'OrderNumber': o['OrderNumber'], 'SiteID': o['SiteID'], 'SiteName': s.get('SiteName'),
            'SiteDomain': s.get('Domains', [None])[0], 'PONumber': o.get('PONumber'), 'Notes': o.get('Notes'),
            'OrderDate': iso(o['_date']), 'Timezone': None, 'OrderedBy': user_out(c), 'OrderShipTo': c.get('ShipTo'),
            'BillTo': c.get('BillTo'), 'PrintLocation': o.get('PrintLocation'), 'LocationCode': o.get('LocationCode'),
            'PaymentMethodName': o.get('PaymentMethod'), 'NumberOfItems': len(items), 'SubTotal': total,
            'Total': total, 'Tax': 0, 'Shipping': 0, 'OrderItems': items}


# ---------- generated files: PDF and PNG ----------

def pdf(lines, note=b''):
    esc = lambda t: str(t).replace('\\', '\\\\').replace('(', '\\(').replace(')', '\\)')
    pages = [lines[k:k + 56] for k in range(0, max(len(lines), 1), 56)]
    n = len(pages)
    objs = [b'<< /Type /Catalog /Pages 2 0 R >>',
            ('<< /Type /Pages /Count %d /Kids [%s] >>' % (n, ' '.join('%d 0 R' % (4 + 2 * k) for k in range(n)))).encode(),
            b'<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>']
    for k, pg in enumerate(pages):
        text = 'BT /F1 10 Tf 13 TL 50 805 Td ' + ' '.join(f"({esc(t)}) '" for t in pg) + f" ET BT /F1 8 Tf 50 30 Td (Page {k + 1} of {n}) Tj ET"
        body = text.encode('cp1252', 'replace')
        objs += [('<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> '
                  '/Contents %d 0 R >>' % (5 + 2 * k)).encode(),
                 b'<< /Length %d >>\nstream\n' % len(body) + body + b'\nendstream']
    out, offs = bytearray(b'%PDF-1.4\n' + note), []
    for k, ob in enumerate(objs):
        offs.append(len(out))
        out += b'%d 0 obj\n' % (k + 1) + ob + b'\nendobj\n'
    x = len(out)
    out += b'xref\n0 %d\n0000000000 65535 f \n' % (len(objs) + 1) + b''.join(b'%010d 00000 n \n' % f for f in offs)
    out += b'trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%d\n%%%%EOF\n' % (len(objs) + 1, x)
    return bytes(out)


def png(color, w=64, h=64):
    c = bytes.fromhex(color.lstrip('#'))
    rows = b''.join(b'\0' + b''.join(c if 8 < x < w - 8 and 8 < y < h - 8 and (x // 8 + y // 8) % 2 else b'\xff\xff\xff'
                                     for x in range(w)) for y in range(h))
    chunk = lambda t, d: struct.pack('>I', len(d)) + t + d + struct.pack('>I', zlib.crc32(t + d))
    return (b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', w, h, 8, 2, 0, 0, 0))
            + chunk(b'IDAT', zlib.compress(rows)) + chunk(b'IEND', b''))


def addr_lines(title, a):
    a = a or {}
    return [title + ':', '   ' + ' '.join(filter(None, [a.get('FirstName'), a.get('LastName'), a.get('Business')])),
            '   ' + ', '.join(filter(None, [a.get('Address1'), a.get('City'), a.get('StateProvince'), a.get('Postal'), a.get('Country')]))]


def report(o, items, kind, base, sub):
    oo = order_out(o, base, sub)
    by = oo['OrderedBy']
    head = [re.sub(r'\B([A-Z])', r' \1', kind) + f' - Order {o["OrderNumber"]}', '', f'Order date: {oo["OrderDate"]}', f'Site: {oo["SiteName"]} ({oo["SiteDomain"]})',
            f'Ordered by: {by["FirstName"]} {by["LastName"]} <{by["Email"]}>', f'PO number: {oo["PONumber"] or "-"}',
            f'Paid: {"yes" if o.get("IsPaid") else "no"}', '']
    its = [x for x in oo['OrderItems'] if x['ItemId'] in items]
    if kind in ('ItemDetail', 'OrderDetail'):
        body = []
        for x in its:
            body += [f'Item {o["OrderNumber"]}-{x["Seq"]}: {x["ItemName"]}', f'   Product: {x["ProductName"]} (part {x["PrintersPartNumber"]})',
                     f'   Quantity: {x["Quantity"]}   Price: {x["Price"]:.2f}   Status: {x["Status"]}']
            body += [f'   {a["Key"]}: {a["Value"]}' for a in x['PricingParameters']['Attributes']]
            body += [f'   File: {u.rsplit("/", 1)[-1]}' for k in FILE_KINDS for u in x['Files'][k]] + ['']
        return head + addr_lines('Ship to', oo['OrderShipTo']) + [''] + body
    if kind == 'PickList':
        return head + ['[ ]  Item   Qty     Part          Product'] + [
            f'[ ]  {x["Seq"]:<6} {x["Quantity"]:<7} {x["PrintersPartNumber"] or "-":<13} {x["ProductName"]}' for x in its] + [''] + addr_lines('Ship to', oo['OrderShipTo'])
    if kind == 'OrderDetailCompact':
        return head + [f'{x["Seq"]}. {x["ItemName"]} | {x["ProductName"]} | qty {x["Quantity"]} | {x["Price"]:.2f} | {x["Status"]}' for x in its]
    if kind in ('OrderSummary', 'OrderSummaryCompact'):
        more = [] if kind.endswith('Compact') else addr_lines('Bill to', oo['BillTo']) + addr_lines('Ship to', oo['OrderShipTo']) + ['']
        return head + more + [f'Items: {len(its)}', f'Quantity: {sum(x["Quantity"] for x in its)}', f'Total: {oo["Total"]:.2f}']
    raise Err(400, 'unknown reportType')


# ---------- request helpers ----------

def multipart(h, body):
    m = re.search(r'boundary="?([^";]+)', h.headers.get('Content-Type', ''))
    if not m:
        raise Err(400, 'multipart expected')
    parts = {}
    for p in body.split(b'--' + m[1].encode())[1:-1]:
        head, _, data = p.partition(b'\r\n\r\n')
        name, fn = re.search(rb'[; ]name="?([^";\r\n]+)', head), re.search(rb'filename="?([^";\r\n]+)', head)
        if name:
            parts[name[1].decode()] = (fn[1].decode() if fn else None, data[:-2] if data.endswith(b'\r\n') else data)
    return parts


def safe(name):
    return re.sub(r'[^\w.\-]+', '_', os.path.basename(name or 'file')) or 'file'


def store(sub, name, data):
    d = os.path.join(D, 'received', sub)
    os.makedirs(os.path.dirname(os.path.join(d, name)), exist_ok=True)
    with open(os.path.join(d, name), 'wb') as f:
        f.write(data)
    return os.path.join(d, name)


def stamp():
    return dt.datetime.now().strftime('%Y%m%d-%H%M%S-') + secrets.token_hex(2)


def sess_for(tok):
    s = TOKENS.get(tok or '')
    if not s:
        raise Err(401, 'invalid token')
    return s


def domain_site(sub, domain):
    s = next((s for s in J('sites') if same(s['SubscriberId'], sub) and any(same(d, domain) for d in s['Domains'])), None)
    if not s:
        raise Err(404, 'unknown site domain')
    return s


def log(msg):
    sys.stderr.write(time.strftime('%H:%M:%S ') + msg + '\n')


# ---------- REST handlers: (h, groups, query, body, session) -> object | (code, bytes, type) ----------

def login_user(b):
    u = find(J('logins'), 'UserName', b.get('UserName'))
    return u if u and u['Password'] == b.get('Password') else None


def sub_data(s):
    return {k: s.get(k) for k in ('SubscriberId', 'SubscriberName', 'Domain', 'ShortName', 'PlanName', 'Version')} | {'IsActive': True}


def h_subscribers(h, g, q, b, s):
    u = login_user(b)
    subs = [find(J('subscribers'), 'SubscriberId', i) for i in (u['Subscribers'] if u else [])]
    return {'Valid': bool(u), 'Subscribers': [sub_data(x) for x in subs if x]}


def h_token(h, g, q, b, s):
    u = login_user(b)
    if not u:
        return {'Code': 401, 'Message': 'Invalid user name or password.', 'Data': None}
    if not any(same(x, b.get('SubscriberId')) for x in u['Subscribers']):
        return {'Code': 403, 'Message': 'The user has no access to this subscriber.', 'Data': None}
    m = re.match(r'AWI (\S+) \((.*)\)$', h.headers.get('Application', ''))
    sig = m and hashlib.sha256(f'AWI{m[1]} {up.unquote_plus(m[2])}{b.get("ConsumerId")}AWI'.encode('ascii', 'replace')).hexdigest()
    if not sig or sig != h.headers.get('AWISignature', '').lower():
        return {'Code': 403, 'Message': 'Unknown application (Application/AWISignature headers do not match).', 'Data': None}
    tok = secrets.token_urlsafe(24)
    TOKENS[tok] = {'user': u['UserName'], 'sub': str(b['SubscriberId']).lower()}
    return {'Code': 200, 'Message': '', 'Data': tok}


def h_token_status(h, g, q, b, s):
    return {'Valid': q.get('token') in TOKENS}


def subscriber(sid, s):
    if not same(sid, s['sub']) and not any(same(sid, x) for x in find(J('logins'), 'UserName', s['user'])['Subscribers']):
        raise Err(403, 'not your subscriber')
    return find(J('subscribers'), 'SubscriberId', sid) or {}


def h_brand(h, g, q, b, s):
    br = subscriber(q.get('subscriberId'), s).get('Brand', {})
    return {k: v for k, v in br.items() if k != 'Color'} | {'AdminUrl': f'http://{h.headers["Host"]}'}


def h_custom_stages(h, g, q, b, s):
    subscriber(g[0], s)
    return [stage_out(c) for c in J('stages')['Custom'] if same(c['SubscriberId'], g[0])]


def h_subscriber(h, g, q, b, s):
    x = subscriber(s['sub'], s)
    return sub_data(x) | {k: x.get(k) for k in ('TZ', 'Culture')} | {'BrandId': x['Brand']['BrandId'], 'Sites': [
        h_siteinfo(h, [t['SiteId']], q, b, s) for t in J('sites') if same(t['SubscriberId'], s['sub'])]}


def h_perms(h, g, q, b, s):
    return subscriber(s['sub'], s).get('Permissions', {})


def h_orders(h, g, q, b, s):
    if not isinstance(b, dict):
        raise Err(400, 'filter expected')
    lo, hi = ptime(b.get('StartDate')), ptime(b.get('EndDate'))
    found = [o for o in orders_of(s['sub']) if lo <= o['_date'] <= hi]
    for f in b.get('Filters') or []:
        if same(f.get('Column'), 'PrinterOrderId') and str(f.get('Operator', 'isequalto')).lower() in ('isequalto', 'eq'):
            found = [o for o in found if str(o['OrderNumber']) == str(f.get('Value'))]
    size = max(int(q.get('pageSize') or 20), 1)
    pages = max(1, math.ceil(len(found) / size))
    n = min(max(int(q.get('pageNumber') or 1), 1), pages)  # 1-based; 0 and past-the-end ask the nearest page
    base = f'http://{h.headers["Host"]}'
    return {'Items': [order_out(o, base, s['sub']) for o in found[(n - 1) * size:n * size]], 'PageNumber': n,
            'PageSize': size, 'TotalItems': len(found), 'TotalPages': pages}


def h_siteinfo(h, g, q, b, s):
    t = find(J('sites'), 'SiteId', g[0])
    if not t or not same(t['SubscriberId'], s['sub']):
        raise Err(404, 'no such site')
    return {k: v for k, v in t.items() if k != 'Domains'} | {'IsActive': True, 'PrimaryDomain': t['Domains'][0],
            'Url': 'http://' + t['Domains'][0], 'SiteDomains': [{'SiteId': t['SiteId'], 'Domain': d, 'IsHTTPS': False,
                                                                 'IsCanonical': k == 0} for k, d in enumerate(t['Domains'])]}


def h_product(h, g, q, b, s):
    p = find(J('products'), 'ProductId', g[1])
    if not p or not same(p['SiteId'], domain_site(s['sub'], g[0])['SiteId']):
        raise Err(404, 'no such product')
    return product_out(p)


def customer(s, domain, uid):
    c = find(J('customers'), 'UserId', uid)
    if not c or not same(c['SiteId'], domain_site(s['sub'], domain)['SiteId']):
        raise Err(404, 'no such user')
    return c


def h_user(h, g, q, b, s):
    return user_out(customer(s, g[0], g[1]))


def h_address(h, g, q, b, s):
    c = customer(s, g[0], q.get('userid'))
    a = c.get({'defaultshipping': 'ShipTo', 'defaultbilling': 'BillTo'}.get(str(q.get('AddressOption')).lower(), '-'))
    return [a | {'UserId': None}] if a else []


def h_get_stage(h, g, q, b, s):
    find_item(s['sub'], q.get('orderItemId'))
    st = find(J('stages')['Standard'], 'WorkflowMeaningId', q.get('meaningID'))
    return stage_out(st) if st else None


def h_put_stage(h, g, q, b, s):
    o, i = find_item(s['sub'], q.get('orderItemId'))
    st = find(stages(s['sub']), 'WorkflowStageId', q.get('workflowStageId'))
    if not st or not any(same(d, g[0]) for d in site_of(o)['Domains']):
        raise Err(404, 'no such workflow stage or site')
    with COND:
        STATE['Stages'][i['ItemId'].lower()] = {'WorkflowStageId': st['WorkflowStageId'], 'Notes': q.get('Notes'),
                                                'Date': iso(time.time()), 'By': s['user']}
        save_state()
    log(f'stage of {o["OrderNumber"]}-{i["Seq"]} -> {st["PrinterStage"]}')
    return {'OrderItemId': i['ItemId'], 'Status': st['PrinterStage'], 'StatusMeaning': MEANINGS.index(st['Meaning'])}


def h_report(h, g, q, b, s):
    base, kind = f'http://{h.headers["Host"]}', q.get('reportType', '')
    if q.get('itemId'):
        o, i = find_item(s['sub'], q['itemId'])
        items = [i['ItemId']]
    else:
        o = next((o for o in orders_of(s['sub']) if str(o['OrderNumber']) == q.get('orderNumber')), None)
        if not o:
            raise Err(404, 'no such order')
        items = [i['ItemId'] for i in o['OrderItems']]
    return 200, pdf(report(o, items, kind, base, s['sub'])), 'application/pdf'


def h_legacy(h, g, q, b, s):
    o = next((o for o in orders_of(s['sub']) if same(o['OrderID'], q.get('orderid'))), None)
    if not o:
        raise Err(404, 'no such order')
    oo, c = order_out(o, f'http://{h.headers["Host"]}', s['sub']), find(J('customers'), 'UserId', o['UserId']) or {}
    items = []
    for x in oo['OrderItems']:
        if q.get('orderitemid') and not same(x['ItemId'], q['orderitemid']):
            continue
        p = product_out(find(J('products'), 'ProductId', x['ProductId']) or {'ProductId': x['ProductId']})
        items.append(x | {'Quantity': int(x['Quantity']), 'TotalItems': int(x['Quantity']), 'LastStatusdate': oo['OrderDate'],
                          'RequestedDelivery': oo['OrderDate'], 'CustomerStage': x['Status'], 'PricingParameters': None,
                          'OrderItemFiles': [{'FileName': u.rsplit('/', 1)[-1], 'RelativePathName': k + '/' + u.rsplit('/', 1)[-1],
                                              'DownloadURL': u, 'IsGeneratedFile': False} for k in FILE_KINDS for u in x['Files'][k]],
                          'ProductAttributes': [{'AttributeId': a['AttributeId'], 'AttributeName': a['SubscriberAttribute']['AttributeName'],
                                                 'AttributeValue': a['AttributeValue']} for a in p['Attributes']]})
    return {k: oo[k] for k in ('OrderID', 'OrderNumber', 'OrderDate', 'PONumber', 'BillTo', 'OrderShipTo', 'Total',
                               'Shipping', 'SiteDomain', 'SiteID', 'Notes')} | {
        'OrderedBy': oo['OrderedBy'] | {'IsActive': True}, 'Subtotal': oo['SubTotal'], 'OrderItems': items, 'Forms': [],
        'Payments': [], 'IsPayComplete': bool(o.get('IsPaid')), 'SiteCulture': site_of(o).get('Culture'),
        'SiteMIsID': site_of(o).get('MisId'), 'CheckoutPaymentMethodName': o.get('PaymentMethod')}


def h_jdf_upload(h, g, q, b, s):
    try:
        o, i = find_item(s['sub'], g[0])
    except Err:
        return 404, b'', 'text/plain'  # empty body: the client reads the body as the URL
    fn, data = multipart(h, b).get('file', (None, None))
    if data is None:
        return 400, b'', 'text/plain'
    name = f'{i["ItemId"].lower()}/{safe(fn)}'
    store('jdf', name, data)
    log(f'JDF for {o["OrderNumber"]}-{i["Seq"]} stored: {name}')
    return f'http://{h.headers["Host"]}/jdf/{name}'  # sent as a JSON string


def h_logo(h, g, q, b, s):
    x = next((x for x in J('subscribers') if same(x['Brand']['BrandId'], g[0])), None)
    if not x:
        raise Err(404, 'no such brand')
    return 200, png(x['Brand'].get('Color', '#336699')), 'image/png'


def serve_file(path):
    root = os.path.realpath(path[0])
    p = os.path.realpath(os.path.join(root, up.unquote(path[1])))
    if not p.startswith(root + os.sep) or not os.path.isfile(p):
        raise Err(404, 'no such file')
    with open(p, 'rb') as f:
        data = f.read()
    types = {'.pdf': 'application/pdf', '.zip': 'application/zip', '.jdf': 'application/vnd.cip4-jdf+xml', '.png': 'image/png'}
    return 200, data, types.get(os.path.splitext(p)[1].lower(), 'application/octet-stream')


def h_file(h, g, q, b, s):
    return serve_file((os.path.join(D, 'files'), g[0]))


def h_jdf_get(h, g, q, b, s):
    return serve_file((os.path.join(D, 'received', 'jdf'), g[0]))


def h_jmf(h, g, q, b, s):  # a JMF printer: keeps the JMF, fetches the JDF it names, answers a Response
    name = stamp()
    store('jmf', name + '.jmf', b)
    m, rc, note, cid, typ = re.search(rb'<(\w+:)?JMF\b.*</(\w+:)?JMF>', b, re.S), 0, '', '', 'Unknown'
    try:
        root = ET.fromstring(m[0]) if m else ET.fromstring(b)
        cmd = next((e for e in root if e.tag.endswith('Command')), None)
        if cmd is None:
            rc, note = 7, 'no Command in the JMF'
        else:
            cid, typ = cmd.get('ID', ''), cmd.get('Type', '')
            qsp = next((e for e in cmd.iter() if e.tag.endswith('QueueSubmissionParams')), None)
            if typ != 'SubmitQueueEntry':
                rc, note = 5, f'command {typ} not implemented'
            elif qsp is None or not qsp.get('URL'):
                rc, note = 7, 'QueueSubmissionParams/@URL missing'
            else:
                with urllib.request.urlopen(qsp.get('URL'), timeout=15) as r:
                    jdf = r.read()
                ET.fromstring(jdf)
                store('jmf', name + '.jdf', jdf)
    except ET.ParseError as e:
        rc, note = 3, f'XML parser error: {e}'
    except Exception as e:
        rc, note = 6, f'cannot fetch the JDF: {e}'
    log(f'JMF {typ} stored as {name}.jmf, ReturnCode {rc} {note}')
    cid, typ, note = html.escape(cid), html.escape(typ), html.escape(note)
    ns = 'http://www.CIP4.org/JDFSchema_1_1'
    resp = (f'<?xml version="1.0" encoding="UTF-8"?>\n<JMF xmlns="{ns}" SenderID="JMFPrinterStandIn" TimeStamp="{iso(time.time())}" '
            f'Version="1.3"><Response ID="R{name}" refID="{cid}" Type="{typ}" ReturnCode="{rc}">'
            + (f'<Notification Class="Error"><Comment>{note}</Comment></Notification>' if rc else
               f'<QueueEntry QueueEntryID="{name}" Status="Waiting"/>') + '</Response></JMF>')
    return 200, resp.encode(), 'application/vnd.cip4-jmf+xml'


def h_onyx(h, g, q, b, s):  # an Onyx RIP job endpoint: keeps the file and its job ticket
    parts = multipart(h, b)
    if 'jobfile' not in parts or 'jobparams' not in parts:
        return 400, b'jobfile and jobparams are required', 'text/plain'
    try:
        job = ET.fromstring(parts['jobparams'][1])
    except ET.ParseError as e:
        return 400, f'jobparams is not XML: {e}'.encode(), 'text/plain'
    fn = parts.get('jobfilename', (None, b''))[1].decode() or parts['jobfile'][0]
    jid = stamp()
    d = f'{safe(g[0])}/{jid}/'
    store('onyx', d + safe(fn), parts['jobfile'][1])
    store('onyx', d + 'jobparams.xml', parts['jobparams'][1] + (f'\n<!-- quickset: {q["quickset"]} -->'.encode() if q.get('quickset') else b''))
    log(f'Onyx job {jid} on {g[0]}: {fn} ({len(parts["jobfile"][1])} bytes, copies {job.findtext("copies")})')
    return 200, (f'<job><id>{jid}</id><printer>{g[0]}</printer><name>{job.findtext("custom_job_name") or fn}</name>'
                 f'<status>Queued</status></job>').encode(), 'application/xml'


ROUTES = [(m, re.compile(p, re.I), f, a) for m, p, f, a in [
    ('POST', r'/api/awi/?', h_subscribers, 0), ('POST', r'/api/token/?', h_token, 0),
    ('GET', r'/api/token/?', h_token_status, 0), ('GET', r'/api/awi/?', h_brand, 1),
    ('GET', r'/api/awi/([^/]+)/customworkflowstages/?', h_custom_stages, 1), ('GET', r'/api/subscribers/?', h_subscriber, 1),
    ('GET', r'/api/awi/permissions/?', h_perms, 1), ('POST', r'/api/awi/orders/?', h_orders, 1),
    ('GET', r'/api/siteinfo/([^/]+)/?', h_siteinfo, 1), ('GET', r'/api/site/([^/]+)/products/([^/]+)/?', h_product, 1),
    ('GET', r'/api/site/([^/]+)/users/([^/]+)/?', h_user, 1), ('GET', r'/api/awi/workflowstage/?', h_get_stage, 1),
    ('PUT', r'/api/site/([^/]+)/orders/?', h_put_stage, 1), ('GET', r'/api/reports/?', h_report, 1),
    ('GET', r'/api/awi/legacy/?', h_legacy, 1), ('GET', r'/api/site/([^/]+)/userdefaultaddress/?', h_address, 1),
    ('POST', r'/api/awi/jdf/([^/]+)/?', h_jdf_upload, 1), ('GET', r'/files/brands/([^/]+)/logo\.png', h_logo, 0),
    ('GET', r'/files/(.+)', h_file, 0), ('GET', r'/jdf/(.+)', h_jdf_get, 0), ('POST', r'/jmf(/.*)?', h_jmf, 0),
    ('POST', r'/onyx/printers/([^/]+)/jobs/?', h_onyx, 0)]]


# ---------- SignalR 2 (persistent connection at /signalr/signalr, hub applicationHub) ----------

def take(cur, sub):
    ms = [m for n, s, m in MSGS if n > cur and s == sub]
    return ms, len(MSGS)


def frame(cur, ms, init=False):
    return json.dumps({'C': str(cur), 'M': ms} | ({'S': 1} if init else {}))


def signalr(h, op, q, s):
    ct = q.get('connectionToken', '')
    if op == 'negotiate':
        cid = str(uuid.uuid4())
        return {'Url': '/signalr/signalr', 'ConnectionToken': cid, 'ConnectionId': cid, 'KeepAliveTimeout': 20.0,
                'DisconnectTimeout': 30.0, 'ConnectionTimeout': 110.0, 'TryWebSockets': False,
                'ProtocolVersion': q.get('clientProtocol', '1.5'), 'TransportConnectTimeout': 5.0, 'LongPollDelay': 0.0}
    if op == 'start':
        return {'Response': 'started'}
    if op == 'ping':
        return {'Response': 'pong'}
    if op == 'abort':
        with COND:
            CONNS[ct] = True
            COND.notify_all()
        return 200, b'', 'text/plain'
    if op not in ('connect', 'reconnect', 'poll'):
        raise Err(404, 'unknown SignalR request')
    sub, init = s['sub'], op == 'connect'
    with COND:
        CONNS.setdefault(ct, False)
        cur = len(MSGS) if init else int(q.get('messageId') or len(MSGS))
    if q.get('transport') == 'serverSentEvents':
        h.send_response(200)
        for k, v in (('Content-Type', 'text/event-stream'), ('Cache-Control', 'no-cache'), ('Connection', 'close')):
            h.send_header(k, v)
        h.end_headers()
        h.close_connection = True
        out = lambda t: (h.wfile.write(f'data: {t}\n\n'.encode()), h.wfile.flush())
        try:
            out('initialized')
            if init:
                out(frame(cur, [], True))
            while True:
                with COND:
                    COND.wait_for(lambda: CONNS.get(ct) or take(cur, sub)[0], timeout=6)
                    if CONNS.get(ct):
                        return None
                    ms, cur = take(cur, sub)
                out(frame(cur, ms) if ms else '{}')
        except OSError:
            return None
    if init:  # longPolling connect answers at once; the client then polls with messageId
        return json.loads(frame(cur, [], True))
    with COND:
        COND.wait_for(lambda: CONNS.get(ct) or take(cur, sub)[0], timeout=0 if op == 'reconnect' else 100)
        ms, cur = take(cur, sub)
    return json.loads(frame(cur, ms))


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def log_request(self, code='-', size='-'):
        log(f'{self.command} {self.path[:110]} {code}')

    def log_message(self, fmt, *args):
        pass

    def send(self, code, data, ctype):
        self.send_response(code)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def read_body(self):
        if 'chunked' in self.headers.get('Transfer-Encoding', '').lower():
            out = b''
            while True:
                n = int(self.rfile.readline().split(b';')[0], 16)
                out += self.rfile.read(n)
                self.rfile.readline()
                if not n:
                    return out
        return self.rfile.read(int(self.headers.get('Content-Length') or 0))

    def handle_any(self):
        self.body = self.read_body()
        u = up.urlsplit(self.path)
        q = {k: v[0] for k, v in up.parse_qs(u.query).items()}
        try:
            m = re.fullmatch(r'/signalr/signalr/(\w+)/?', u.path, re.I)
            if m:
                r = signalr(self, m[1].lower(), q, sess_for(q.get('token')))
                if r is None:
                    return
            else:
                route = next(((f, x.groups(), a) for c, p, f, a in ROUTES if c == self.command and (x := p.fullmatch(u.path))), None)
                if not route:
                    raise Err(404, 'no such endpoint')
                f, g, a = route
                tok = re.match(r'token\s+(\S+)', self.headers.get('Authorization', ''), re.I)
                s = sess_for(tok and tok[1]) if a else None
                ct = self.headers.get('Content-Type', '')
                b = json.loads(self.body) if self.body and 'json' in ct else self.body
                r = f(self, g, q, b, s)
            if not isinstance(r, tuple):
                r = (200, json.dumps(r).encode(), 'application/json; charset=utf-8')
            self.send(*r)
        except Err as e:
            self.send(e.code, json.dumps({'Message': e.msg}).encode(), 'application/json')
        except (ValueError, KeyError, TypeError) as e:
            self.send(400, json.dumps({'Message': f'bad request: {e!r}'}).encode(), 'application/json')

    do_GET = do_POST = do_PUT = do_DELETE = handle_any


def main():
    global D
    ap = argparse.ArgumentParser(description='Stand-in order server for AWI')
    ap.add_argument('--port', type=int, default=5080)
    ap.add_argument('--data', default=os.path.join(os.path.dirname(os.path.abspath(__file__)), 'sample'))
    ap.add_argument('--host', default='127.0.0.1')
    a = ap.parse_args()
    D = os.path.abspath(a.data)
    if os.path.exists(os.path.join(D, 'state.json')):
        STATE.update(J('state'))
    scan(signal=False)
    threading.Thread(target=watch, daemon=True).start()
    log(f'order server on http://{a.host}:{a.port}/ data {D} ({len(SEEN)} orders)')
    ThreadingHTTPServer((a.host, a.port), Handler).serve_forever()


if __name__ == '__main__':
    main()

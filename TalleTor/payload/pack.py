#!/usr/bin/env python3
"""Builds TalleTor's PayloadBundle zip, byte-identical on every run.

  python3 pack.py OUT.zip --adb PATH --welt PATH (--jar PATH | --classes DIR) [--repin]
  python3 pack.py --build-jar OUT.jar        (javac --release 8 of helper/*.java, fixed-date jar)
--classes takes the javac output folder and makes TalleTorHelper.jar from it (fixed dates).

Fills the sha256 fields of manifest.json from the files (the tools come from the arguments),
originalHashes from the head unit stand-in's factory files (stubs/headunit/device/<target>), and
the component table of scripts/payload-rules.sh; both are rewritten in place when they change.
The zip holds manifest.json, every manifest file and payload/experimental/** in sorted order,
dated 1980-01-01, mode 0644, deflate level 9. --repin writes the zip's SHA-256 into
src/Bundle.cs (3 places) and src/Program.cs (1 place).
"""
import argparse, hashlib, json, os, re, subprocess, sys, tempfile, zipfile

HERE = os.path.dirname(os.path.abspath(__file__))
REPO = os.path.dirname(os.path.dirname(HERE))
STUBS = os.path.join(REPO, 'stubs', 'headunit', 'device')
TOOLS = {'adb.exe': 'adb', 'WeltAdbTransfer.dll': 'welt', 'TalleTorHelper.jar': 'jar'}
KEYS = ('id', 'file', 'sha256', 'package', 'versionCode', 'version', 'displayVersion', 'target',
        'originalHashes', 'signatureMismatch', 'blockedReason', 'warning')
RULES = os.path.join(HERE, 'scripts', 'payload-rules.sh')


def sha(data):
    return hashlib.sha256(data).hexdigest()


def read(path):
    with open(path, 'rb') as f:
        return f.read()


def write_if_changed(path, data):
    if not os.path.exists(path) or read(path) != data:
        with open(path, 'wb') as f:
            f.write(data)


def write_zip(path, files):
    with zipfile.ZipFile(path, 'w') as z:
        for name in sorted(files):
            info = zipfile.ZipInfo(name, (1980, 1, 1, 0, 0, 0))
            info.compress_type = zipfile.ZIP_DEFLATED
            info.create_system = 3
            info.external_attr = 0o100644 << 16
            z.writestr(info, files[name], compresslevel=9)


def jar_from(classes, out):
    files = {}
    for root, _, names in os.walk(classes):
        for n in names:
            if n.endswith('.class'):
                full = os.path.join(root, n)
                files[os.path.relpath(full, classes).replace(os.sep, '/')] = read(full)
    if not files:
        sys.exit('pack.py: no .class files in ' + classes)
    write_zip(out, files)


def build_jar(out):
    with tempfile.TemporaryDirectory() as classes:
        sources = sorted(os.path.join(HERE, 'helper', n) for n in os.listdir(os.path.join(HERE, 'helper')) if n.endswith('.java'))
        subprocess.run(['javac', '--release', '8', '-encoding', 'UTF-8', '-d', classes] + sources, check=True)
        jar_from(classes, out)


def placeholder_activity(data):
    lines = data.decode('utf-8', 'replace').split('\n')
    if lines[0] != 'TALLETOR PLACEHOLDER APK':
        return ''
    return next((l[9:] for l in lines if l.startswith('activity=')), '')


def rules_table(entries, contents):
    rows = []
    for e in entries:
        if not e.get('package') and not e.get('target'):
            continue
        row = [e['id'], e['file'], e['sha256'], e.get('package', ''), str(e.get('versionCode', '')),
               e.get('target', ''), ','.join(e.get('originalHashes', [])), '1' if e.get('signatureMismatch') else '',
               placeholder_activity(contents[e['file']]), e.get('blockedReason', ''), e.get('warning', '')]
        if any("'" in v or '|' in v or '\n' in v for v in row):
            sys.exit('pack.py: quote, bar or newline in manifest entry ' + e['id'])
        rows.append('|'.join(row))
    return "WELT_MANIFEST='" + '\n'.join(rows) + "'\n"


def repin(digest):
    src = os.path.join(os.path.dirname(HERE), 'src')
    for name, count in (('Bundle.cs', 3), ('Program.cs', 1)):
        path = os.path.join(src, name)
        text = read(path).decode('utf-8')
        pins = re.findall(r'"([0-9a-f]{64})"', text)
        if len(pins) != count or len(set(pins)) != 1:
            sys.exit('pack.py: expected %d equal pinned hashes in %s, found %s' % (count, name, pins))
        write_if_changed(path, text.replace('"%s"' % pins[0], '"%s"' % digest).encode('utf-8'))


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument('out', nargs='?')
    ap.add_argument('--adb'); ap.add_argument('--welt'); ap.add_argument('--jar'); ap.add_argument('--classes')
    ap.add_argument('--repin', action='store_true')
    ap.add_argument('--build-jar')
    a = ap.parse_args()
    if a.build_jar:
        build_jar(a.build_jar)
        return
    if not (a.out and a.adb and a.welt and (a.jar or a.classes)):
        ap.error('OUT.zip, --adb, --welt and --jar or --classes are required')
    if a.classes:
        a.jar = os.path.splitext(a.out)[0] + '-TalleTorHelper.jar'
        jar_from(a.classes, a.jar)
    tools = {'adb': a.adb, 'welt': a.welt, 'jar': a.jar}
    manifest_path = os.path.join(HERE, 'manifest.json')
    entries = json.loads(read(manifest_path).decode('utf-8'))['files']
    contents = {}
    for e in entries:
        if e['file'] != 'scripts/payload-rules.sh':
            contents[e['file']] = read(tools[TOOLS[e['file']]] if e['file'] in TOOLS else os.path.join(HERE, e['file']))
            e['sha256'] = sha(contents[e['file']])
        original = os.path.join(STUBS, e.get('target', '/').lstrip('/'))
        if e.get('target'):
            e['originalHashes'] = [sha(read(original))] if os.path.isfile(original) else e.get('originalHashes', [])
    rules = read(RULES).decode('utf-8')
    begin, end = rules.index('# BEGIN MANIFEST\n') + len('# BEGIN MANIFEST\n'), rules.index('# END MANIFEST\n')
    rules = (rules[:begin] + rules_table(entries, contents) + rules[end:]).encode('utf-8')
    write_if_changed(RULES, rules)
    for e in entries:
        if e['file'] == 'scripts/payload-rules.sh':
            contents[e['file']] = rules
            e['sha256'] = sha(rules)
    lines = [json.dumps({k: e[k] for k in KEYS if k in e}, ensure_ascii=False) for e in entries]
    manifest = ('{"files": [\n' + ',\n'.join(lines) + '\n]}\n').encode('utf-8')
    write_if_changed(manifest_path, manifest)
    files = dict(contents)
    files['manifest.json'] = manifest
    extra = os.path.join(HERE, 'experimental')
    for root, _, names in os.walk(extra):
        for n in names:
            full = os.path.join(root, n)
            files.setdefault(os.path.relpath(full, HERE).replace(os.sep, '/'), read(full))
    write_zip(a.out, files)
    digest = sha(read(a.out))
    print(digest + '  ' + a.out)
    if a.repin:
        repin(digest)


if __name__ == '__main__':
    main()

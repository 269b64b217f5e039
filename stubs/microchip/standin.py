"""
Shared part of the stand-ins in this folder for the Microchip toolchains (C18: mcc18.exe, mplink.exe;
C32/xC32: pic32-gcc.exe, xc32-gcc.exe, pic32-bin2hex.exe, xc32-bin2hex.exe; xC8: xc8.exe): the
small real work they do from their inputs.
An object is a text file: a header line, the directives, then its source. A linked output joins its
objects. Program memory is the bytes of the code lines (no blank or comment lines); data memory is
4 bytes per top-level variable definition. The map lists each object's share and the totals
against the processor's memory (program: the number after the F in its name, in KB; data: a
quarter of that).
"""
import os
import re
import sys


def read(path):
    with open(path, errors='replace') as f:
        return f.read()


def headers(source, include_dirs):
    """The files that source includes, searched in its folder then include_dirs, followed through."""
    found, todo = [], [source]
    while todo:
        current = todo.pop(0)
        for name in re.findall(r'^\s*#\s*include\s*[<"]([^>"]+)[>"]', read(current), re.M):
            for folder in [os.path.dirname(current)] + include_dirs:
                path = os.path.abspath(os.path.join(folder, name))
                if os.path.isfile(path):
                    if path not in found:
                        found.append(path)
                        todo.append(path)
                    break
    return found


def write_object(tool, source, obj, directives):
    with open(obj, 'w') as out:
        out.write('; %s object of %s\n' % (tool, os.path.abspath(source)))
        out.writelines('; -D%s\n' % d for d in directives)
        out.write(read(source))


def sizes(obj_text):
    code = [l for l in obj_text.splitlines()
            if l.strip() and not l.startswith(';') and not l.strip().startswith(('//', '/*', '*'))]
    program = sum(len(l.strip()) for l in code)
    data = 4 * len([l for l in code
                    if re.match(r'[A-Za-z_][\w \*]*\w(\s*\[\w*\])?(\s*=[^;]*)?;\s*$', l)
                    and not re.match(r'(typedef|extern|return)\b', l)])
    return program, data


def usage(kind, used, total):
    return '      Total %s Memory used  :  %#10x  %10d  %.1f%% of %#x\n' % (
        kind, used, used, used * 100.0 / total, total)


def link(tool, objects, output, map_file, processor):
    texts = [read(o) for o in objects]
    with open(output, 'w') as out:
        out.write(''.join(texts))
    if not map_file:
        return
    m = re.search(r'F(\d+)', processor.upper())
    program_total = int(m.group(1)) * 1024 if m else 0x80000
    program = data = 0
    with open(map_file, 'w') as out:
        out.write('%s memory map of %s\n\nObject                                    program     data\n' % (tool, output))
        for obj, text in zip(objects, texts):
            p, d = sizes(text)
            program, data = program + p, data + d
            out.write('  %-38s %10d %8d\n' % (obj, p, d))
        out.write('\nMemory-Usage Report\n')
        out.write(usage('Program', program, program_total))
        out.write(usage('Data', data, program_total // 4))


def write_hex(binary, hex_file):
    """Intel HEX of the file binary: 16-byte data records, extended addresses past 64 KB."""
    data = open(binary, 'rb').read()

    def record(kind, address, payload):
        rec = bytes([len(payload), (address >> 8) & 0xff, address & 0xff, kind]) + payload
        return ':%s%02X\n' % (rec.hex().upper(), -sum(rec) & 0xff)

    with open(hex_file, 'w') as out:
        for a in range(0, len(data), 16):
            if a and a % 0x10000 == 0:
                out.write(record(4, 0, bytes([(a >> 24) & 0xff, (a >> 16) & 0xff])))
            out.write(record(0, a & 0xffff, data[a:a + 16]))
        out.write(':00000001FF\n')


def fail(message):
    sys.stderr.write(message + '\n')
    sys.exit(1)

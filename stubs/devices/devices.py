#!/usr/bin/env python3
# Stand-in for the cell monitors and the main board: a Modbus RTU/TCP device simulator.
# Usage: devices.py <cells line tty> <main-board line tty>  (start.sh runs it)
import logging
import os
import select
import socketserver
import struct
import sys
import threading
import tty

HERE = os.path.dirname(os.path.abspath(__file__))
VALUES = os.environ.get('DEVICES_VALUES', os.path.join(HERE, 'values.txt'))
STATE = os.environ.get('DEVICES_STATE_DIR', '/tmp/bmars3-devices')
TCP_PORT = int(os.environ.get('DEVICES_TCP_PORT', '502'))

SERVER_INFO = 67                    # 40001, firmware id (FIRMWARE_ID_BMARS3)
HARDWARE_INFO = 3                   # 40009
STATUS_WORDS = [1, 1, 1, 1]         # 40020-40023; all zero would mean "just rebooted"
FILE_NAME = b'WRTU2.BIN'            # 40033-40064
FS_SIZE = 128 * 1024                # 40097-40098, bytes
TRANSACTION_REGS = 64               # 40100-40101, registers
FILE_REG = 40257                    # one transaction per register number from here
BANK_TRANSACTIONS = 105536 - FILE_REG + 1
BOOTLOADER_START = 0xC2D1           # written to the control register 40002

EX_FUNCTION, EX_ADDRESS, EX_VALUE = 1, 2, 3

log = logging.getLogger('devices')
lock = threading.Lock()


class Fault(Exception):
    pass


class Values:
    """The values file; read again whenever its modification time changes."""

    def __init__(self, path):
        self.path, self.mtime, self.cells, self.board = path, None, {}, (0, 0)

    def refresh(self):
        try:
            mtime = os.stat(self.path).st_mtime_ns
        except OSError as e:
            if self.mtime != 'missing':
                log.warning('values file: %s', e)
            self.mtime = 'missing'
            return
        if mtime == self.mtime:
            return
        self.mtime, cells, board = mtime, {}, self.board
        with open(self.path) as f:
            for n, line in enumerate(f, 1):
                w = line.split('#')[0].split()
                try:
                    if w and w[0] == 'board' and len(w) == 3:
                        board = (int(w[1]), int(w[2]))
                    elif w and w[0] == 'cell' and len(w) == 3 and w[2] == 'none':
                        cells[int(w[1])] = None
                    elif w and w[0] == 'cell' and len(w) == 4:
                        cells[int(w[1])] = (int(w[2]), int(w[3]))
                    elif w:
                        raise ValueError
                except ValueError:
                    log.warning('%s:%d not understood: %s', self.path, n, line.strip())
        self.cells, self.board = cells, board
        log.info('values read: %d answering cells, %d silent, board %d %d',
                 sum(v is not None for v in cells.values()),
                 sum(v is None for v in cells.values()), *board)


values = Values(VALUES)
firmware = {}                       # rtu -> {'bank', 'data'}
alarm_output = [None]               # main-board coil 1 (RTU) = coil 3 (TCP)


def crc16(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return struct.pack('<H', crc)


def reply_pdu(who, pdu, tables, writes, write):
    """Answers one request PDU. tables: {read function: {register number: value}};
    write(register number, words) for the write functions in writes; Fault(code) -> exception."""
    fn = pdu[0]
    base = {1: 1, 5: 1, 3: 40001, 6: 40001, 16: 40001, 4: 30001}.get(fn)
    try:
        if fn not in tables and fn not in writes:
            raise Fault(EX_FUNCTION)
        start, count = struct.unpack('>HH', pdu[1:5])
        reg = base + start
        if fn in (1, 3, 4):
            if not 1 <= count <= (2000 if fn == 1 else 125):
                raise Fault(EX_VALUE)
            try:
                vals = [tables[fn][reg + i] for i in range(count)]
            except KeyError:
                raise Fault(EX_ADDRESS)
            if fn == 1:
                bits = bytearray((count + 7) // 8)
                for i, v in enumerate(vals):
                    bits[i // 8] |= (v & 1) << (i % 8)
                return bytes([fn, len(bits)]) + bits
            return bytes([fn, 2 * count]) + struct.pack('>%dH' % count, *vals)
        if fn == 16:
            if pdu[5] != 2 * count or len(pdu) != 6 + 2 * count:
                raise Fault(EX_VALUE)
            write(reg, list(struct.unpack('>%dH' % count, pdu[6:])))
        else:
            write(reg, [count])
        return pdu[:5]
    except (struct.error, IndexError):
        return bytes([fn | 0x80, EX_VALUE])
    except Fault as f:
        log.info('%s: exception %d to function %d: %s', who, f.args[0], fn, pdu.hex(' '))
        return bytes([fn | 0x80, f.args[0]])


def cell_pdu(rtu, pdu):
    values.refresh()
    v = values.cells.get(rtu)
    if v is None:
        return None                 # absent or `none`: the monitor does not answer
    st = firmware.setdefault(rtu, {'bank': 0, 'data': bytearray()})
    name = FILE_NAME.ljust(64, b'\0')
    regs = {40001: SERVER_INFO, 40002: 0, 40009: HARDWARE_INFO, 40010: v[0] & 0xFFFF,
            40011: v[1] & 0xFFFF, 40097: FS_SIZE & 0xFFFF, 40098: FS_SIZE >> 16, 40099: 0,
            40100: TRANSACTION_REGS, 40101: 0, 40102: st['bank']}
    regs.update({40020 + i: w for i, w in enumerate(STATUS_WORDS)})
    regs.update({40033 + i: name[2 * i] | name[2 * i + 1] << 8 for i in range(32)})

    def write(reg, words):
        if reg == 40102 and len(words) == 1:
            if words[0] == 0:
                st['data'] = bytearray()    # bank 0 is selected first: a new upload
            st['bank'] = words[0]
            log.info('rtu %d: firmware bank %d', rtu, words[0])
        elif reg == 40002 and len(words) == 1:
            if words[0] != BOOTLOADER_START:
                log.info('rtu %d: control register <- 0x%04X', rtu, words[0])
                return
            path = os.path.join(STATE, 'firmware-rtu%d.bin' % rtu)
            with open(path, 'wb') as f:
                f.write(st['data'])
            log.info('rtu %d: bootloader start (0xC2D1); %d bytes received, written to %s',
                     rtu, len(st['data']), path)
            st['bank'], st['data'] = 0, bytearray()
        elif FILE_REG <= reg < FILE_REG + BANK_TRANSACTIONS:
            k = reg - FILE_REG
            offset = (st['bank'] * BANK_TRANSACTIONS + k) * TRANSACTION_REGS * 2
            data = b''.join(struct.pack('<H', w) for w in words)
            if offset + len(data) > FS_SIZE:
                raise Fault(EX_ADDRESS)
            buf = st['data']
            buf.extend(b'\xff' * (offset + len(data) - len(buf)))
            buf[offset:offset + len(data)] = data
            log.info('rtu %d: firmware bank %d transaction %d: %d bytes at offset %d',
                     rtu, st['bank'], k, len(data), offset)
        else:
            raise Fault(EX_ADDRESS)

    return reply_pdu('rtu %d' % rtu, pdu, {3: regs}, (6, 16), write)


def board_pdu(pdu, ai_reg, coil_reg, via):
    values.refresh()

    def write(reg, words):
        if reg != coil_reg:
            raise Fault(EX_ADDRESS)
        if words[0] not in (0x0000, 0xFF00):
            raise Fault(EX_VALUE)
        state = 1 if words[0] else 0
        if state != alarm_output[0]:
            log.info('main board: alarm output (coil %d, %s) -> %d (%s)', coil_reg, via, state,
                     'alarm' if state == 0 else 'no alarm')
        alarm_output[0] = state

    tables = {4: {ai_reg: values.board[0], ai_reg + 1: values.board[1]},
              1: {coil_reg: alarm_output[0] or 0}}
    return reply_pdu('main board (%s)' % via, pdu, tables, (5,), write)


def frame_length(buf):
    if len(buf) < 2:
        return None
    if buf[1] in (1, 2, 3, 4, 5, 6):
        return 8
    if buf[1] in (15, 16) and len(buf) >= 7:
        return 9 + buf[6]
    return None                     # unknown length: the frame ends at a pause


def rtu_line(path, name, answer):
    fd = os.open(path, os.O_RDWR | os.O_NOCTTY)
    tty.setraw(fd)
    log.info('%s line on %s', name, path)
    buf = b''

    def frame(f):
        if len(f) < 4 or crc16(f[:-2]) != f[-2:]:
            log.info('%s line: bad frame or CRC, no answer: %s', name, f.hex(' '))
            return
        with lock:
            pdu = answer(f[0], f[1:-2])
        if pdu is not None:
            out = bytes([f[0]]) + pdu
            os.write(fd, out + crc16(out))

    while True:
        if not select.select([fd], [], [], 0.05 if buf else None)[0]:
            frame(buf)
            buf = b''
            continue
        buf += os.read(fd, 512)
        n = frame_length(buf)
        while n is not None and len(buf) >= n:
            frame(buf[:n])
            buf = buf[n:]
            n = frame_length(buf)


class TcpBoard(socketserver.BaseRequestHandler):
    def handle(self):
        log.info('main board: TCP client %s:%d connected', *self.client_address)
        f = self.request.makefile('rb')
        while True:
            head = f.read(7)
            if len(head) < 7:
                break
            tid, _, length, unit = struct.unpack('>HHHB', head)
            pdu = f.read(length - 1)
            if len(pdu) < length - 1:
                break
            with lock:
                reply = board_pdu(pdu, 30004, 3, 'TCP unit %d' % unit)
            self.request.sendall(struct.pack('>HHHB', tid, 0, len(reply) + 1, unit) + reply)
        log.info('main board: TCP client %s:%d gone', *self.client_address)


def main():
    os.makedirs(STATE, exist_ok=True)
    logging.basicConfig(level=logging.INFO, format='%(asctime)s %(message)s', handlers=[
        logging.StreamHandler(sys.stdout), logging.FileHandler(os.path.join(STATE, 'devices.log'))])
    values.refresh()
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    server = socketserver.ThreadingTCPServer(('127.0.0.1', TCP_PORT), TcpBoard)
    log.info('main board: Modbus TCP on 127.0.0.1:%d', TCP_PORT)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    threading.Thread(target=rtu_line, args=(sys.argv[1], 'cells', cell_pdu), daemon=True).start()
    board = lambda unit, pdu: board_pdu(pdu, 30001, 1, 'RTU') if unit == 1 else None
    try:
        rtu_line(sys.argv[2], 'main-board', board)
    except KeyboardInterrupt:
        pass


if __name__ == '__main__':
    main()

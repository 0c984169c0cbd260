#!/usr/bin/env python3
"""Stand-in for the USB device, on the far end of its serial port (standard input and output).

"###0" asks for the versions: it answers its fw_info (image, firmware) and its db_info, one JSON
line each. "###1", "###2" and "###3" receive firmware, image and course DB over YModem; after a
complete file, the version found in the file's name is the part's new version.
Arguments: the firmware, image and course DB versions it starts with."""
import json
import os
import re
import select
import sys

SOH, STX, EOT, ACK, NAK, CAN = 1, 2, 4, 6, 0x15, 0x18
versions = {b'1': sys.argv[1], b'2': sys.argv[2], b'3': sys.argv[3]}


def read(count):
    """Reads count bytes, or fewer when a second passes in silence."""
    data = b''
    while len(data) < count and select.select([0], [], [], 1.0)[0]:
        chunk = os.read(0, count - len(data))
        if not chunk:
            sys.exit(0)
        data += chunk
    return data


def crc16(data):
    crc = 0
    for byte in data:
        crc ^= byte << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021 if crc & 0x8000 else crc << 1) & 0xFFFF
    return crc


def receive(part):
    """YModem receive with CRC: 'C' until block 0, ACK or NAK each block, NAK then ACK on EOT."""
    expected, name, complete, eots, silences = 0, None, False, 0, 0
    os.write(1, b'C')
    while silences < 10:
        start = read(1)
        if not start:
            silences += 1
            os.write(1, b'C' if expected == 0 else bytes([NAK]))
            continue
        silences = 0
        if start[0] == CAN:
            return
        if start[0] == EOT:
            eots += 1
            if eots == 1:
                os.write(1, bytes([NAK]))
            else:
                os.write(1, bytes([ACK]) + b'C')
                expected, complete = 0, True
            continue
        if start[0] not in (SOH, STX):
            continue
        size = 1024 if start[0] == STX else 128
        block = read(size + 4)
        payload = block[2:2 + size]
        if len(block) < size + 4 or block[0] != 255 - block[1] or crc16(payload) != int.from_bytes(block[-2:], 'big'):
            os.write(1, bytes([NAK]))
        elif block[0] == (expected - 1) & 0xFF:
            os.write(1, bytes([ACK]))
        elif block[0] != expected & 0xFF:
            os.write(1, bytes([CAN, CAN]))
            return
        elif expected == 0 and payload[0] == 0:
            os.write(1, bytes([ACK]))
            found = re.search(r'\d+(\.\d+)+', name or '')
            if complete and found:
                versions[part] = found.group()
            return
        elif expected == 0:
            name, complete, eots, expected = payload.split(b'\0')[0].decode(), False, 0, 1
            os.write(1, bytes([ACK]) + b'C')
        else:
            expected += 1
            os.write(1, bytes([ACK]))


command = b''
while True:
    data = os.read(0, 1)
    if not data:
        break
    command = (command + data)[-4:]
    if command == b'###0':
        fw_info = {'image': {'current_version': versions[b'2']}, 'firmware': {'current_version': versions[b'1']}}
        db_info = {'current_version': versions[b'3']}
        os.write(1, (json.dumps(fw_info) + '\n' + json.dumps(db_info) + '\n').encode())
    elif command[:3] == b'###' and command[3:] in versions:
        receive(command[3:])
        command = b''

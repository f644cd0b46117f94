#!/usr/bin/env python3
# Stand-in for the BigFlyShark controller on its serial link; the device itself is not rebuilt.
# It opens a pseudo-terminal, prints the path of its serial end and answers framed packs:
# 0xA5, cmd, len (the data's length + 2), the data, the low byte of the sum of cmd, len and the data.
# Usage: device.py OUTDIR BUILDTIME CHIPID HWVER MVER FLYSECONDS DESCRIPTION
import os
import pty
import struct
import sys
import tty

CI_GetMacDesc, CI_FwStart, CI_FwData, CI_FwEnd = 0x01, 0x10, 0x11, 0x12
TARGETS = {0: "tilt2", 1: "tilt1", 2: "main"}


def frame(cmd, data):
    body = bytes([cmd, len(data) + 2]) + data
    return b"\xa5" + body + bytes([sum(body) & 0xFF])


class Device:
    def __init__(self, outdir, info):
        self.outdir, self.info = outdir, info
        self.target, self.size, self.image = None, 0, b""

    def answer(self, cmd, data):
        if cmd == CI_GetMacDesc:
            return self.info
        if cmd == CI_FwStart and len(data) == 5 and data[0] in TARGETS:
            self.target, self.size, self.image = data[0], struct.unpack("<I", data[1:])[0], b""
            return b"\0"
        if cmd == CI_FwData and self.target is not None and struct.unpack("<I", data[:4])[0] == len(self.image):
            self.image += data[4:]
            return b"\0" if len(self.image) <= self.size else b"\1"
        if cmd == CI_FwEnd and self.target is not None and len(self.image) == self.size \
                and struct.unpack("<I", data)[0] == sum(self.image) & 0xFFFFFFFF:
            with open(os.path.join(self.outdir, TARGETS[self.target] + ".bin"), "wb") as f:
                f.write(self.image)
            self.target = None
            return b"\0"
        return b"\1"


def main():
    outdir, build, chip, hw, mver, fly, desc = sys.argv[1:8]
    info = struct.pack("<IIBBI32s", int(build), int(chip), int(hw), int(mver), int(fly), desc.encode())
    device = Device(outdir, info)
    master, slave = pty.openpty()
    tty.setraw(slave)
    print(os.ttyname(slave), flush=True)
    buf = b""
    while True:
        buf += os.read(master, 4096)
        while True:
            buf = buf[buf.find(b"\xa5"):] if b"\xa5" in buf else b""
            if len(buf) < 3 or len(buf) < buf[2] + 2:
                break
            n = buf[2]
            body, check, buf = buf[1:n + 1], buf[n + 1], buf[n + 2:]
            if n >= 2 and sum(body) & 0xFF == check:
                os.write(master, frame(body[0], device.answer(body[0], body[2:])))


main()

#!/usr/bin/env python3
"""Simulated BMC for capture runs: on one interface it sends the frames a management port sends
after link-up -- a gratuitous ARP for its address, a DHCP DISCOVER and an LLDP announcement with
its management address. Python 3 standard library only; needs root (AF_PACKET raw socket).

    device.py IFACE MAC IP [--rounds N] [--interval SECONDS] [--name SYSTEM-NAME]
"""
import argparse, random, socket, struct, time


def mac_bytes(mac):
    return bytes(int(x, 16) for x in mac.replace("-", ":").split(":"))


def checksum(data):
    if len(data) % 2:
        data += b"\0"
    s = sum(struct.unpack("!%dH" % (len(data) // 2), data))
    while s >> 16:
        s = (s & 0xFFFF) + (s >> 16)
    return ~s & 0xFFFF


def pad(frame):
    return frame + b"\0" * max(0, 60 - len(frame))


def arp(mac, ip):
    # Gratuitous ARP request: sender and target address are both the device's own.
    body = struct.pack("!HHBBH", 1, 0x0800, 6, 4, 1) + mac + ip + b"\0" * 6 + ip
    return pad(b"\xff" * 6 + mac + b"\x08\x06" + body)


def dhcp_discover(mac, name):
    options = bytes([53, 1, 1]) + bytes([61, 7, 1]) + mac
    options += bytes([12, len(name)]) + name.encode()
    options += bytes([60, 8]) + b"BMC-SIM1" + bytes([55, 4, 1, 3, 6, 15, 255])
    bootp = struct.pack("!BBBBIHH", 1, 1, 6, 0, random.getrandbits(32), 0, 0x8000)
    bootp += b"\0" * 16 + mac + b"\0" * 10 + b"\0" * 192 + b"\x63\x82\x53\x63" + options
    udp = struct.pack("!HHHH", 68, 67, 8 + len(bootp), 0) + bootp
    ip = struct.pack("!BBHHHBBH4s4s", 0x45, 0, 20 + len(udp), 0, 0, 64, 17, 0, b"\0" * 4, b"\xff" * 4)
    ip = ip[:10] + struct.pack("!H", checksum(ip)) + ip[12:]
    return pad(b"\xff" * 6 + mac + b"\x08\x00" + ip + udp)


def tlv(kind, value):
    return struct.pack("!H", kind << 9 | len(value)) + value


def lldp(mac, ip, name):
    body = tlv(1, b"\x04" + mac) + tlv(2, b"\x05" + b"bmc0") + tlv(3, struct.pack("!H", 120))
    body += tlv(4, b"Dedicated management port") + tlv(5, name.encode())
    body += tlv(7, struct.pack("!HH", 0x80, 0x80))  # station only
    body += tlv(8, bytes([5, 1]) + ip + bytes([2]) + struct.pack("!I", 1) + b"\0")
    body += tlv(0, b"")
    return pad(b"\x01\x80\xc2\x00\x00\x0e" + mac + b"\x88\xcc" + body)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("iface")
    parser.add_argument("mac")
    parser.add_argument("ip")
    parser.add_argument("--rounds", type=int, default=3)
    parser.add_argument("--interval", type=float, default=0.3)
    parser.add_argument("--name", default="bmc-sim")
    a = parser.parse_args()
    mac, ip = mac_bytes(a.mac), socket.inet_aton(a.ip)
    s = socket.socket(socket.AF_PACKET, socket.SOCK_RAW)
    s.bind((a.iface, 0))
    for i in range(a.rounds):
        for frame in (arp(mac, ip), dhcp_discover(mac, a.name), lldp(mac, ip, a.name)):
            s.send(frame)
        if i + 1 < a.rounds:
            time.sleep(a.interval)
    s.close()


if __name__ == "__main__":
    main()

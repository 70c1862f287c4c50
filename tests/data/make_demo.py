#!/usr/bin/env python3
"""Writes demo.pcapng (beside this script): the demo capture for `BMCKit.exe --ui-selftest
demo.pcapng out.txt`. MainForm.LoadPreview reads it with 02:00:00:00:00:01 as the laptop's own
MAC; UiSelfTest (MainForm.UiSelfTest.cs:134-176, 253-261) then expects:
  - at least one entry of the laptop that the list leaves out            (frame 1)
  - device 02:00:00:00:00:02 at IPv4 172.23.8.66, the only IPv4 peer, so it is the
    best candidate at the top of the list, with IPv4 actions             (frames 2, 3)
  - the same device's link-local fe80::1234 in the report, hidden from the list
    because the device has an IPv4                                       (frame 4)
  - no identity hints for the device (no LLDP names, DHCP host name or vendor class),
    and no other peer (switch, router, second device) that would change the assessment.
All frames are untagged ("未见标签"), as in KitTests.FramePayload's live frame of the same device.
`--pcap out.pcap` also writes the same frames as a classic pcap (for `--analyze`)."""
import struct, sys, os

LAPTOP, DEVICE = bytes.fromhex("020000000001"), bytes.fromhex("020000000002")
BCAST = b"\xff" * 6

def csum(data):
    if len(data) % 2: data += b"\0"
    s = sum(struct.unpack("!%dH" % (len(data) // 2), data))
    while s >> 16: s = (s & 0xffff) + (s >> 16)
    return ~s & 0xffff

def eth(dst, src, etype, payload):
    frame = dst + src + struct.pack("!H", etype) + payload
    return frame + b"\0" * (60 - len(frame))  # pad to the Ethernet minimum, as received

def arp(mac, spa, tpa):  # ARP request (opcode 1), IPv4 over Ethernet
    ip = lambda s: bytes(map(int, s.split(".")))
    return eth(BCAST, mac, 0x0806, struct.pack("!HHBBH", 1, 0x0800, 6, 4, 1) + mac + ip(spa) + b"\0" * 6 + ip(tpa))

def dhcp_discover(mac):  # BOOTP request, DHCP type 1, from 0.0.0.0:68 to 255.255.255.255:67
    bootp = struct.pack("!BBBBIHH", 1, 1, 6, 0, 0x5eed0001, 0, 0x8000) + b"\0" * 16 + mac + b"\0" * 202
    bootp += b"\x63\x82\x53\x63" + b"\x35\x01\x01" + b"\x37\x03\x01\x03\x06" + b"\xff"
    bootp += b"\0" * (300 - len(bootp))
    udp = struct.pack("!HHHH", 68, 67, 8 + len(bootp), 0) + bootp
    hdr = struct.pack("!BBHHHBBH4s4s", 0x45, 0, 20 + len(udp), 1, 0, 128, 17, 0, b"\0" * 4, b"\xff" * 4)
    hdr = hdr[:10] + struct.pack("!H", csum(hdr)) + hdr[12:]
    return eth(BCAST, mac, 0x0800, hdr + udp)

def router_solicitation(mac, src):  # ICMPv6 type 133 to ff02::2, hop limit 255
    import ipaddress
    s, d = ipaddress.IPv6Address(src).packed, ipaddress.IPv6Address("ff02::2").packed
    icmp = struct.pack("!BBHI", 133, 0, 0, 0) + b"\x01\x01" + mac  # source link-layer address option
    pseudo = s + d + struct.pack("!I3xB", len(icmp), 58)
    icmp = icmp[:2] + struct.pack("!H", csum(pseudo + icmp)) + icmp[4:]
    ip6 = struct.pack("!IHBB", 0x60000000, len(icmp), 58, 255) + s + d
    return eth(bytes.fromhex("333300000002"), mac, 0x86dd, ip6 + icmp)

FRAMES = [
    # 1. The laptop asks for a lease on the bare cable: a local entry ("待分配") that is never listed.
    dhcp_discover(LAPTOP),
    # 2. The BMC announces its static address after link-up (gratuitous ARP).
    arp(DEVICE, "172.23.8.66", "172.23.8.66"),
    # 3. The BMC looks for its gateway; the same frame as KitTests.FramePayload.
    arp(DEVICE, "172.23.8.66", "172.23.8.1"),
    # 4. The BMC's IPv6 stack comes up with link-local fe80::1234 and asks for routers.
    router_solicitation(DEVICE, "fe80::1234"),
]
T0 = 1767254400  # 2026-01-01 08:00:00 UTC; one frame every 1.5 s

def pcapng():
    block = lambda kind, body: struct.pack("<II", kind, 12 + len(body)) + body + struct.pack("<I", 12 + len(body))
    out = block(0x0A0D0D0A, struct.pack("<IHHq", 0x1A2B3C4D, 1, 0, -1))  # Section Header Block
    out += block(1, struct.pack("<HHI", 1, 0, 65535))  # Interface Description Block, Ethernet, µs
    for i, f in enumerate(FRAMES):
        ts = (T0 + i * 3 // 2) * 1000000 + (i % 2) * 500000
        body = struct.pack("<IIIII", 0, ts >> 32, ts & 0xffffffff, len(f), len(f)) + f + b"\0" * (-len(f) % 4)
        out += block(6, body)  # Enhanced Packet Block
    return out

def pcap():
    out = struct.pack("<IHHiIII", 0xa1b2c3d4, 2, 4, 0, 0, 65535, 1)
    for i, f in enumerate(FRAMES):
        out += struct.pack("<IIII", T0 + i * 3 // 2, (i % 2) * 500000, len(f), len(f)) + f
    return out

if __name__ == "__main__":
    with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "demo.pcapng"), "wb") as fh: fh.write(pcapng())
    if "--pcap" in sys.argv:
        with open(sys.argv[sys.argv.index("--pcap") + 1], "wb") as fh: fh.write(pcap())

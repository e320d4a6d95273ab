"""Shared by the tool stand-ins: the silent ADX tracks, AFS archives and WAV clips they write."""
import struct


def adx(seconds, rate=22050, channels=1):
    """A silent ADX: the header that Adx.Header and Adx.ToWav read, zero frames, the end frame."""
    samples = int(seconds * rate)
    # 0x80 0x00, the data offset less 4, type 3, 18-byte blocks, 4 bits, channels, rate, sample
    # count, high-pass cutoff, version 4, flags 0; the data starts at byte 32.
    header = struct.pack(">BBHBBBBIIHBB", 0x80, 0, 28, 3, 18, 4, channels, rate, samples, 500, 4, 0)
    frames = -(-samples // 32)
    return header.ljust(32, b"\0") + bytes(18 * channels * frames) + b"\x80\x01".ljust(18 * channels, b"\0")


def afs(files):
    """An AFS archive of (name, bytes) entries, with its table of 48-byte name records."""
    def padded(data):
        return data + bytes(-len(data) % 2048)
    at = len(padded(bytes(16 + 8 * len(files))))
    entries, body, names = b"", b"", b""
    for name, data in files:
        entries += struct.pack("<II", at + len(body), len(data))
        body += padded(data)
        names += name.encode("ascii").ljust(32, b"\0") + struct.pack("<6HI", 2026, 1, 1, 0, 0, 0, len(data))
    head = b"AFS\0" + struct.pack("<I", len(files)) + entries + struct.pack("<II", at + len(body), len(names))
    return padded(head) + body + names


def wav(seconds, rate=48000):
    """A silent 16-bit mono PCM WAV."""
    data = bytes(2 * int(seconds * rate))
    return (b"RIFF" + struct.pack("<I", 36 + len(data)) + b"WAVEfmt " +
            struct.pack("<IHHIIHH", 16, 1, 1, rate, rate * 2, 2, 16) + b"data" + struct.pack("<I", len(data)) + data)


def readable(path):
    """True when path is a file that can be read and is not empty."""
    try:
        with open(path, "rb") as f:
            return len(f.read(1)) == 1
    except OSError:
        return False


def write(path, data):
    import os
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data)

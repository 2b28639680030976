#!/usr/bin/env python3
# Makes a voice pack (what 音声ラボ's 「声パックを書き出す」 writes, which nothing here can) from
# any PCM WAV, in the form Library.cs accepts: RIFF WAVE with a 16-bit mono PCM fmt chunk at
# 16000-48000 Hz, 3 to 30 s of data (shorter input is padded with silence, longer is cut), and an
# h3vp chunk holding the JSON metadata whose digest is the SHA-256 of the plain fmt+data WAV.
#   python3 make_pack.py IN.wav OUT.wav --name NAME --transcript TEXT [--pitch N] [--speed X]
import argparse
import hashlib
import json
import struct
import wave

options = argparse.ArgumentParser()
options.add_argument("source")
options.add_argument("pack")
options.add_argument("--name", required=True)
options.add_argument("--transcript", required=True)
options.add_argument("--pitch", type=int, default=0)
options.add_argument("--speed", type=float, default=1.0)
args = options.parse_args()

with wave.open(args.source, "rb") as w:
    channels, width, rate = w.getnchannels(), w.getsampwidth(), w.getframerate()
    raw = w.readframes(w.getnframes())
# Every sample to a signed integer, channels averaged, scaled to 16 bits.
values = [int.from_bytes(raw[at:at + width], "little", signed=width > 1) - (128 if width == 1 else 0)
          for at in range(0, len(raw) - width + 1, width)]
shift = 16 - 8 * width
mono = [sum(values[at:at + channels]) // channels for at in range(0, len(values) - channels + 1, channels)]
mono = [v << shift if shift >= 0 else v >> -shift for v in mono]
target = min(48000, max(16000, rate))
if target != rate:
    mono = [mono[min(len(mono) - 1, i * rate // target)] for i in range(len(mono) * target // rate)]
mono = (mono + [0] * (target * 3))[:max(len(mono), target * 3)][:target * 30]
data = struct.pack("<%dh" % len(mono), *mono)
fmt = struct.pack("<HHIIHH", 1, 1, target, target * 2, 2, 16)
plain = b"RIFF" + struct.pack("<I", 36 + len(data)) + b"WAVEfmt " + struct.pack("<I", 16) + fmt + b"data" + struct.pack("<I", len(data)) + data
meta = json.dumps({"format": "CylaVikVoice", "version": 1, "name": args.name, "transcript": args.transcript,
                   "digest": hashlib.sha256(plain).hexdigest(),
                   "playback": {"pitch": args.pitch, "speed": args.speed}}, ensure_ascii=False).encode("utf-8")
meta += b" " * (len(meta) & 1)
body = plain[12:] + b"h3vp" + struct.pack("<I", len(meta)) + meta
with open(args.pack, "wb") as f:
    f.write(b"RIFF" + struct.pack("<I", 4 + len(body)) + b"WAVE" + body)
print("%s: %s, %d Hz, %.1f s" % (args.pack, args.name, target, len(mono) / target))

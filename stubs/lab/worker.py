# Stand-in for the voice-lab worker's frame protocol (the real worker drives a speech model; this
# one serves the same frames for the espeak-ng stand-in). One request is one UTF-8 JSON line on
# stdin; each answer is typed frames on stdout: a one-byte type, a 32-bit little-endian length,
# then the body. I carries the request id, P (16-bit PCM) or W (a WAV file) the audio, E the
# route, device and elapsed milliseconds as JSON, X an error message instead of E.
import json
import struct
import sys
import time


def frame(out, kind, body):
    out.write(kind.encode("ascii") + struct.pack("<i", len(body)) + body)
    out.flush()


def serve(handle, device):
    # handle(request, audio) makes the request's audio, calling audio(kind, bytes) per frame, and
    # returns its route.
    out = sys.stdout.buffer
    for line in sys.stdin.buffer:
        if not line.strip():
            continue
        started = time.monotonic()
        request = json.loads(line.decode("utf-8"))
        frame(out, "I", request["id"].encode("ascii"))
        try:
            route = handle(request, lambda kind, body: frame(out, kind, body))
        except Exception as error:  # every failure of one request ends it with an X frame
            frame(out, "X", str(error).encode("utf-8")[:4000])
            continue
        elapsed = int((time.monotonic() - started) * 1000)
        frame(out, "E", json.dumps({"route": route, "device": device, "elapsedMs": elapsed}).encode("utf-8"))

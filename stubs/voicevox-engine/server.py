#!/usr/bin/env python3
"""Stand-in for the VOICEVOX engine (a separate program the reader talks to over HTTP).

It serves the three calls the reader's Voicevox client makes, on 127.0.0.1 (port 50021 unless
--port says otherwise), and makes the speech with espeak-ng:

  GET  /speakers                      speakers with talk styles. Each usable Japanese voice of
                                      espeak-ng is a speaker; its styles are the voice alone
                                      ("ノーマル") and the voice with each espeak-ng variant.
  POST /audio_query?speaker=&text=    a query JSON for the text. The stand-in makes no accent
                                      phrases: the text travels in the query's "kana" field,
                                      next to the scales the synthesis applies.
  POST /synthesis?speaker=            16-bit PCM WAV of the posted query's text in the style's
                                      voice: speedScale, pitchScale and volumeScale go to
                                      espeak-ng's speed, pitch and amplitude, pre/postPhonemeLength
                                      add silence, outputSamplingRate and outputStereo shape the
                                      output.

Unknown style ids and bad parameters or bodies are refused with 422 and a "detail", unknown paths
with 404, as the engine does. Python 3 standard library only.
"""
import argparse
import array
import io
import json
import re
import subprocess
import sys
import uuid
import wave
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

ESPEAK = "espeak-ng"
# Numbers a query must carry, as the engine's AudioQuery model requires them.
SCALES = ("speedScale", "pitchScale", "intonationScale", "volumeScale", "prePhonemeLength", "postPhonemeLength")


def espeak(args, text=""):
    return subprocess.run([ESPEAK] + args, input=text.encode("utf-8"), stdout=subprocess.PIPE,
                          stderr=subprocess.DEVNULL, check=False)


def voice_rows(kind):
    """Rows of `espeak-ng --voices=<kind>` as (VoiceName, File) pairs."""
    rows = []
    for line in espeak(["--voices=" + kind]).stdout.decode("utf-8", "replace").splitlines()[1:]:
        parts = line.split()
        if len(parts) < 5:
            continue
        # A variant's file may hold a space ("!v/Mr serious"); it ends where a wide gap or the line ends.
        m = re.search(r"!v/(.+?)(\s{2,}|$)", line)
        rows.append((parts[3], m.group(1) if m else parts[4]))
    return rows


def build_styles():
    """Speakers in the engine's shape, and each style id's espeak-ng -v argument."""
    variants = voice_rows("variant")
    speakers, table = [], {}
    for name, _ in voice_rows("ja"):
        # MBROLA voices are listed even when their data is missing, so each voice is tried once.
        probe = espeak(["-v", name, "--stdout"], "a")
        if probe.returncode != 0 or not probe.stdout.startswith(b"RIFF"):
            continue
        styles = []
        for style_name, arg in [("ノーマル", name)] + [(v, name + "+" + f) for v, f in variants]:
            table[len(table)] = arg
            styles.append({"name": style_name, "id": len(table) - 1, "type": "talk"})
        speakers.append({"name": name, "speaker_uuid": str(uuid.uuid5(uuid.NAMESPACE_URL, "espeak-ng:" + name)),
                         "styles": styles, "version": "espeak-ng"})
    return speakers, table


def pcm_of(riff):
    """Rate and 16-bit mono samples of espeak-ng's streamed WAV, whose RIFF and data sizes are placeholders."""
    rate, offset = 22050, 12
    while offset + 8 <= len(riff):
        cid, size = riff[offset:offset + 4], int.from_bytes(riff[offset + 4:offset + 8], "little")
        body = offset + 8
        if cid == b"fmt ":
            rate = int.from_bytes(riff[body + 4:body + 8], "little")
        if cid == b"data":
            data = riff[body:]
            samples = array.array("h")
            samples.frombytes(data[:len(data) - len(data) % 2])
            if sys.byteorder != "little":
                samples.byteswap()
            return rate, samples
        offset = body + size + (size & 1)
    raise RuntimeError("espeak-ng wrote no audio")


def resample(samples, rate, target):
    if rate == target or not samples:
        return samples
    out = array.array("h")
    step = rate / target
    last = len(samples) - 1
    for i in range(int(len(samples) * target / rate)):
        pos = i * step
        j = int(pos)
        k = min(j + 1, last)
        out.append(int(samples[j] + (samples[k] - samples[j]) * (pos - j)))
    return out


def synthesize(query, voice):
    speed = max(80, min(500, round(175 * query["speedScale"])))
    pitch = max(0, min(99, round(50 + 300 * query["pitchScale"])))
    amplitude = max(0, min(200, round(100 * query["volumeScale"])))
    result = espeak(["-v", voice, "-s", str(speed), "-p", str(pitch), "-a", str(amplitude), "--stdout"], query["kana"])
    if result.returncode != 0:
        raise RuntimeError("espeak-ng failed")
    rate, samples = pcm_of(result.stdout)
    target = query["outputSamplingRate"]
    samples = resample(samples, rate, target)
    pre = array.array("h", bytes(2 * int(target * max(0.0, query["prePhonemeLength"]))))
    post = array.array("h", bytes(2 * int(target * max(0.0, query["postPhonemeLength"]))))
    samples = pre + samples + post
    channels = 2 if query["outputStereo"] else 1
    if channels == 2:
        stereo = array.array("h", bytes(4 * len(samples)))
        stereo[0::2] = samples
        stereo[1::2] = samples
        samples = stereo
    if sys.byteorder != "little":
        samples.byteswap()
    out = io.BytesIO()
    # The wave module writes the real RIFF and data sizes.
    with wave.open(out, "wb") as w:
        w.setnchannels(channels)
        w.setsampwidth(2)
        w.setframerate(target)
        w.writeframes(samples.tobytes())
    return out.getvalue()


def query_errors(query):
    """The engine's 422 detail entries for a posted AudioQuery, empty when it is usable."""
    if not isinstance(query, dict):
        return [{"loc": ["body"], "msg": "value is not a valid dict", "type": "type_error.dict"}]
    errors = []

    def bad(field, msg, kind):
        errors.append({"loc": ["body", field], "msg": msg, "type": kind})

    if not isinstance(query.get("accent_phrases"), list):
        bad("accent_phrases", "value is not a valid list", "type_error.list")
    for field in SCALES:
        value = query.get(field)
        if isinstance(value, bool) or not isinstance(value, (int, float)):
            bad(field, "value is not a valid float", "type_error.float")
    rate = query.get("outputSamplingRate")
    if isinstance(rate, bool) or not isinstance(rate, int) or rate <= 0:
        bad("outputSamplingRate", "value is not a valid positive integer", "type_error.integer")
    if not isinstance(query.get("outputStereo"), bool):
        bad("outputStereo", "value is not a valid boolean", "type_error.bool")
    if not isinstance(query.get("kana"), str):
        bad("kana", "the stand-in reads the text from kana; a string is required", "type_error.str")
    return errors


class Engine(BaseHTTPRequestHandler):
    server_version = "voicevox-engine-stand-in"
    # Keep-alive as the engine's server does: a client may send its next request on the same connection.
    protocol_version = "HTTP/1.1"
    speakers, styles = [], {}

    def reply(self, status, body, kind="application/json"):
        if kind == "application/json":
            body = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def missing(self, name):
        self.reply(422, {"detail": [{"loc": ["query", name], "msg": "field required", "type": "value_error.missing"}]})

    def style(self, params):
        """The espeak-ng voice of the query's speaker, or None after refusing the request."""
        if "speaker" not in params:
            self.missing("speaker")
            return None
        try:
            speaker = int(params["speaker"][0])
        except ValueError:
            self.reply(422, {"detail": [{"loc": ["query", "speaker"], "msg": "value is not a valid integer", "type": "type_error.integer"}]})
            return None
        if speaker not in self.styles:
            self.reply(422, {"detail": "該当するスタイル(style_id=%d)が見つかりません" % speaker})
            return None
        return self.styles[speaker]

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == "/speakers":
            self.reply(200, self.speakers)
        elif url.path in ("/audio_query", "/synthesis"):
            self.reply(405, {"detail": "Method Not Allowed"})
        else:
            self.reply(404, {"detail": "Not Found"})

    def do_POST(self):
        url = urlsplit(self.path)
        params = parse_qs(url.query, keep_blank_values=True)
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if url.path == "/audio_query":
            voice = self.style(params)
            if voice is None:
                return
            if "text" not in params:
                self.missing("text")
                return
            self.reply(200, {"accent_phrases": [], "speedScale": 1.0, "pitchScale": 0.0, "intonationScale": 1.0,
                             "volumeScale": 1.0, "prePhonemeLength": 0.1, "postPhonemeLength": 0.1,
                             "outputSamplingRate": 24000, "outputStereo": False, "kana": params["text"][0]})
        elif url.path == "/synthesis":
            voice = self.style(params)
            if voice is None:
                return
            try:
                query = json.loads(body.decode("utf-8"))
            except ValueError as x:
                self.reply(422, {"detail": [{"loc": ["body", 0], "msg": str(x), "type": "value_error.jsondecode"}]})
                return
            errors = query_errors(query)
            if errors:
                self.reply(422, {"detail": errors})
                return
            try:
                self.reply(200, synthesize(query, voice), "audio/wav")
            except RuntimeError as x:
                self.reply(500, {"detail": str(x)})
        elif url.path == "/speakers":
            self.reply(405, {"detail": "Method Not Allowed"})
        else:
            self.reply(404, {"detail": "Not Found"})


def main():
    parser = argparse.ArgumentParser(description="VOICEVOX engine stand-in speaking with espeak-ng")
    parser.add_argument("--port", type=int, default=50021)
    port = parser.parse_args().port
    Engine.speakers, Engine.styles = build_styles()
    server = ThreadingHTTPServer(("127.0.0.1", port), Engine)
    print("VOICEVOX engine stand-in: http://127.0.0.1:%d/ (%d styles)" % (server.server_address[1], len(Engine.styles)),
          file=sys.stderr, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()

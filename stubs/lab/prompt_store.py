# Stand-in for the voice-lab prompt store: caches what is derived from a voice pack's reference
# audio and transcript as <sampleSha256>.<kind>.safetensors in the prompt cache folder (the files
# Library.Forget removes). Here the derived feature is the reference's mean pitch in Hz, which
# picks the espeak-ng voice; the transcript travels in the file's metadata.
import json
import os
import struct
import wave


def mean_pitch(path):
    # Rising zero crossings per second over the louder half of the 20 ms frames.
    with wave.open(path, "rb") as w:
        rate = w.getframerate()
        data = w.readframes(w.getnframes())
    samples = struct.unpack("<%dh" % (len(data) // 2), data[: len(data) // 2 * 2])
    size = rate // 50
    frames = [samples[at:at + size] for at in range(0, len(samples) - size + 1, size)]
    if not frames:
        return 0.0
    energy = [sum(s * s for s in f) for f in frames]
    loud = sorted(energy)[len(energy) // 2]
    voiced = [f for f, e in zip(frames, energy) if e >= loud and e > 0]
    crossings = sum(1 for f in voiced for a, b in zip(f, f[1:]) if a < 0 <= b)
    return crossings * rate / (len(voiced) * size) if voiced else 0.0


class PromptStore:
    def __init__(self, folder):
        self.folder = folder

    def get(self, sha, reference, transcript, kind):
        cached = os.path.join(self.folder, "%s.%s.safetensors" % (sha, kind)) if self.folder else None
        if cached and os.path.exists(cached):
            with open(cached, "rb") as f:
                size = struct.unpack("<Q", f.read(8))[0]
                header = json.loads(f.read(size).decode("utf-8"))
                pitch = struct.unpack("<f", f.read(4))[0]
            return {"pitch": pitch, "transcript": header["__metadata__"]["transcript"]}
        if not reference or not os.path.exists(reference):
            raise ValueError("声パックの参照音声が見つかりません。")
        features = {"pitch": mean_pitch(reference), "transcript": transcript or ""}
        if cached:
            os.makedirs(self.folder, exist_ok=True)
            header = json.dumps({"__metadata__": {"transcript": features["transcript"]},
                                 "pitch": {"dtype": "F32", "shape": [1], "data_offsets": [0, 4]}}).encode("utf-8")
            with open(cached + ".tmp", "wb") as f:
                f.write(struct.pack("<Q", len(header)) + header + struct.pack("<f", features["pitch"]))
            os.replace(cached + ".tmp", cached)
        return features

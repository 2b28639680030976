# Stand-in for the voice-lab speech generation (the real one runs the speech model on the
# reference prompt): speaks the text with espeak-ng's Japanese voice, a female variant when the
# reference voice is high, and returns 16-bit mono PCM at 24000 Hz. Pitch is in semitones
# (-12..12, two espeak-ng pitch steps per semitone around 50) and speed a factor (0.5..2 of
# espeak-ng's 175 words a minute).
import struct
import subprocess

RATE = 24000


def speak(text, features, pitch, speed):
    voice = "ja+f3" if features and features["pitch"] >= 165 else "ja"
    wav = subprocess.run(
        ["espeak-ng", "-v", voice, "-p", str(max(0, min(99, 50 + 2 * int(pitch)))),
         "-s", str(max(80, min(450, int(round(175 * float(speed)))))), "--stdout", text],
        stdout=subprocess.PIPE, stderr=subprocess.PIPE, check=True).stdout
    rate = struct.unpack("<i", wav[24:28])[0]
    data = wav[wav.index(b"data") + 8:]
    return resample(data[: len(data) // 2 * 2], rate)


def resample(pcm, rate):
    source = struct.unpack("<%dh" % (len(pcm) // 2), pcm)
    if rate == RATE or not source:
        return pcm
    count = len(source) * RATE // rate
    last = len(source) - 1
    out = []
    for i in range(count):
        x = i * rate / RATE
        j = min(int(x), last)
        k = min(j + 1, last)
        out.append(int(source[j] + (source[k] - source[j]) * (x - j)))
    return struct.pack("<%dh" % len(out), *out)


def wave_file(pcm):
    return (b"RIFF" + struct.pack("<I", 36 + len(pcm)) + b"WAVEfmt " +
            struct.pack("<IHHIIHH", 16, 1, 1, RATE, RATE * 2, 2, 16) + b"data" + struct.pack("<I", len(pcm)) + pcm)

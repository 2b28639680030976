# Stand-in for the voice-lab reader (the real one loads the speech model from --model and keeps it
# between requests): answers one request. Warm-up (prepare) only loads the voice's prompt; mode
# "legacy" makes the whole phrase as one W frame (route "reference"); the fast modes stream P
# frames (route "stream"): "xvector" uses the speaker features, "icl" and "priority" the reference
# audio and transcript.
import os

import generation
import live_graph
from prompt_store import PromptStore


class LabReader:
    def __init__(self, model, cache):
        if not os.path.exists(os.path.join(model, "model.safetensors")):
            raise SystemExit("model not found: " + model)
        self.prompts = PromptStore(cache)

    def handle(self, request, audio):
        mode = request.get("mode") or "legacy"
        kind = "xvector" if mode in ("legacy", "xvector") else "icl"
        features = self.prompts.get(request.get("sampleSha256"), request.get("refAudio"), request.get("refText"), kind)
        if request.get("prepare"):
            return "reference" if mode == "legacy" else "stream"
        pcm = generation.speak(request.get("text") or "", features, request.get("pitch") or 0, request.get("speed") or 1)
        if not pcm:
            raise ValueError("音声を生成できませんでした。")
        if mode == "legacy":
            audio("W", generation.wave_file(pcm))
            return "reference"
        for piece in live_graph.pieces(pcm):
            audio("P", piece)
        return "stream"

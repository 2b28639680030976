# Stand-in for the voice-lab live decoding graph (the real one decodes the model's audio tokens
# step by step): hands out finished PCM in 200 ms pieces, as streaming decoding would.
STEP = 24000 // 5 * 2


def pieces(pcm):
    for at in range(0, len(pcm), STEP):
        yield pcm[at:at + STEP]

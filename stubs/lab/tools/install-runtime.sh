#!/bin/sh
# Lays out a stand-in for the voice-lab runtime (an embedded CPython and the qwen3-tts-0.6b speech
# model, which can't be had here) in the folder Lab.FindRuntime tries: the user's
# ApplicationData (~/.config under Mono) + tiktok-suika-overlay/optional-modules/voice-lab/runtime,
# or in the folder given as $1. cpython/python/python.exe is a shell script that runs python3 on
# the worker stand-in (stubs/lab/*.py, embedded as lab.*); the model file is blank.
set -e
root="${1:-${XDG_CONFIG_HOME:-$HOME/.config}/tiktok-suika-overlay/optional-modules/voice-lab/runtime}"
mkdir -p "$root/cpython/python" "$root/qwen3-tts-0.6b"
printf '#!/bin/sh\nexec python3 "$@"\n' > "$root/cpython/python/python.exe"
chmod +x "$root/cpython/python/python.exe"
: > "$root/qwen3-tts-0.6b/model.safetensors"
echo "$root"

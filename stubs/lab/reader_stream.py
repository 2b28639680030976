# Stand-in for the voice-lab streaming reader, the script Lab starts:
#   python -I -B -u -X utf8 reader_stream.py --device auto|cpu --model <dir> [--prompt-cache <dir>]
# It serves Lab.Exchange's frame protocol (worker.py) with the espeak-ng stand-in (lab_reader.py).
import argparse
import os
import sys

# -I leaves the script's own folder off sys.path; the other scripts sit beside this one.
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))

import worker
from lab_reader import LabReader

options = argparse.ArgumentParser()
options.add_argument("--device", choices=["auto", "cpu"], default="auto")
options.add_argument("--model", required=True)
options.add_argument("--prompt-cache")
args = options.parse_args()
# Lab passes Windows paths (the runtime's folder names are joined with backslashes); here they are
# read as Windows reads them.
model = args.model.replace("\\", os.sep)
cache = args.prompt_cache.replace("\\", os.sep) if args.prompt_cache else None
# No accelerator here, so "auto" runs on the CPU.
worker.serve(LabReader(model, cache).handle, "cpu")

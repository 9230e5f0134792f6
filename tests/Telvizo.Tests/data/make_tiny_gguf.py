#!/usr/bin/env python3
"""Write a tiny random-weight llama-architecture GGUF v3 file (stdlib only, no numpy).
Usage: python3 make_tiny_gguf.py out.gguf [n_embd] [n_layer] [n_head] [seed]
Test copy: CTX sets the trained context length (default 512)."""
import os, random, struct, sys
from array import array

out = sys.argv[1] if len(sys.argv) > 1 else "tiny.gguf"
E  = int(sys.argv[2]) if len(sys.argv) > 2 else 64    # n_embd
L  = int(sys.argv[3]) if len(sys.argv) > 3 else 2     # n_layer
H  = int(sys.argv[4]) if len(sys.argv) > 4 else 4     # n_head (= n_head_kv)
FF = 2 * E                                            # n_ff
rnd = random.Random(int(sys.argv[5]) if len(sys.argv) > 5 else 1234)

# SPM ("llama") vocab: <unk> <s> </s>, 256 byte tokens, then some printable words
tokens = ["<unk>", "<s>", "</s>"] + [f"<0x{b:02X}>" for b in range(256)]
types  = [2, 3, 3] + [6] * 256                         # 1 normal 2 unknown 3 control 6 byte
words  = ["\u2581" + w for w in "the a of and to in is it you that he was for on are with as I his they".split()]
words += list("abcdefghijklmnopqrstuvwxyz") + ["\u2581"]
tokens += words; types += [1] * len(words)
scores = [0.0] * 259 + [-float(i) for i in range(len(words))]
V = len(tokens)

def s(x): b = x.encode(); return struct.pack("<Q", len(b)) + b
U32, I32, F32, STR, ARR = 4, 5, 6, 8, 9
kv = [("general.architecture", STR, "llama"), ("general.name", STR, "tiny-random"),
      ("general.alignment", U32, 32),
      ("llama.context_length", U32, int(os.environ.get("CTX", 512))), ("llama.embedding_length", U32, E),
      ("llama.block_count", U32, L), ("llama.feed_forward_length", U32, FF),
      ("llama.attention.head_count", U32, H), ("llama.attention.head_count_kv", U32, H),
      ("llama.rope.dimension_count", U32, E // H), ("llama.rope.freq_base", F32, 10000.0),
      ("llama.attention.layer_norm_rms_epsilon", F32, 1e-5), ("llama.vocab_size", U32, V),
      ("tokenizer.ggml.model", STR, "llama"),
      ("tokenizer.ggml.tokens", ARR, (STR, tokens)), ("tokenizer.ggml.scores", ARR, (F32, scores)),
      ("tokenizer.ggml.token_type", ARR, (I32, types)),
      ("tokenizer.ggml.unknown_token_id", U32, 0), ("tokenizer.ggml.bos_token_id", U32, 1),
      ("tokenizer.ggml.eos_token_id", U32, 2), ("tokenizer.ggml.add_bos_token", 7, True)]

import os  # DROP=key1,key2 drops metadata keys (to probe which ones llama.cpp requires)
kv = [x for x in kv if x[0] not in os.environ.get("DROP", "").split(",")]

def val(t, v):
    if t == STR: return s(v)
    if t == ARR:
        et, xs = v
        return struct.pack("<IQ", et, len(xs)) + b"".join(val(et, x) for x in xs)
    return struct.pack({U32: "<I", I32: "<i", F32: "<f", 7: "<?"}[t], v)

# tensors: name -> ggml dims (ne0 = input/row length first); all F32 (ggml type 0)
tens = [("token_embd.weight", [E, V]), ("output_norm.weight", [E]), ("output.weight", [E, V])]
for i in range(L):
    p = f"blk.{i}."
    tens += [(p + "attn_norm.weight", [E]), (p + "attn_q.weight", [E, E]), (p + "attn_k.weight", [E, E]),
             (p + "attn_v.weight", [E, E]), (p + "attn_output.weight", [E, E]), (p + "ffn_norm.weight", [E]),
             (p + "ffn_gate.weight", [E, FF]), (p + "ffn_up.weight", [E, FF]), (p + "ffn_down.weight", [FF, E])]

pad = lambda n: (-n) % 32
header = b"GGUF" + struct.pack("<IQQ", 3, len(tens), len(kv))
header += b"".join(s(k) + struct.pack("<I", t) + val(t, v) for k, t, v in kv)
data, infos = b"", b""
for name, dims in tens:
    n = 1
    for d in dims: n *= d
    w = array("f", [1.0] * n) if name.endswith("norm.weight") else \
        array("f", [rnd.gauss(0, 0.5 if name == "token_embd.weight" else 1 / dims[0] ** 0.5) for _ in range(n)])
    infos += s(name) + struct.pack("<I", len(dims)) + b"".join(struct.pack("<Q", d) for d in dims) \
             + struct.pack("<IQ", 0, len(data))
    data += w.tobytes(); data += b"\0" * pad(len(data))
blob = header + infos
with open(out, "wb") as f:
    f.write(blob + b"\0" * pad(len(blob)) + data)
print(f"wrote {out}: vocab={V} n_embd={E} n_layer={L} n_head={H} n_ff={FF} tensors={len(tens)}")

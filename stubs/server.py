#!/usr/bin/python3
"""Stand-in for every HTTPS server the program reaches, in one process on 127.0.0.1:443,
routed by the Host header (the host names are mapped to 127.0.0.1 by stubs/setup.sh):

  www.cydania.example   the program's desktop API (/api/desktop/*.php): accounts, e-mailed
                        6-digit codes (written to STATE/outbox.txt), trial, quota, feedback...
  cydania.example       the program's server API (/api/*.php): API keys, courses, sync, ping,
                        usage log
  updates.example       version.json (stubs/data/version.json) and the installer download
  api.anthropic.com     Claude Messages API: JSON computed from the prompt's chunks
  api.openai.com        embeddings computed from hashed words
  api.deepgram.com      transcription of the received audio (ffmpeg's asr filter)
  api.mistral.ai        same, in Voxtral's verbose_json shape
  s3.eu-central-003.backblazeb2.com   B2's S3 API: objects stored to STATE/b2, served back

Control paths for tests only, under /_stand-in/ on www.cydania.example: mark_paid, expire, set_provider,
set_version, fail. Debian's python3 standard library only.
"""
import base64, datetime, email.parser, email.policy, gzip, hashlib, json, math, os, random
import re, ssl, subprocess, sys, tempfile, threading, time, urllib.parse, uuid
from collections import Counter
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
STATE = os.environ.get("STUBS_STATE", "/tmp/cydania-stubs")
TRIAL_DAYS = 14
CODE_TTL = 120
CODE_ATTEMPTS = 3
MONTHLY_QUOTA = 20
B2_HOST = "s3.eu-central-003.backblazeb2.com"
LOCK = threading.RLock()


def now():
    return datetime.datetime.now()


def load_state():
    path = os.path.join(STATE, "state.json")
    if os.path.exists(path):
        with open(path, encoding="utf-8") as f:
            return json.load(f)
    return {
        "accounts": {}, "codes": {}, "pending": {}, "transcripts": {}, "usage": [],
        "notifications": [], "feedback": [], "fail": [], "provider": "deepgram", "version": None,
        "keys": {name: prefix + uuid.uuid4().hex for name, prefix in [
            ("DeepgramApiKey", "dg-"), ("AnthropicApiKey", "sk-ant-"), ("OpenAiApiKey", "sk-"),
            ("MistralApiKey", "mistral-"), ("B2KeyId", "b2id"), ("B2ApplicationKey", "b2key-")]},
    }


DB = None


def save():
    tmp = os.path.join(STATE, "state.json.tmp")
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(DB, f, ensure_ascii=False, indent=1)
    os.replace(tmp, os.path.join(STATE, "state.json"))


def mail(to, subject, body):
    with open(os.path.join(STATE, "outbox.txt"), "a", encoding="utf-8") as f:
        f.write(f"{now():%Y-%m-%d %H:%M:%S} | {to} | {subject} | {body}\n")


def hash_password(password, salt):
    return hashlib.sha256((salt + password).encode()).hexdigest()


# ---------------------------------------------------------------- the program's desktop API

def user_data(acc):
    exp = datetime.datetime.fromisoformat(acc["expiration_date"])
    days = max(0, (exp.date() - now().date()).days)
    expired = exp < now()
    return {
        "id": acc["id"], "email": acc["email"], "nom": acc["nom"], "prenom": acc["prenom"],
        "statut": acc["statut"], "expiration_date": acc["expiration_date"],
        "days_remaining": days, "show_warning": acc["statut"] == "T" and days <= 3,
        "is_active": not acc.get("suspended") and not expired, "expired": expired,
        "api_token": acc["api_token"],
    }


def check_password(acc, password):
    return acc is not None and acc["password"] == hash_password(password or "", acc["salt"])


def refusal(acc):
    """Why an account with the right password may not sign in, or None."""
    if acc.get("suspended"):
        return {"success": False, "error": "Votre compte est suspendu. Contactez le support.", "statut": "suspendu"}
    if datetime.datetime.fromisoformat(acc["expiration_date"]) < now():
        return {"success": False, "expired": True, "statut": "expire",
                "expiration_date": acc["expiration_date"][:10],
                "error": "Votre abonnement a expiré."}
    return None


def send_code(email_addr, purpose):
    code = f"{random.randint(0, 999999):06d}"
    DB["codes"][email_addr] = {"code": code, "purpose": purpose, "attempts": CODE_ATTEMPTS,
                               "expires": time.time() + CODE_TTL}
    mail(email_addr, "Votre code de vérification cydania", f"code : {code}")
    return {"success": True, "email_sent": True, "expires_in": CODE_TTL}


def check_code(email_addr, code, purpose):
    entry = DB["codes"].get(email_addr)
    if not entry or entry["purpose"] != purpose:
        return {"success": False, "error": "Aucun code en attente pour cet email.", "remaining_attempts": 0}
    if time.time() > entry["expires"]:
        del DB["codes"][email_addr]
        return {"success": False, "error": "Code expiré. Demandez un nouveau code.", "expired": True,
                "remaining_attempts": 0}
    if entry["code"] != code:
        entry["attempts"] -= 1
        if entry["attempts"] <= 0:
            del DB["codes"][email_addr]
            return {"success": False, "error": "Trop de tentatives. Demandez un nouveau code.", "remaining_attempts": 0}
        return {"success": False, "error": "Code incorrect.", "remaining_attempts": entry["attempts"]}
    del DB["codes"][email_addr]
    return None


def desktop_api(name, body, query):
    accounts = DB["accounts"]
    if name == "register":
        addr = (body.get("email") or "").strip().lower()
        if not addr or "@" not in addr or not body.get("password"):
            return {"success": False, "error": "Email et mot de passe requis."}
        if addr in accounts:
            return {"success": False, "error": "Un compte existe déjà avec cet email."}
        previous = DB["pending"].get(addr, {})
        salt = uuid.uuid4().hex
        DB["pending"][addr] = {"email": addr, "salt": salt, "password": hash_password(body["password"], salt),
                               "nom": body.get("nom") or previous.get("nom", ""),
                               "prenom": body.get("prenom") or previous.get("prenom", "")}
        return send_code(addr, "register")
    if name == "verify_register":
        addr = (body.get("email") or "").strip().lower()
        error = check_code(addr, str(body.get("code", "")), "register")
        if error:
            return error
        pending = DB["pending"].pop(addr)
        acc = dict(pending, id=len(accounts) + 1, statut="T", paid=False, api_token=uuid.uuid4().hex,
                   expiration_date=(now() + datetime.timedelta(days=TRIAL_DAYS)).replace(microsecond=0).isoformat())
        accounts[addr] = acc
        return {"success": True, "message": "Compte créé.", "user": user_data(acc)}
    if name in ("login", "check_auth"):
        addr = (body.get("email") or "").strip().lower()
        acc = accounts.get(addr)
        if not check_password(acc, body.get("password")):
            return {"success": False, "error": "Email ou mot de passe incorrect."}
        refused = refusal(acc)
        if refused:
            return refused
        if name == "login":
            return send_code(addr, "login")
        data = user_data(acc)
        return {"success": True, "user": data, "statut": "actif", "days_remaining": data["days_remaining"],
                "show_warning": data["show_warning"]}
    if name == "verify_login":
        addr = (body.get("email") or "").strip().lower()
        error = check_code(addr, str(body.get("code", "")), "login")
        if error:
            return error
        return {"success": True, "user": user_data(accounts[addr])}
    if name == "change_password":
        acc = accounts.get((body.get("email") or "").strip().lower())
        if not check_password(acc, body.get("oldPassword")):
            return {"success": False, "error": "Mot de passe actuel incorrect."}
        if not body.get("newPassword"):
            return {"success": False, "error": "Nouveau mot de passe vide."}
        acc["password"] = hash_password(body["newPassword"], acc["salt"])
        mail(acc["email"], "Mot de passe modifié", "votre mot de passe cydania a été modifié")
        return {"success": True, "message": "Mot de passe modifié."}
    if name == "check_quota":
        acc = accounts.get((query.get("email") or "").strip().lower())
        if acc is None or not acc.get("paid"):
            return {"allowed": False, "subscription_required": True, "quota_videos": 0, "videos_used": 0,
                    "videos_restantes": 0, "quota_recherches": 0,
                    "reason": "Le traitement des formations est réservé aux abonnés."}
        month = now().strftime("%Y-%m")
        used = sum(1 for t in DB["transcripts"].values() if t["email"] == acc["email"] and t["date"].startswith(month))
        left = max(0, MONTHLY_QUOTA - used)
        return {"allowed": left > 0, "subscription_required": False, "quota_videos": MONTHLY_QUOTA,
                "videos_used": used, "videos_restantes": left, "quota_recherches": 200,
                "reason": "" if left > 0 else f"Quota mensuel de {MONTHLY_QUOTA} vidéos atteint."}
    if name == "notify_participants":
        jour_id = int(body.get("jourFormationId") or 0)
        formation = next((f for f in formations() if any(j["id"] == jour_id for j in f["jours"])), None)
        if formation is None:
            return {"success": False, "error": "Jour de formation inconnu."}
        for participant in formation.get("participants", []):
            mail(participant, "Nouvelle vidéo en ligne", f"{formation['titre']} : jour {jour_id} en ligne")
        DB["notifications"].append({"type": "participants", "email": body.get("email"), "jour": jour_id})
        return {"success": True, "message": f"{len(formation.get('participants', []))} participants notifiés"}
    if name == "send_notification":
        ok = bool(body.get("success"))
        mail(body.get("email"), "Traitement terminé" if ok else "Échec du traitement",
             "votre vidéo a été traitée" if ok else f"erreur : {body.get('errorMessage')}")
        DB["notifications"].append({"type": "user", "email": body.get("email"), "success": ok})
        return {"success": True}
    return None


def form_parts(handler, raw):
    """(name, filename, data) of each part of a multipart/form-data body."""
    msg = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
        b"Content-Type: " + handler.headers.get("Content-Type", "").encode() + b"\r\n\r\n" + raw)
    return [(part.get_param("name", header="content-disposition"), part.get_filename(),
             part.get_payload(decode=True) or b"") for part in msg.iter_parts()]


def send_feedback(handler, raw, query):
    message, files = "", []
    folder = os.path.join(STATE, "feedback", str(len(DB["feedback"]) + 1))
    os.makedirs(folder, exist_ok=True)
    for name, filename, data in form_parts(handler, raw):
        if filename:
            filename = os.path.basename(filename)
            with open(os.path.join(folder, filename), "wb") as f:
                f.write(data)
            files.append(filename)
        elif name == "message":
            message = data.decode("utf-8")
    if not message.strip():
        return {"success": False, "error": "Message vide."}
    DB["feedback"].append({"email": query.get("email"), "message": message, "files": files, "folder": folder})
    mail("support@cydania.example", "Nouveau ticket", f"de {query.get('email')} : {message[:80]}")
    return {"success": True, "message": "Ticket enregistré."}


# ---------------------------------------------------------------- the program's server API

def formations():
    with open(os.path.join(HERE, "data", "formations.json"), encoding="utf-8") as f:
        return json.load(f)["formations"]


def user_by_token(token):
    return next((a for a in DB["accounts"].values() if token and a["api_token"] == token), None)


def server_api(handler, name, raw, query):
    token = handler.headers.get("X-API-Token")
    if name == "ping":
        if raw and handler.headers.get("X-Compressed-Json") == "gzip":
            json.loads(gzip.decompress(raw))
        return 200, {"success": True, "message": "pong", "authenticated": user_by_token(token) is not None,
                     "time": now().isoformat()}
    if name == "log_api_usage":
        row = json.loads(raw or b"{}")
        if user_by_token(row.get("api_token")) is None:
            return 401, {"success": False, "error": "token API invalide"}
        DB["usage"].append(row)
        return 200, {"success": True}
    acc = user_by_token(token)
    if acc is None:
        return 401, {"success": False, "error": "token API invalide ou manquant"}
    if name == "get_api_keys":
        keys = dict(DB["keys"], TranscriptionProvider=DB["provider"], B2BucketName="cydania-videos",
                    B2Endpoint=B2_HOST, B2CdnUrl="")
        return 200, {"success": True, "data": {"keys": keys}}
    if name == "get_formations":
        email_addr = (handler.headers.get("X-User-Email") or "").lower()
        if email_addr != acc["email"]:
            return 403, {"success": False, "error": "utilisateur inconnu"}
        return 200, {"success": True, "formations": [
            {k: f[k] for k in ("id", "titre", "entreprise", "date_debut", "date_fin", "organisme_nom")}
            for f in formations()]}
    if name == "get_jours_formation":
        fid = int(query.get("formation_id") or 0)
        formation = next((f for f in formations() if f["id"] == fid), None)
        if formation is None:
            return 200, {"success": False, "error": "formation inconnue"}
        videos = {t["jour_formation_id"]: t["video_url"] for t in DB["transcripts"].values() if t.get("video_url")}
        return 200, {"success": True, "jours": [dict(j, lien_video=videos.get(j["id"])) for j in formation["jours"]]}
    if name == "sync_transcript":
        if handler.headers.get("X-Compressed-Json") == "gzip":
            raw = gzip.decompress(raw)
        data = json.loads(raw)
        if not data.get("jour_formation_id"):
            return 400, {"success": False, "error": "jour_formation_id manquant"}
        tid = len(DB["transcripts"]) + 1
        folder = os.path.join(STATE, "sync", str(tid))
        os.makedirs(folder, exist_ok=True)
        with open(os.path.join(folder, "transcript.json"), "w", encoding="utf-8") as f:
            json.dump(data, f, ensure_ascii=False)
        DB["transcripts"][str(tid)] = {"id": tid, "email": acc["email"], "date": now().isoformat(),
                                       "jour_formation_id": data["jour_formation_id"], "video_url": data.get("video_url"),
                                       "recording_type": data.get("recording_type"),
                                       "chunks_expected": data.get("chunks_count"), "chunks": 0}
        return 200, {"success": True, "transcript_id": tid}
    if name == "sync_chunks":
        data = json.loads(raw)
        entry = DB["transcripts"].get(str(data.get("transcript_id")))
        if entry is None:
            return 404, {"success": False, "error": "transcript inconnu"}
        path = os.path.join(STATE, "sync", str(entry["id"]), "chunks.jsonl")
        stored = set(entry.setdefault("indexes", []))
        with open(path, "a", encoding="utf-8") as f:
            for chunk in data["chunks"]:
                if chunk["chunk_index"] not in stored:  # a batch sent again replaces nothing
                    stored.add(chunk["chunk_index"])
                    f.write(json.dumps(chunk, ensure_ascii=False) + "\n")
        entry["indexes"] = sorted(stored)
        entry["chunks"] = len(stored)
        return 200, {"success": True, "received": len(data["chunks"])}
    if name == "sync_status":
        entry = DB["transcripts"].get(str(query.get("transcript_id")))
        if entry is None:
            return 404, {"success": False, "error": "transcript inconnu"}
        return 200, {"success": True, "chunks_count": entry["chunks"]}
    return None


# ---------------------------------------------------------------- AI services

STOP = set("""le la les un une des de du et en à a au aux ce ces cette dans pour par sur avec est sont qui que
quoi ne pas plus on nous vous il elle ils elles je tu se sa son ses leur leurs y d l c s n qu j m t mais ou donc
the a an and or of to in on for is are be was were it this that with as at by from we you i they he she them
our your us so do does not no yes what who how all can will just about""".split())


def words_of(text):
    return [w for w in re.findall(r"[a-zà-ÿ0-9']+", text.lower()) if w not in STOP and len(w) > 2]


def key_terms(text, count):
    return [w for w, _ in Counter(words_of(text)).most_common(count)] or ["contenu"]


def parse_chunks(prompt):
    chunks = []
    for m in re.finditer(r"^## CHUNK (\d+) \[(\d+):(\d+)\]([^\n]*)\n(.*?)(?=^##? |\Z)", prompt, re.S | re.M):
        marker = m.group(4)
        chunks.append({"index": int(m.group(1)), "seconds": int(m.group(2)) * 60 + int(m.group(3)),
                       "text": m.group(5).strip(),
                       "transition": marker.split("TRANSITION MAJEURE :", 1)[1].strip() if "TRANSITION MAJEURE" in marker else None})
    return chunks


def chapter(title_words, text, extra):
    concepts = key_terms(text, 5)
    sentence = re.split(r"(?<=[.!?])\s", text.strip())[0][:200]
    return dict({"title": " ".join(title_words) if title_words else concepts[0],
                 "key_concepts": concepts,
                 "learning_objectives": f"ce passage aborde {', '.join(concepts[:3])}. {sentence}"}, **extra)


def claude_answer(prompt):
    if "# ANALYSE SÉMANTIQUE DU TRANSCRIPT" in prompt:
        chunks = parse_chunks(prompt)
        boundaries = []
        for prev, cur in zip(chunks, chunks[1:]):
            a, b = set(words_of(prev["text"])), set(words_of(cur["text"]))
            similarity = len(a & b) / max(1, len(a | b))
            if similarity < 0.5:
                boundaries.append({"chunk_index": cur["index"], "confidence": int(round((1 - similarity) * 100)),
                                   "transition_type": "nouveau_sujet",
                                   "brief_description": " ".join(key_terms(cur["text"], 5)),
                                   "previous_topic": " ".join(key_terms(prev["text"], 3)),
                                   "new_topic": " ".join(key_terms(cur["text"], 3))})
        return {"total_chunks_analyzed": len(chunks), "boundaries": boundaries}
    if "# TRANSCRIPT AVEC TRANSITIONS SÉMANTIQUES IDENTIFIÉES" in prompt:
        chunks = parse_chunks(prompt.split("# TRANSITIONS SÉMANTIQUES IDENTIFIÉES")[0])
        starts = [c for c in chunks if c["index"] == 0 or c["transition"]]
        chapters = []
        for n, start in enumerate(starts):
            end = starts[n + 1]["index"] if n + 1 < len(starts) else None
            part = [c for c in chunks if c["index"] >= start["index"] and (end is None or c["index"] < end)]
            text = " ".join(c["text"] for c in part)
            span = ((starts[n + 1]["seconds"] if end is not None else part[-1]["seconds"] + 60) - start["seconds"]) / 60
            chapters.append(chapter((start["transition"] or "introduction").split(), text,
                                    {"chunk_index": start["index"], "duration_minutes": max(1, math.ceil(span))}))
        everything = " ".join(c["text"] for c in chunks)
        return {"duration_minutes": max(1, math.ceil((chunks[-1]["seconds"] + 60) / 60)), "total_chunks": len(chunks),
                "main_topic": " ".join(key_terms(everything, 3)), "pedagogical_approach": "exposé suivi d'exemples",
                "chapters": chapters}
    if "mono-chapitre" in prompt:
        text = prompt.split("## TRANSCRIPT À ANALYSER", 1)[1].split("## INSTRUCTIONS FINALES")[0]
        total = int(re.search(r'"total_chunks": (\d+)', prompt).group(1))
        minutes = int(re.search(r'"duration_minutes": (\d+)', prompt).group(1))
        return {"duration_minutes": minutes, "total_chunks": total, "main_topic": " ".join(key_terms(text, 3)),
                "pedagogical_approach": "exposé continu sur un sujet",
                "chapters": [chapter(key_terms(text, 3), text, {"chunk_index": 0, "duration_minutes": minutes})]}
    if "## TRANSCRIPTION À ANALYSER" in prompt:
        text = prompt.split("## TRANSCRIPTION À ANALYSER", 1)[1].split("## INSTRUCTIONS FINALES")[0].strip()
        words = text.split()
        size = 150  # about a minute of speech
        chapters = []
        for n, first in enumerate(range(0, max(1, len(words)), size)):
            part = " ".join(words[first:first + size])
            seconds = n * 60
            chapters.append(chapter(key_terms(part, 3), part, {
                "timestamp": f"{seconds // 3600:02d}:{seconds % 3600 // 60:02d}:{seconds % 60:02d}",
                "duration_minutes": 1}))
        return {"duration_minutes": len(chapters), "main_topic": " ".join(key_terms(text, 3)),
                "pedagogical_approach": "exposé", "chapters": chapters}
    return {"error": "demande non reconnue"}


def embed(text, dims=256):
    vector = [0.0] * dims
    for word in words_of(text) or text.lower().split():
        h = hashlib.md5(word.encode()).digest()
        vector[h[0] % dims] += 1.0 if h[1] % 2 == 0 else -1.0
    norm = math.sqrt(sum(v * v for v in vector)) or 1.0
    return [round(v / norm, 6) for v in vector]


def recognize(audio):
    """Utterances (start, end, text) recognized in the audio by ffmpeg's asr filter."""
    model = "/usr/share/pocketsphinx/model/en-us"
    with tempfile.TemporaryDirectory() as tmp:
        src, out = os.path.join(tmp, "in.audio"), os.path.join(tmp, "asr.txt")
        with open(src, "wb") as f:
            f.write(audio)
        flt = (f"aresample=16000,apad=pad_dur=2,asr=hmm={model}/en-us:lm={model}/en-us.lm.bin:"
               f"dict={model}/cmudict-en-us.dict,ametadata=mode=print:file={out}")
        probe = subprocess.run(["ffmpeg", "-hide_banner", "-nostdin", "-i", src, "-ac", "1", "-af", flt, "-f", "null", "-"],
                               capture_output=True, text=True)
        if probe.returncode != 0:
            raise ValueError(probe.stderr.strip().splitlines()[-1] if probe.stderr.strip() else "audio illisible")
        m = re.search(r"Duration: (\d+):(\d+):(\d+\.\d+)", probe.stderr)
        duration = int(m.group(1)) * 3600 + int(m.group(2)) * 60 + float(m.group(3)) if m else 0.0
        utterances, start, end = [], 0.0, 0.0
        for line in open(out, encoding="utf-8").read().splitlines() if os.path.exists(out) else []:
            if line.startswith("frame:"):
                end = min(float(line.rsplit("pts_time:", 1)[1]), duration or 1e9)
            elif line.startswith("lavfi.asr.text=") and line[15:].strip():
                utterances.append((start, max(end, start + 0.1), line[15:].strip()))
                start = end
        return duration, utterances


def timed_words(utterances):
    words = []
    for start, end, text in utterances:
        tokens = text.split()
        step = (end - start) / len(tokens)
        for n, token in enumerate(tokens):
            words.append({"word": token, "start": round(start + n * step, 3), "end": round(start + (n + 1) * step, 3)})
    return words


def deepgram(raw):
    duration, utterances = recognize(raw)
    words = timed_words(utterances)
    for w in words:
        w.update(confidence=0.9, punctuated_word=w["word"])
    return {"metadata": {"request_id": str(uuid.uuid4()), "duration": duration, "channels": 1,
                         "models": ["nova-2"]},
            "results": {"channels": [{"alternatives": [{"transcript": " ".join(w["word"] for w in words),
                                                        "confidence": 0.9, "words": words}]}]}}


def voxtral(handler, raw):
    fields, audio = {}, None
    for name, filename, data in form_parts(handler, raw):
        if filename:
            audio = data
        else:
            fields[name] = data.decode()
    if audio is None:
        return 400, {"object": "error", "message": "file manquant"}
    duration, utterances = recognize(audio)
    result = {"model": fields.get("model"), "text": " ".join(u[2] for u in utterances), "language": fields.get("language"),
              "usage": {"prompt_audio_seconds": round(duration)}}
    DB.setdefault("transcriptions", []).append(result["text"])
    if fields.get("response_format") == "verbose_json":
        result["segments"] = [{"id": n, "start": round(s, 3), "end": round(e, 3), "text": t}
                              for n, (s, e, t) in enumerate(utterances)]
    return 200, result


# ---------------------------------------------------------------- Backblaze B2 (S3 API)

def aws_chunked(raw):
    out, pos = bytearray(), 0
    while True:
        eol = raw.index(b"\r\n", pos)
        size = int(raw[pos:eol].split(b";")[0], 16)
        if size == 0:
            return bytes(out)
        out += raw[eol + 2:eol + 2 + size]
        pos = eol + 2 + size + 2


def b2(handler, method, path, query, raw):
    auth = handler.headers.get("Authorization", "")
    if method in ("PUT", "POST", "DELETE") and f"Credential={DB['keys']['B2KeyId']}/" not in auth:
        return 403, "<Error><Code>InvalidAccessKeyId</Code><Message>clé B2 inconnue</Message></Error>"
    if "aws-chunked" in handler.headers.get("Content-Encoding", "") or \
            handler.headers.get("x-amz-content-sha256", "").startswith("STREAMING-"):
        raw = aws_chunked(raw)
    root = os.path.join(STATE, "b2")
    key = urllib.parse.unquote(path.lstrip("/"))
    target = os.path.join(root, key)
    if os.path.commonpath([root, os.path.abspath(target)]) != root:
        return 400, "<Error><Code>InvalidKey</Code></Error>"
    uploads = os.path.join(root, ".uploads")
    if method == "GET":
        if not os.path.isfile(target):
            return 404, "<Error><Code>NoSuchKey</Code></Error>"
        with open(target, "rb") as f:
            return 200, f.read()
    if method == "PUT" and "uploadId" in query:
        part = os.path.join(uploads, query["uploadId"], f"{int(query['partNumber']):05d}")
        with open(part, "wb") as f:
            f.write(raw)
        return 200, ("", {"ETag": '"%s"' % hashlib.md5(raw).hexdigest()})
    if method == "PUT":
        os.makedirs(os.path.dirname(target), exist_ok=True)
        with open(target, "wb") as f:
            f.write(raw)
        return 200, ("", {"ETag": '"%s"' % hashlib.md5(raw).hexdigest()})
    if method == "POST" and "uploads" in query:
        upload_id = uuid.uuid4().hex
        os.makedirs(os.path.join(uploads, upload_id))
        bucket, _, name = key.partition("/")
        return 200, (f"<InitiateMultipartUploadResult><Bucket>{bucket}</Bucket><Key>{name}</Key>"
                     f"<UploadId>{upload_id}</UploadId></InitiateMultipartUploadResult>", {})
    if method == "POST" and "uploadId" in query:
        folder = os.path.join(uploads, query["uploadId"])
        os.makedirs(os.path.dirname(target), exist_ok=True)
        with open(target, "wb") as out:
            for part in sorted(os.listdir(folder)):
                with open(os.path.join(folder, part), "rb") as f:
                    out.write(f.read())
                os.remove(os.path.join(folder, part))
        os.rmdir(folder)
        bucket, _, name = key.partition("/")
        return 200, (f"<CompleteMultipartUploadResult><Bucket>{bucket}</Bucket><Key>{name}</Key>"
                     f"<ETag>\"{uuid.uuid4().hex}-1\"</ETag></CompleteMultipartUploadResult>", {})
    if method == "DELETE" and "uploadId" in query:
        return 204, ""
    return 400, "<Error><Code>NotImplemented</Code></Error>"


# ---------------------------------------------------------------- HTTP plumbing

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.headers.get("Host", "-") if hasattr(self, "headers") else "-", fmt % args))

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = bytearray()
            while True:
                size = int(self.rfile.readline().split(b";")[0], 16)
                if size == 0:
                    self.rfile.readline()
                    return bytes(data)
                data += self.rfile.read(size)
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def reply(self, status, payload, headers=None):
        if isinstance(payload, (dict, list)):
            data, ctype = json.dumps(payload, ensure_ascii=False).encode(), "application/json; charset=utf-8"
        elif isinstance(payload, bytes):
            data, ctype = payload, "application/octet-stream"
        else:
            data, ctype = payload.encode(), "application/xml" if payload.startswith("<") else "text/plain; charset=utf-8"
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_PUT(self):
        self.route("PUT")

    def do_DELETE(self):
        self.route("DELETE")

    def do_HEAD(self):
        self.route("HEAD")

    def route(self, method):
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        url = urllib.parse.urlsplit(self.path)
        query = {k: v[-1] for k, v in urllib.parse.parse_qs(url.query, keep_blank_values=True).items()}
        raw = self.body()
        try:
            with LOCK:
                result = self.dispatch(method, host, url.path, query, raw)
                save()
        except Exception as ex:  # a broken request gets the server error a PHP page would give
            result = (500, {"success": False, "error": f"{type(ex).__name__}: {ex}"})
        status, payload = result
        headers = None
        if isinstance(payload, tuple):
            payload, headers = payload
        self.reply(status, payload, headers)

    def failure(self, host, path):
        for rule in DB["fail"]:
            if rule["host"] == host and rule["path"] in path and rule["count"] != 0:
                rule["count"] -= 1
                return rule["status"]
        return None

    def dispatch(self, method, host, path, query, raw):
        failing = self.failure(host, path)
        if failing and failing < 0:  # the request is served, then its answer is lost
            self.route_inner(method, host, path, query, raw)
            failing = -failing
        if failing:
            return failing, {"success": False, "error": "panne simulée"} if failing < 500 else \
                "<html><body><h1>%d</h1>bad gateway</body></html>" % failing
        return self.route_inner(method, host, path, query, raw)

    def route_inner(self, method, host, path, query, raw):
        bearer = (self.headers.get("Authorization") or "").split(" ", 1)[-1]
        if host == "www.cydania.example":
            if path.startswith("/_stand-in/"):
                return 200, control(path[len("/_stand-in/"):], query)
            m = re.fullmatch(r"/api/desktop/(\w+)\.php", path)
            if m and m.group(1) == "send_feedback":
                return 200, send_feedback(self, raw, query)
            if m and method == "POST":
                answer = desktop_api(m.group(1), json.loads(raw or b"{}"), query)
                if answer is not None:
                    return 200, answer
            if m and m.group(1) == "check_quota":
                return 200, desktop_api("check_quota", {}, query)
        elif host == "cydania.example":
            m = re.fullmatch(r"/api/(\w+)\.php", path)
            if m:
                answer = server_api(self, m.group(1), raw, query)
                if answer is not None:
                    return answer
            if path in ("/api", "/api/"):
                return 200, "<html><body>cydania api</body></html>"
            if path.endswith(".php"):
                return 200, f"<html><body>page {path}</body></html>"
        elif host == "updates.example":
            if path == "/api/version.json":
                with open(os.path.join(HERE, "data", "version.json"), encoding="utf-8") as f:
                    data = json.load(f)
                if DB["version"]:
                    data["version"] = DB["version"]
                if DB.get("download_url"):
                    data["download_url"] = DB["download_url"]
                return 200, data
            if path == "/download/cydania-setup.exe":
                with open(os.path.join(STATE, "cydania-setup.exe"), "rb") as f:
                    return 200, f.read()
        elif host == "api.anthropic.com" and path == "/v1/messages":
            if self.headers.get("x-api-key") != DB["keys"]["AnthropicApiKey"]:
                return 401, {"type": "error", "error": {"type": "authentication_error", "message": "invalid x-api-key"}}
            request = json.loads(raw)
            prompt = request["messages"][0]["content"]
            text = json.dumps(claude_answer(prompt), ensure_ascii=False, indent=1)
            return 200, {"id": "msg_" + uuid.uuid4().hex[:20], "type": "message", "role": "assistant",
                         "model": request.get("model"), "content": [{"type": "text", "text": text}],
                         "stop_reason": "end_turn",
                         "usage": {"input_tokens": len(prompt) // 4, "output_tokens": len(text) // 4}}
        elif host == "api.openai.com" and path == "/v1/embeddings":
            if bearer != DB["keys"]["OpenAiApiKey"]:
                return 401, {"error": {"message": "Incorrect API key provided", "type": "invalid_request_error"}}
            request = json.loads(raw)
            inputs = request["input"] if isinstance(request["input"], list) else [request["input"]]
            tokens = sum(len(t.split()) for t in inputs)
            return 200, {"object": "list", "model": request.get("model"),
                         "data": [{"object": "embedding", "index": n, "embedding": embed(t)} for n, t in enumerate(inputs)],
                         "usage": {"prompt_tokens": tokens, "total_tokens": tokens}}
        elif host == "api.deepgram.com" and path == "/v1/listen":
            if self.headers.get("Authorization") != "Token " + DB["keys"]["DeepgramApiKey"]:
                return 401, {"err_code": "INVALID_AUTH", "err_msg": "Invalid credentials."}
            try:
                return 200, deepgram(raw)
            except ValueError as ex:
                return 400, {"err_code": "Bad Request", "err_msg": f"audio illisible : {ex}"}
        elif host == "api.mistral.ai" and path == "/v1/audio/transcriptions":
            if bearer != DB["keys"]["MistralApiKey"]:
                return 401, {"object": "error", "message": "Unauthorized"}
            return voxtral(self, raw)
        elif host == B2_HOST:
            return b2(self, method, path, query, raw)
        return 404, {"success": False, "error": f"introuvable : {host}{path}"}


def control(name, query):
    """Test-only controls: nothing in the program calls these."""
    if name == "mark_paid":
        acc = DB["accounts"][query["email"].lower()]
        acc["paid"], acc["statut"] = True, "A"
    elif name == "set_provider":
        DB["provider"] = query["value"]
    elif name == "set_version":
        DB["version"] = query.get("version") or None
        DB["download_url"] = query.get("download") or None
    elif name == "fail":
        DB["fail"] = [r for r in DB["fail"] if r["count"] != 0]
        if query.get("path"):
            # status < 0: the request is served, then answered with -status
            DB["fail"].append({"host": query["host"], "path": query["path"], "status": int(query["status"]),
                               "count": int(query.get("count", -1))})
        else:
            DB["fail"] = []
    elif name == "expire":
        DB["accounts"][query["email"].lower()]["expiration_date"] = (now() - datetime.timedelta(days=1)).replace(microsecond=0).isoformat()
    else:
        return {"success": False, "error": "contrôle inconnu"}
    return {"success": True}


def main():
    global DB
    os.makedirs(STATE, exist_ok=True)
    DB = load_state()
    save()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(STATE, "tls", "server.crt"), os.path.join(STATE, "tls", "server.key"))
    server = ThreadingHTTPServer(("127.0.0.1", int(os.environ.get("STUBS_PORT", "443"))), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    print("stand-in servers ready", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

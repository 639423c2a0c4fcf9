#!/usr/bin/python3
"""Stand-in for OBS Studio: an obs-websocket protocol v5 server on localhost:4455, run by a copy
of python3 named obs64 so that the program sees an "obs64" process (stubs/start.sh).

It keeps real state: scenes and scene items, inputs with kinds, settings and mute (a "Microphone"
wasapi input with device_id "default" at start), video settings, record status with pause, and a
record directory (STUBS_STATE/obs-records). StopRecord leaves a real .mkv of the recorded length,
made with ffmpeg and ready when it answers, as OBS writes while recording. GetSourceScreenshot
gives a PNG of the capture: black when the capture source is not shown or when the screen is black.

What a user would change in OBS is done with the same requests, from any client: SetInputMute,
StopRecord, SetSceneItemEnabled, RemoveInput; and "StandInSetScreenBlack" {"black": bool} stands
for the captured screen turning black (e.g. the monitor switched to a projector).
The password is read from OBS's own plugin config (obs-websocket/config.json, server_password).
"""
import base64, datetime, hashlib, json, os, socket, socketserver, struct, subprocess, threading, time, uuid, zlib

STATE = os.environ.get("STUBS_STATE", "/tmp/cydania-stubs")
RECORD_DIR = os.path.join(STATE, "obs-records")
CONFIG = os.path.join(os.environ.get("XDG_CONFIG_HOME", os.path.expanduser("~/.config")),
                      "obs-studio", "plugin_config", "obs-websocket", "config.json")
LOCK = threading.RLock()


class Failure(Exception):
    def __init__(self, code, comment):
        super().__init__(comment)
        self.code, self.comment = code, comment


class Obs:
    def __init__(self):
        self.scenes = {"Scène": []}
        self.current = "Scène"
        self.inputs = {"Microphone": {"kind": "wasapi_input_capture", "settings": {"device_id": "default"}, "muted": False}}
        self.video = {"baseWidth": 1920, "baseHeight": 1080, "outputWidth": 1280, "outputHeight": 720, "fpsNumerator": 30, "fpsDenominator": 1}
        self.next_item = 1
        self.black = False
        self.record = None  # {"start", "paused_total", "pause_start"}

    # -- helpers
    def scene(self, name):
        if name not in self.scenes:
            raise Failure(600, f"No source was found by the name of `{name}`.")
        return self.scenes[name]

    def input(self, name):
        if name not in self.inputs:
            raise Failure(600, f"No source was found by the name of `{name}`.")
        return self.inputs[name]

    def recorded_seconds(self):
        r = self.record
        paused = r["paused_total"] + ((time.time() - r["pause_start"]) if r["pause_start"] else 0)
        return max(0.0, time.time() - r["start"] - paused)

    def capture_shown(self, name):
        return any(i["sourceName"] == name and i["enabled"] for i in self.scenes.get(self.current, []))

    def screenshot(self, width, height):
        shown = any(self.inputs.get(i["sourceName"], {}).get("kind") in ("monitor_capture", "display_capture", "window_capture")
                    and i["enabled"] for i in self.scenes.get(self.current, []))
        rows = b""
        for y in range(height):
            row = bytearray([0])
            for x in range(width):
                if self.black or not shown:
                    row += b"\x00\x00\x00"
                else:
                    row += bytes([40 + x * 180 // width, 90 + y * 120 // height, 200])
            rows += bytes(row)

        def chunk(kind, data):
            return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data) & 0xffffffff)
        png = b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0)) + \
            chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b"")
        return "data:image/png;base64," + base64.b64encode(png).decode()

    def write_recording(self, seconds):
        os.makedirs(RECORD_DIR, exist_ok=True)
        path = os.path.join(RECORD_DIR, datetime.datetime.now().strftime("%Y-%m-%d %H-%M-%S") + ".mkv")
        shown = any(self.inputs.get(i["sourceName"], {}).get("kind") == "monitor_capture" and i["enabled"]
                    for i in self.scenes.get(self.current, []))
        video = "testsrc=size=320x180:rate=10" if shown and not self.black else "color=c=black:size=320x180:rate=10"
        mic = self.inputs.get("Microphone")
        audio = "anullsrc=r=48000:cl=mono" if mic is None or mic["muted"] else "sine=frequency=440:sample_rate=48000"
        ffmpeg = ["ffmpeg", "-hide_banner", "-loglevel", "error", "-nostdin", "-y"]
        # a 10 s clip of this picture and sound, made once, is repeated by stream copy up to the
        # recorded length: two hours take a second or two, well within the client's timeout
        clip = os.path.join(STATE, "obs-clip-%s-%s.mkv" % (video.split("=")[0], audio.split("=")[0]))
        if not os.path.exists(clip):
            subprocess.run(ffmpeg + ["-f", "lavfi", "-i", video, "-f", "lavfi", "-i", audio, "-t", "10", "-c:v", "mpeg4",
                                     "-c:a", "aac", "-shortest", clip + ".part.mkv"], check=True)
            os.replace(clip + ".part.mkv", clip)
        subprocess.run(ffmpeg + ["-stream_loop", "-1", "-i", clip, "-t", "%.2f" % max(1.0, seconds), "-c", "copy", path],
                       check=True)
        return path

    # -- requests
    def handle(self, kind, d):
        if kind == "GetVersion":
            return {"obsVersion": "30.2.3", "obsWebSocketVersion": "5.5.2", "rpcVersion": 1, "platform": "windows",
                    "availableRequests": sorted(n[3:] for n in dir(self) if n.startswith("rq_"))}
        method = getattr(self, "rq_" + kind, None)
        if method is None:
            raise Failure(204, f"Your request type is not valid: {kind}")
        return method(d)

    def rq_GetSceneList(self, d):
        names = list(self.scenes)
        return {"currentProgramSceneName": self.current, "currentPreviewSceneName": None,
                "scenes": [{"sceneName": n, "sceneIndex": len(names) - 1 - i} for i, n in enumerate(names)]}

    def rq_CreateScene(self, d):
        name = d["sceneName"]
        if name in self.scenes:
            raise Failure(601, f"A source already exists by that scene name: {name}")
        self.scenes[name] = []
        return {"sceneUuid": str(uuid.uuid4())}

    def rq_SetCurrentProgramScene(self, d):
        self.scene(d["sceneName"])
        self.current = d["sceneName"]

    def rq_GetVideoSettings(self, d):
        return dict(self.video)

    def rq_SetVideoSettings(self, d):
        if self.record:
            raise Failure(500, "Video settings cannot be changed while an output is active.")
        self.video.update({k: d[k] for k in d if k in self.video})

    def rq_GetSceneItemList(self, d):
        return {"sceneItems": [{"sceneItemId": i["sceneItemId"], "sourceName": i["sourceName"],
                                "inputKind": self.inputs.get(i["sourceName"], {}).get("kind"),
                                "sceneItemEnabled": i["enabled"], "sceneItemTransform": i["transform"]}
                               for i in self.scene(d["sceneName"])]}

    def rq_CreateInput(self, d):
        items = self.scene(d["sceneName"])
        if d["inputName"] in self.inputs:
            raise Failure(601, "A source already exists by that input name.")
        self.inputs[d["inputName"]] = {"kind": d["inputKind"], "settings": dict(d.get("inputSettings") or {}), "muted": False}
        item = {"sceneItemId": self.next_item, "sourceName": d["inputName"], "enabled": d.get("sceneItemEnabled", True),
                "transform": {}}
        self.next_item += 1
        items.append(item)
        return {"inputUuid": str(uuid.uuid4()), "sceneItemId": item["sceneItemId"]}

    def rq_RemoveInput(self, d):
        self.input(d["inputName"])
        del self.inputs[d["inputName"]]
        for items in self.scenes.values():
            items[:] = [i for i in items if i["sourceName"] != d["inputName"]]

    def rq_GetInputList(self, d):
        return {"inputs": [{"inputName": n, "inputKind": i["kind"], "unversionedInputKind": i["kind"]}
                           for n, i in self.inputs.items()]}

    def rq_GetInputSettings(self, d):
        i = self.input(d["inputName"])
        return {"inputKind": i["kind"], "inputSettings": i["settings"]}

    def rq_SetInputSettings(self, d):
        i = self.input(d["inputName"])
        if d.get("overlay", True):
            i["settings"].update(d["inputSettings"])
        else:
            i["settings"] = dict(d["inputSettings"])

    def rq_GetInputMute(self, d):
        return {"inputMuted": self.input(d["inputName"])["muted"]}

    def rq_SetInputMute(self, d):
        self.input(d["inputName"])["muted"] = bool(d["inputMuted"])

    def rq_GetSceneItemId(self, d):
        for i in self.scene(d["sceneName"]):
            if i["sourceName"] == d["sourceName"]:
                return {"sceneItemId": i["sceneItemId"]}
        raise Failure(600, f"No scene items were found in the specified scene by that name.")

    def item(self, d):
        for i in self.scene(d["sceneName"]):
            if i["sceneItemId"] == d["sceneItemId"]:
                return i
        raise Failure(600, "No scene item was found by that id.")

    def rq_SetSceneItemTransform(self, d):
        self.item(d)["transform"].update(d["sceneItemTransform"])

    def rq_SetSceneItemEnabled(self, d):
        self.item(d)["enabled"] = bool(d["sceneItemEnabled"])

    def rq_GetSourceActive(self, d):
        if d["sourceName"] not in self.inputs and d["sourceName"] not in self.scenes:
            raise Failure(600, "No source was found by that name.")
        shown = self.capture_shown(d["sourceName"])
        return {"videoActive": shown, "videoShowing": shown}

    def rq_GetSourceScreenshot(self, d):
        self.rq_GetSourceActive(d)
        return {"imageData": self.screenshot(int(d.get("imageWidth") or 160), int(d.get("imageHeight") or 90))}

    def rq_StandInSetScreenBlack(self, d):
        self.black = bool(d["black"])

    def rq_GetRecordDirectory(self, d):
        os.makedirs(RECORD_DIR, exist_ok=True)
        return {"recordDirectory": RECORD_DIR}

    def rq_GetRecordStatus(self, d):
        seconds = self.recorded_seconds() if self.record else 0
        return {"outputActive": self.record is not None,
                "outputPaused": bool(self.record and self.record["pause_start"]),
                "outputTimecode": time.strftime("%H:%M:%S", time.gmtime(seconds)) + ".000",
                "outputDuration": int(seconds * 1000), "outputBytes": int(seconds * 250000)}

    def rq_StartRecord(self, d):
        if self.record:
            raise Failure(500, "Output is already running.")
        self.record = {"start": time.time(), "paused_total": 0.0, "pause_start": None}

    def rq_PauseRecord(self, d):
        if not self.record or self.record["pause_start"]:
            raise Failure(501, "Output is not running or already paused.")
        self.record["pause_start"] = time.time()

    def rq_ResumeRecord(self, d):
        if not self.record or not self.record["pause_start"]:
            raise Failure(502, "Output is not paused.")
        self.record["paused_total"] += time.time() - self.record["pause_start"]
        self.record["pause_start"] = None

    def rq_StopRecord(self, d):
        if not self.record:
            raise Failure(501, "Output is not running.")
        seconds = self.recorded_seconds()
        self.record = None
        return {"outputPath": self.write_recording(seconds)}


OBS = Obs()


def password():
    try:
        with open(CONFIG, encoding="utf-8") as f:
            return json.load(f).get("server_password", "")
    except OSError:
        return ""


class Client(socketserver.BaseRequestHandler):
    def recv_exact(self, n):
        data = b""
        while len(data) < n:
            part = self.request.recv(n - len(data))
            if not part:
                raise ConnectionError
            data += part
        return data

    def recv_message(self):
        while True:
            head = self.recv_exact(2)
            opcode, length = head[0] & 0x0F, head[1] & 0x7F
            if length == 126:
                length = struct.unpack(">H", self.recv_exact(2))[0]
            elif length == 127:
                length = struct.unpack(">Q", self.recv_exact(8))[0]
            mask = self.recv_exact(4) if head[1] & 0x80 else b"\0\0\0\0"
            data = bytes(b ^ mask[i % 4] for i, b in enumerate(self.recv_exact(length)))
            if opcode == 8:
                self.send_frame(8, data[:2])
                raise ConnectionError
            if opcode == 9:
                self.send_frame(10, data)
                continue
            if opcode in (1, 2):
                return json.loads(data)

    def send_frame(self, opcode, data):
        n = len(data)
        head = bytes([0x80 | opcode]) + (bytes([n]) if n < 126 else
                                         bytes([126]) + struct.pack(">H", n) if n < 65536 else bytes([127]) + struct.pack(">Q", n))
        self.request.sendall(head + data)

    def send(self, op, d):
        self.send_frame(1, json.dumps({"op": op, "d": d}).encode())

    def handle(self):
        request = b""
        while b"\r\n\r\n" not in request:
            part = self.request.recv(4096)
            if not part:
                return
            request += part
        headers = {k.strip().lower(): v.strip() for k, _, v in
                   (line.partition(":") for line in request.decode().split("\r\n")[1:] if line)}
        accept = base64.b64encode(hashlib.sha1((headers.get("sec-websocket-key", "") +
                                                "258EAFA5-E914-47DA-95CA-C5AB0DC85B11").encode()).digest()).decode()
        self.request.sendall(("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                              f"Sec-WebSocket-Accept: {accept}\r\n" +
                              ("Sec-WebSocket-Protocol: obswebsocket.json\r\n" if "obswebsocket.json" in
                               headers.get("sec-websocket-protocol", "") else "") + "\r\n").encode())
        try:
            secret = password()
            challenge, salt = base64.b64encode(os.urandom(32)).decode(), base64.b64encode(os.urandom(32)).decode()
            hello = {"obsWebSocketVersion": "5.5.2", "rpcVersion": 1}
            if secret:
                hello["authentication"] = {"challenge": challenge, "salt": salt}
            self.send(0, hello)
            identify = self.recv_message()
            if secret:
                key = base64.b64encode(hashlib.sha256((secret + salt).encode()).digest()).decode()
                expected = base64.b64encode(hashlib.sha256((key + challenge).encode()).digest()).decode()
                if identify.get("op") != 1 or identify["d"].get("authentication") != expected:
                    self.send_frame(8, struct.pack(">H", 4009) + b"Authentication failed.")
                    return
            self.send(2, {"negotiatedRpcVersion": 1})
            while True:
                message = self.recv_message()
                if message.get("op") != 6:
                    continue
                d = message["d"]
                reply = {"requestType": d["requestType"], "requestId": d["requestId"]}
                try:
                    with LOCK:
                        data = OBS.handle(d["requestType"], d.get("requestData") or {})
                    reply["requestStatus"] = {"result": True, "code": 100}
                    if data is not None:
                        reply["responseData"] = data
                except Failure as f:
                    reply["requestStatus"] = {"result": False, "code": f.code, "comment": f.comment}
                except (KeyError, TypeError) as ex:
                    reply["requestStatus"] = {"result": False, "code": 300, "comment": f"missing field {ex}"}
                self.send(7, reply)
        except (ConnectionError, OSError):
            return


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


class Server6(Server):
    address_family = socket.AF_INET6


if __name__ == "__main__":
    # "localhost" may resolve to ::1 or to 127.0.0.1: both loopback addresses are served
    port = int(os.environ.get("OBS_PORT", "4455"))
    servers = [Server(("127.0.0.1", port), Client)]
    try:
        servers.append(Server6(("::1", port), Client))
    except OSError:
        pass
    for server in servers[1:]:
        threading.Thread(target=server.serve_forever, daemon=True).start()
    print("OBS stand-in ready", flush=True)
    servers[0].serve_forever()

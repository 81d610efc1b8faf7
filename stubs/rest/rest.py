#!/usr/bin/env python3
"""Stand-in for the HTTPS user service that the JSON adapter (003_CALLABEX/src/JSON.cs) reads and
writes, serving on loopback what the adapter asks of it:
  GET or POST /oauth/token  the authentication request: client_id and client_secret as headers or form
                            fields; answers {"access_token": "...", "token_type": "Bearer", "expires_in": 3600}
  GET /users                the users held, as {"users": [{...}, ...]} (records at the adapter's Preamble 2)
  POST /users               one JSON user: with a password it is a new user, stored as posted (a key
                            field already held is a conflict); without, it changes the posted members
                            of the held user with the same key field (an unknown user is not found);
                            answers {"id": "..."} of the user
/users needs "Authorization: <token>" or "Authorization: Bearer <token>" with an issued token.
The users are kept in the store file (a JSON list), rewritten after each change.
usage: rest.py port certfile keyfile store client_id client_secret key_field
"""
import json, os, secrets, ssl, sys, threading, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT, CERT, KEY, STORE, CLIENT_ID, CLIENT_SECRET, KEY_FIELD = sys.argv[1:8]
TOKENS = set()
LOCK = threading.Lock()


def load():
	with open(STORE) as f:
		return json.load(f)


def save(users):
	with open(STORE + ".new", "w") as f:
		json.dump(users, f, indent=1)
	os.replace(STORE + ".new", STORE)


class Handler(BaseHTTPRequestHandler):
	def answer(self, code, obj):
		body = json.dumps(obj).encode()
		self.send_response(code)
		self.send_header("Content-Type", "application/json")
		self.send_header("Content-Length", str(len(body)))
		self.end_headers()
		self.wfile.write(body)

	def body(self):
		return self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()

	def token(self, form):
		fields = dict(self.headers.items())
		fields.update({k: v[0] for k, v in form.items()})
		if fields.get("client_id") != CLIENT_ID or fields.get("client_secret") != CLIENT_SECRET:
			return self.answer(401, {"error": "invalid_client"})
		strToken = secrets.token_hex(16)
		TOKENS.add(strToken)
		self.answer(200, {"access_token": strToken, "token_type": "Bearer", "expires_in": 3600})

	def authorized(self):
		if self.headers.get("Authorization", "").split(" ")[-1] in TOKENS:
			return True
		self.answer(401, {"error": "invalid_token"})
		return False

	def do_GET(self):
		path = urllib.parse.urlparse(self.path).path
		if path == "/oauth/token":
			return self.token({})
		if path != "/users":
			return self.answer(404, {"error": "not found"})
		if self.authorized():
			with LOCK:
				self.answer(200, {"users": load()})

	def do_POST(self):
		path = urllib.parse.urlparse(self.path).path
		text = self.body()
		if path == "/oauth/token":
			return self.token(urllib.parse.parse_qs(text))
		if path != "/users":
			return self.answer(404, {"error": "not found"})
		if not self.authorized():
			return
		try:
			posted = json.loads(text)
		except ValueError as e:
			return self.answer(400, {"error": str(e)})
		with LOCK:
			users = load()
			old = [u for u in users if u.get(KEY_FIELD) == posted.get(KEY_FIELD)]
			if "password" in posted and old:
				return self.answer(409, {"error": "user exists"})
			if "password" not in posted and not old:
				return self.answer(404, {"error": "no such user"})
			if old:
				old[0].update(posted)
			else:
				posted["id"] = str(len(users) + 1)
				users.append(posted)
			save(users)
		self.answer(200, {"id": (old or [posted])[0]["id"]})


server = ThreadingHTTPServer(("127.0.0.1", int(PORT)), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(CERT, KEY)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()

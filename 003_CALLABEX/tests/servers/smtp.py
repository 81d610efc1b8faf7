# SMTP listener of the tests (started by smtp.sh): aiosmtpd's Mailbox handler stores each message as one
# file of the Maildir <dir>. AUTH (PLAIN, LOGIN) is offered without TLS and accepts only <user>/<password>;
# a client that does not authenticate may still send.
# usage: python3 smtp.py <port> <dir> <user> <password>
import sys, time
from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult

strPort, strDir, strUser, strPassword = sys.argv[1:5]


def authenticate(server, session, envelope, mechanism, auth_data):
	bOk = auth_data.login.decode() == strUser and auth_data.password.decode() == strPassword
	# handled=False: aiosmtpd itself answers 535 on a refused login.
	return AuthResult(success=bOk, handled=False)


controller = Controller(Mailbox(strDir), hostname="127.0.0.1", port=int(strPort),
	authenticator=authenticate, auth_require_tls=False)
controller.start()
while True:
	time.sleep(3600)

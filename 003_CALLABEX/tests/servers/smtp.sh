# SMTP listener for CALLABEXMessage (the mail of identitySync): Debian's aiosmtpd on 127.0.0.1:2525 without
# TLS, run by smtp.py. Each message it receives is stored as one file in the Maildir $CALLABEX_SMTP_DIR
# (new/), readable by the unprivileged test user, with X-MailFrom and X-RcptTo headers added. AUTH accepts
# only $CALLABEX_SMTP_USER / $CALLABEX_SMTP_PASSWORD; a client that does not authenticate may still send.
PACKAGES+=" python3-aiosmtpd"

start_smtp() {
	local d=$CALLABEX_SCRATCH/smtp
	export CALLABEX_SMTP_PORT=2525 CALLABEX_SMTP_DIR=$d/mail CALLABEX_SMTP_USER=callabex CALLABEX_SMTP_PASSWORD=Cbx-Smtp-2525
	# aiosmtpd's Maildir would make its folders mode 700; made here first, they stay readable.
	mkdir -p "$CALLABEX_SMTP_DIR"/{cur,new,tmp} && chmod -R 755 "$d" || return 1
	# Debian's python3, not a python3 on PATH that may lack aiosmtpd.
	/usr/bin/python3 "$(dirname "${BASH_SOURCE[0]}")/smtp.py" $CALLABEX_SMTP_PORT "$CALLABEX_SMTP_DIR" \
		$CALLABEX_SMTP_USER $CALLABEX_SMTP_PASSWORD > "$d/smtp.log" 2>&1 &
	echo $! > "$d/smtp.pid"
	for i in $(seq 50); do
		(exec 3<>/dev/tcp/127.0.0.1/$CALLABEX_SMTP_PORT) 2>/dev/null && return 0
		sleep 0.1
	done
	cat "$d/smtp.log"
	return 1
}

stop_smtp() {
	local f=$CALLABEX_SCRATCH/smtp/smtp.pid
	[ -f "$f" ] && kill "$(cat "$f")"
	rm -f "$f"
}

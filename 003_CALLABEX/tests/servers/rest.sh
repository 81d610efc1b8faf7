# HTTPS user service for the JSON adapter: the stand-in stubs/rest/rest.py on 127.0.0.1:8443 with a
# self-signed certificate made here and trusted by the machine (update-ca-certificates) and by Mono
# (cert-sync), for the length of the run. Client callabex with the secret below (the one the JSON
# test password file holds) gets tokens; the users are kept in $CALLABEX_SCRATCH/rest/users.json,
# seeded below with two users of the examples/json identities as they stood before, key field LoginId.
PACKAGES+=" python3 openssl ca-certificates ca-certificates-mono"
REST_PORT=8443
REST_CLIENT=callabex
REST_SECRET=Cbx-Rest-8443
REST_CA=/usr/local/share/ca-certificates/callabex-rest.crt

start_rest() {
	local d=$CALLABEX_SCRATCH/rest
	mkdir -p "$d"
	# A subject of its own each run, so no trust store keeps an earlier run's certificate under it.
	openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/O=CALLABEX REST stand-in $(date +%s%N)/CN=127.0.0.1" \
		-keyout "$d/key.pem" -out "$d/cert.pem" 2>/dev/null || return 1
	cp "$d/cert.pem" "$REST_CA"
	update-ca-certificates >/dev/null 2>&1 || return 1
	cert-sync --quiet /etc/ssl/certs/ca-certificates.crt || return 1
	cat > "$d/users.json" <<'JSON'
[
 {"id": "1", "EmpId": "1001", "LoginId": "jane.doe@mail.example", "DisplayName": "Jane Doe", "FirstName": "Jane", "LastName": "Doe", "Active": "Y"},
 {"id": "2", "EmpId": "1002", "LoginId": "john.smith@mail.example", "DisplayName": "John Smith", "FirstName": "John", "LastName": "Smith", "Active": "Y"}
]
JSON
	chmod 644 "$d/users.json"
	python3 "$(dirname "${BASH_SOURCE[0]}")/../../../stubs/rest/rest.py" $REST_PORT "$d/cert.pem" "$d/key.pem" "$d/users.json" $REST_CLIENT $REST_SECRET LoginId \
		> "$d/rest.log" 2>&1 &
	echo $! > "$d/rest.pid"
	export CALLABEX_REST_PORT=$REST_PORT CALLABEX_REST_STORE=$d/users.json
	for i in $(seq 50); do
		(exec 3<>/dev/tcp/127.0.0.1/$REST_PORT) 2>/dev/null && return 0
		sleep 0.1
	done
	cat "$d/rest.log"
	return 1
}

stop_rest() {
	local f=$CALLABEX_SCRATCH/rest/rest.pid
	[ -f "$f" ] && kill "$(cat "$f")"
	rm -f "$REST_CA"
	update-ca-certificates >/dev/null 2>&1
	cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
}

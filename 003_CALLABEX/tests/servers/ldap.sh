# OpenLDAP slapd (Debian) for the LDAP and LDIF adapter tests: a throwaway mdb database under
# $CALLABEX_SCRATCH/ldap with the core, cosine and inetorgperson schemas, listening on 127.0.0.1 only,
# ldap:// on 13389 and ldaps:// on 13636 (self-signed certificate; the adapter trusts it with CertificateTrust=Yes).
# Suffix dc=example,dc=com with ou=people and ou=deleted; admin cn=admin,dc=example,dc=com, password "secret".
PACKAGES+=" slapd ldap-utils openssl"

start_ldap() {
	local d="$CALLABEX_SCRATCH/ldap"
	export CALLABEX_LDAP_PORT=13389
	export CALLABEX_LDAPS_PORT=13636
	export CALLABEX_LDAP_BASE="dc=example,dc=com"
	export CALLABEX_LDAP_ADMIN="cn=admin,dc=example,dc=com"
	export CALLABEX_LDAP_PASSWORD="secret"
	rm -rf "$d" && mkdir -p "$d/db" || return 1
	openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=127.0.0.1" \
		-keyout "$d/key.pem" -out "$d/cert.pem" >/dev/null 2>&1 || return 1
	cat > "$d/slapd.conf" <<EOF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
pidfile $d/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
TLSCertificateFile $d/cert.pem
TLSCertificateKeyFile $d/key.pem
database mdb
maxsize 104857600
suffix "$CALLABEX_LDAP_BASE"
rootdn "$CALLABEX_LDAP_ADMIN"
rootpw $CALLABEX_LDAP_PASSWORD
directory $d/db
EOF
	cat > "$d/base.ldif" <<EOF
dn: $CALLABEX_LDAP_BASE
objectClass: top
objectClass: dcObject
objectClass: organization
dc: example
o: Example

dn: ou=people,$CALLABEX_LDAP_BASE
objectClass: organizationalUnit
ou: people

dn: ou=deleted,$CALLABEX_LDAP_BASE
objectClass: organizationalUnit
ou: deleted
EOF
	slapadd -f "$d/slapd.conf" -l "$d/base.ldif" >/dev/null 2>&1 || return 1
	slapd -f "$d/slapd.conf" -h "ldap://127.0.0.1:$CALLABEX_LDAP_PORT/ ldaps://127.0.0.1:$CALLABEX_LDAPS_PORT/" || return 1
	local i
	for i in $(seq 50); do
		ldapsearch -x -H "ldap://127.0.0.1:$CALLABEX_LDAP_PORT" -b "$CALLABEX_LDAP_BASE" -s base dn >/dev/null 2>&1 && return 0
		sleep 0.2
	done
	echo "slapd did not start" >&2
	return 1
}

stop_ldap() {
	local f="$CALLABEX_SCRATCH/ldap/slapd.pid"
	[ -f "$f" ] && kill "$(cat "$f")" 2>/dev/null
	return 0
}

# Samba AD domain controller (Debian samba-ad-dc) for the ActiveDirectory adapter: a throwaway domain
# CALLABEX.TEST (DC=callabex,DC=test) provisioned under $CALLABEX_SCRATCH/samba, serving only LDAP, on
# 127.0.0.3 (added to lo while it runs; samba's LDAP port is 389). Simple binds over plain LDAP are allowed
# (ldap server require strong auth = no); admin CN=Administrator,CN=Users,DC=callabex,DC=test, password
# below. Seeded: OU=Groups (Finance, Sales, Audit), OU=Roles (Clerk, Auditor: groups that are members of
# those groups), OU=Staff (three people, the identities), OU=People (three accounts) and OU=Deleted.
PACKAGES+=" samba-ad-dc samba-ad-provision ldap-utils iproute2"
SAMBA_HOST=127.0.0.3
SAMBA_BASE="DC=callabex,DC=test"
SAMBA_ADMIN="CN=Administrator,CN=Users,$SAMBA_BASE"
SAMBA_PASSWORD=Cbx-Adm-389x

start_samba() {
	local d=$CALLABEX_SCRATCH/samba
	rm -rf "$d" && mkdir -p "$d/run" || return 1
	ip -br addr show lo | grep -q "$SAMBA_HOST/" || { ip addr add $SAMBA_HOST/32 dev lo && touch "$d/alias"; } || return 1
	samba-tool domain provision --targetdir="$d" --realm=CALLABEX.TEST --domain=CALLABEX --dns-backend=NONE \
		--server-role=dc --adminpass=$SAMBA_PASSWORD --option="interfaces = $SAMBA_HOST" \
		--option="bind interfaces only = yes" --option="server services = ldap" --option="pid directory = $d/run" \
		--option="log file = $d/log.%m" > "$d/provision.log" 2>&1 || { tail -20 "$d/provision.log"; return 1; }
	sed -i 's/^\[global\]$/&\n\tldap server require strong auth = no/' "$d/etc/smb.conf"
	samba -s "$d/etc/smb.conf" -D -M single || return 1
	export CALLABEX_SAMBA_HOST=$SAMBA_HOST CALLABEX_SAMBA_BASE=$SAMBA_BASE
	export CALLABEX_SAMBA_ADMIN=$SAMBA_ADMIN CALLABEX_SAMBA_PASSWORD=$SAMBA_PASSWORD
	for i in $(seq 100); do
		(exec 3<>/dev/tcp/$SAMBA_HOST/389) 2>/dev/null && break
		sleep 0.2
	done
	ldapadd -x -H ldap://$SAMBA_HOST -D "$SAMBA_ADMIN" -w $SAMBA_PASSWORD > "$d/seed.log" 2>&1 <<EOF || { cat "$d/seed.log"; return 1; }
dn: OU=Groups,$SAMBA_BASE
objectClass: organizationalUnit

dn: OU=Roles,$SAMBA_BASE
objectClass: organizationalUnit

dn: OU=Staff,$SAMBA_BASE
objectClass: organizationalUnit

dn: OU=People,$SAMBA_BASE
objectClass: organizationalUnit

dn: OU=Deleted,$SAMBA_BASE
objectClass: organizationalUnit

dn: CN=Clerk,OU=Roles,$SAMBA_BASE
objectClass: group
description: strict

dn: CN=Auditor,OU=Roles,$SAMBA_BASE
objectClass: group

dn: CN=John Smith,OU=Staff,$SAMBA_BASE
objectClass: user
sAMAccountName: john.smith
employeeID: 1001
givenName: John
sn: Smith
displayName: John Smith
department: Finance
title: Clerk
userAccountControl: 512

dn: CN=Mary Jones,OU=Staff,$SAMBA_BASE
objectClass: user
sAMAccountName: mary.jones
employeeID: 1002
givenName: Mary
sn: Jones
displayName: Mary Jones
department: Sales
title: Auditor
userAccountControl: 512

dn: CN=Peter Brown,OU=Staff,$SAMBA_BASE
objectClass: user
sAMAccountName: peter.brown
employeeID: 1003
givenName: Peter
sn: Brown
displayName: Peter Brown
department: Finance
userAccountControl: 514

dn: CN=John Smith,OU=People,$SAMBA_BASE
objectClass: user
sAMAccountName: jsmith
employeeID: 1001
givenName: John
sn: Smith
displayName: John Smith
department: Finance
userAccountControl: 512

dn: CN=Mary Jones,OU=People,$SAMBA_BASE
objectClass: user
sAMAccountName: mjones
employeeID: 1002
givenName: Mary
sn: Jones
displayName: Mary Jones
department: Sales
userAccountControl: 512

dn: CN=Peter Brown,OU=People,$SAMBA_BASE
objectClass: user
sAMAccountName: pbrown
employeeID: 1003
givenName: Peter
sn: Brown
displayName: Peter Brown
department: Finance
userAccountControl: 514

dn: CN=Finance,OU=Groups,$SAMBA_BASE
objectClass: group
member: CN=Clerk,OU=Roles,$SAMBA_BASE
member: CN=John Smith,OU=Staff,$SAMBA_BASE
member: CN=Peter Brown,OU=Staff,$SAMBA_BASE
member: CN=John Smith,OU=People,$SAMBA_BASE
member: CN=Peter Brown,OU=People,$SAMBA_BASE

dn: CN=Sales,OU=Groups,$SAMBA_BASE
objectClass: group
member: CN=Clerk,OU=Roles,$SAMBA_BASE
member: CN=Mary Jones,OU=Staff,$SAMBA_BASE
member: CN=Mary Jones,OU=People,$SAMBA_BASE

dn: CN=Audit,OU=Groups,$SAMBA_BASE
objectClass: group
member: CN=Auditor,OU=Roles,$SAMBA_BASE
member: CN=Mary Jones,OU=Staff,$SAMBA_BASE
EOF
}

stop_samba() {
	local d=$CALLABEX_SCRATCH/samba
	local pid=$(cat "$d/run/samba.pid" 2>/dev/null)
	[ -n "$pid" ] && kill $pid
	for i in $(seq 50); do [ -n "$pid" ] && kill -0 $pid 2>/dev/null || break; sleep 0.1; done
	[ -f "$d/alias" ] && ip addr del $SAMBA_HOST/32 dev lo
}

# OpenSSH server on 127.0.0.1:2222 for the Unix adapter, with its own config and host keys under
# $CALLABEX_SCRATCH/sshd and password login. The admin account callabexadm (password below, the one
# the Unix test properties hold) may run any command through sudo after giving its password. The group
# cbxdeleted is the tests' DeletedGroup, cbxrolea and cbxroleb their managed groups; test accounts
# cbxtest* left by an earlier run are removed.
PACKAGES+=" openssh-server sudo"
SSHD_PORT=2222
SSHD_ADMIN=callabexadm
SSHD_ADMIN_PASSWORD=Cbx-Adm-2222

start_sshd() {
	local d=$CALLABEX_SCRATCH/sshd
	mkdir -p "$d" /run/sshd
	ssh-keygen -q -t ed25519 -N "" -f "$d/ssh_host_ed25519_key" || return 1
	ssh-keygen -q -t rsa -b 2048 -N "" -f "$d/ssh_host_rsa_key" || return 1
	cat > "$d/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port $SSHD_PORT
HostKey $d/ssh_host_ed25519_key
HostKey $d/ssh_host_rsa_key
PidFile $d/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
PubkeyAuthentication no
PermitRootLogin no
UsePAM no
AllowUsers $SSHD_ADMIN
CONF
	id -u $SSHD_ADMIN >/dev/null 2>&1 || useradd -m $SSHD_ADMIN || return 1
	usermod -c "CALLABEX Admin" -s /bin/bash $SSHD_ADMIN || return 1
	for g in cbxdeleted cbxrolea cbxroleb; do getent group $g >/dev/null || groupadd $g || return 1; done
	remove_sshd_test_accounts
	echo "$SSHD_ADMIN:$SSHD_ADMIN_PASSWORD" | chpasswd || return 1
	# Each SSH command runs without a terminal, so the sudo -v timestamp is made global for the
	# later sudo commands of the same load to use it.
	printf '%s\n' "Defaults:$SSHD_ADMIN timestamp_type=global" "$SSHD_ADMIN ALL=(ALL) ALL" > /etc/sudoers.d/callabex
	chmod 440 /etc/sudoers.d/callabex
	/usr/sbin/sshd -f "$d/sshd_config" -E "$d/sshd.log" || return 1
	export CALLABEX_SSH_PORT=$SSHD_PORT
	for i in $(seq 50); do
		(exec 3<>/dev/tcp/127.0.0.1/$SSHD_PORT) 2>/dev/null && return 0
		sleep 0.1
	done
	return 1
}

stop_sshd() {
	local f=$CALLABEX_SCRATCH/sshd/sshd.pid
	[ -f "$f" ] && kill "$(cat "$f")"
	rm -f /etc/sudoers.d/callabex
	remove_sshd_test_accounts
}

remove_sshd_test_accounts() {
	local u
	for u in $(getent passwd | cut -d: -f1 | grep '^cbxtest'); do userdel -r "$u" 2>/dev/null; done
}

# MariaDB for the Database adapter: the MySQL type directly, the Oracle type through stubs/Oracle.ManagedDataAccess.
# 127.0.0.1:13306, throwaway data under $CALLABEX_SCRATCH/mariadb; database callabex with the accounts table
# the examples select from, a dba_users view of MariaDB's own users (jsmith and pbrown to start with), roles
# clerk and auditor, and the admin user callabex/Callabex1.
PACKAGES+=" mariadb-server"

start_mariadb() {
	local dir="$CALLABEX_SCRATCH/mariadb"
	export CALLABEX_MARIADB_PORT=13306
	rm -rf "$dir" && mkdir -p "$dir"
	mariadb-install-db --no-defaults --user=root --datadir="$dir/data" > "$dir/install.log" 2>&1 || { cat "$dir/install.log"; return 1; }
	mariadbd --no-defaults --user=root --datadir="$dir/data" --socket="$dir/mariadb.sock" --pid-file="$dir/mariadb.pid" \
		--bind-address=127.0.0.1 --port=$CALLABEX_MARIADB_PORT --skip-name-resolve --log-error="$dir/error.log" &
	for i in $(seq 60); do
		mariadb-admin --no-defaults --socket="$dir/mariadb.sock" -uroot ping > /dev/null 2>&1 && break
		sleep 0.5
	done
	mariadb --no-defaults --socket="$dir/mariadb.sock" -uroot <<'SQL' || { cat "$dir/error.log"; return 1; }
create database callabex;
use callabex;
create table accounts (employee_id varchar(20) primary key, account_name varchar(64), full_name varchar(128),
	email varchar(128), active char(1), roles varchar(255));
insert into accounts values
	('1001', 'jsmith', 'John Smith', 'jsmith@example.com', 'Y', 'clerk:auditor'),
	('1002', 'pbrown', 'Peter Brown', 'pbrown@example.com', 'N', ''),
	('1003', 'mjones', 'Mary Jones', 'mjones@example.com', 'Y', 'auditor');
create view dba_users as select User as username, if(json_value(Priv, '$.account_locked'), 'LOCKED', 'OPEN') as account_status,
	(select group_concat(Role order by Role separator ':') from mysql.roles_mapping r where r.User = u.User and r.Host = u.Host) as granted_roles
	from mysql.global_priv u where Host = '%' and User <> 'callabex';
create role clerk;
create role auditor;
create user callabex@'%' identified by 'Callabex1';
grant all privileges on *.* to callabex@'%' with grant option;
grant clerk to callabex@'%' with admin option;
grant auditor to callabex@'%' with admin option;
create user jsmith@'%' identified by 'Start1';
create user pbrown@'%' identified by 'Start1';
SQL
}

stop_mariadb() {
	local dir="$CALLABEX_SCRATCH/mariadb"
	[ -f "$dir/mariadb.pid" ] && kill "$(cat "$dir/mariadb.pid")" 2>/dev/null
	for i in $(seq 60); do [ -f "$dir/mariadb.pid" ] || break; sleep 0.5; done
}

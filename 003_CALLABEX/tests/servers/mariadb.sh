# MariaDB for the Database adapter: the MySQL type directly, the Oracle type through stubs/Oracle.ManagedDataAccess.
# 127.0.0.1:13306, throwaway data under $CALLABEX_SCRATCH/mariadb; database callabex with the accounts table
# the examples select from, a dba_users view of MariaDB's own users, and the admin user callabex/Callabex1.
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
create table accounts (employee_id varchar(20) primary key, account_name varchar(64), first_name varchar(64),
	last_name varchar(64), email varchar(128), department varchar(64), status varchar(16));
insert into accounts values
	('1001', 'jsmith', 'John', 'Smith', 'jsmith@example.com', 'Finance', 'active'),
	('1002', 'mjones', 'Mary', 'Jones', 'mjones@example.com', 'Sales', 'active'),
	('1003', 'pbrown', 'Peter', 'Brown', 'pbrown@example.com', 'Finance', 'inactive');
create view dba_users as select User as username, if(json_value(Priv, '$.account_locked'), 'LOCKED', 'OPEN') as account_status
	from mysql.global_priv where Host = '%' and User <> 'callabex';
create role clerk;
create role auditor;
create user callabex@'%' identified by 'Callabex1';
grant all privileges on *.* to callabex@'%' with grant option;
grant clerk to callabex@'%' with admin option;
grant auditor to callabex@'%' with admin option;
SQL
}

stop_mariadb() {
	local dir="$CALLABEX_SCRATCH/mariadb"
	[ -f "$dir/mariadb.pid" ] && kill "$(cat "$dir/mariadb.pid")" 2>/dev/null
	for i in $(seq 60); do [ -f "$dir/mariadb.pid" ] || break; sleep 0.5; done
}

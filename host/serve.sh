#!/usr/bin/env bash
# 启动站点: SQL Server 的替身 (stubs/), fastcgi-mono-server4 (工作目录 src/), nginx 在 127.0.0.1:8080.
# 用法: host/serve.sh 数据库文件 [命令 ...]
# 没有命令时一直运行到 Ctrl-C; 有命令时运行它, 然后停止全部, 以命令的结果退出.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
db=$1
shift
work=$(mktemp -d)
sqlport=$(sed -n 's/.*Data Source=127\.0\.0\.1,\([0-9]*\).*/\1/p' "$root/src/Web.config")
pids=()
stop()
{
	kill "${pids[@]}" 2>/dev/null
	wait 2>/dev/null
	rm -rf "$work"
}
trap stop EXIT
trap 'exit 130' INT TERM

waitport()
{
	for i in $(seq 1 100); do
		(exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
		sleep 0.2
	done
	echo "端口 $1 没有启动" >&2
	exit 1
}

mkdir -p "$root/src/uploadfiles"
python3 "$root/stubs/sqlserver.py" "$db" "$root/src/lfilesinfo.sql" "$sqlport" &
pids+=($!)
(cd "$root/src" && exec fastcgi-mono-server4 --applications=/:"$root/src" --socket=tcp:127.0.0.1:9000) &
pids+=($!)
nginx -p "$work" -c "$root/host/nginx.conf" -e stderr &
pids+=($!)
waitport "$sqlport"
waitport 9000
waitport 8080

if [ $# -eq 0 ]; then
	echo "http://127.0.0.1:8080/FormCSharp.aspx (Ctrl-C 停止)"
	wait
else
	"$@"
fi

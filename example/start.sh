#!/usr/bin/env bash
# Builds the library into the site's bin/ and serves the site on port PORT: nginx serves the
# files and passes *.aspx to fastcgi-mono-server4. Usage: bash example/start.sh [PORT] [SITE]
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-8080}
site=$(cd "${2:-$here}" && pwd)
run=$(mktemp -d)
dotnet build "$here/../src" -o "$site/bin" -nologo -v q >&2
cat > "$run/nginx.conf" <<CONF
daemon off;
user root;
worker_processes 1;
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
	include /etc/nginx/mime.types;
	access_log off;
	client_body_temp_path $run;
	fastcgi_temp_path $run;
	client_max_body_size 20m;
	server {
		listen $port;
		root $site;
		index Default.aspx;
		location ~ \.aspx$ {
			include /etc/nginx/fastcgi_params;
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_param PATH_INFO "";
			fastcgi_pass unix:$run/fastcgi.socket;
		}
	}
}
CONF
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$site" /socket=unix:"$run/fastcgi.socket" >"$run/fastcgi.log" 2>&1 &
nginx -p "$run" -c "$run/nginx.conf" &
# The first page load writes client_scripts/E3.HtmlEditor/web.config and the application restarts once:
# load the page until it answers, then once more so that the editor's configuration is loaded again.
until curl -sf -o /dev/null "http://127.0.0.1:$port/Default.aspx"; do sleep 1; done
curl -sf -o /dev/null "http://127.0.0.1:$port/Default.aspx"
echo "Lanlato HtmlEditor example: http://127.0.0.1:$port/Default.aspx"
wait

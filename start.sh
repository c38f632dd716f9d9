#!/usr/bin/env bash
# Builds the Quota service and serves it at http://127.0.0.1:$PORT/Quota.svc/ (PORT defaults to 8080):
# nginx in front, fastcgi-mono-server4 hosting the ASP.NET site, both on 127.0.0.1, until stopped (Ctrl-C).
set -euo pipefail
cd "$(dirname "$0")"
SITE=$PWD/src/DaltaDex/QuotaService/QuotaService/QuotaService
PORT=${PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-9000}
RUN=$PWD/.run
mkdir -p "$RUN" "$SITE/App_Data"
dotnet build "$SITE/QuotaService.csproj" -nologo -v q

cat > "$RUN/nginx.conf" <<CONF
daemon off;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
    access_log off;
    client_body_temp_path $RUN/body;
    fastcgi_temp_path $RUN/fastcgi;
    proxy_temp_path $RUN/proxy;
    server {
        listen 127.0.0.1:$PORT;
        root $SITE;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_split_path_info ^(.+\.svc)(/.*)\$;
            fastcgi_param PATH_INFO \$fastcgi_path_info;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
        }
    }
}
CONF

fastcgi-mono-server4 --applications=/:"$SITE" --socket=tcp:127.0.0.1:$FASTCGI_PORT --logfile="$RUN/fastcgi.log" &
FASTCGI=$!
nginx -c "$RUN/nginx.conf" &
NGINX=$!
trap 'kill $FASTCGI $NGINX 2>/dev/null' EXIT INT TERM
echo "Quota service: http://127.0.0.1:$PORT/Quota.svc/helloworld"
wait -n $FASTCGI $NGINX

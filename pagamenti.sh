#!/bin/bash
# Comandi del progetto su Debian con Mono: ./pagamenti.sh test | servizio | report [porta] | installa
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
SERVIZIO=ServizioPagamento/bin/Debug/net48

# Avvia RabbitMQ, se non è già in funzione.
rabbitmq() {
    rabbitmqctl -q status >/dev/null 2>&1 && return
    rabbitmq-server -detached
    for i in $(seq 60); do sleep 1; rabbitmqctl -q status >/dev/null 2>&1 && return; done
    return 1
}

case "$1" in
    test)
        PACCHETTI="mono-devel mono-4.0-service mono-fastcgi-server4 nginx-light libmono-sqlite4.0-cil rabbitmq-server"
        dpkg -s $PACCHETTI >/dev/null 2>&1 || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y $PACCHETTI; }
        dotnet build Pagamenti.slnx
        rabbitmq
        mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Debug/net48/Tests.dll ;;
    servizio)
        rabbitmq
        mkdir -p "${XDG_DATA_HOME:-$HOME/.local/share}"
        exec mono-service --no-daemon -d:$SERVIZIO -l:/tmp/ServizioPagamento.lock ServizioPagamento.exe ;;
    report)
        # xsp4 di Debian non parte con Mono 6.8: la pagina è servita da nginx e fastcgi-mono-server4.
        DIR=$(mktemp -d) && chmod 755 $DIR
        cat > $DIR/nginx.conf <<EOF
daemon off;
pid $DIR/nginx.pid;
error_log stderr;
events {}
http {
    server {
        listen ${2:-8080};
        access_log off;
        root $PWD/ReportPagamenti;
        index Default.aspx;
        location / {
            include /etc/nginx/fastcgi.conf;
            fastcgi_pass unix:$DIR/fastcgi.sock;
        }
    }
}
EOF
        trap 'kill $(jobs -p)' EXIT
        trap exit TERM INT
        (umask 0; exec fastcgi-mono-server4 /applications=/:$PWD/ReportPagamenti /socket=unix:$DIR/fastcgi.sock) &
        nginx -c $DIR/nginx.conf &
        wait ;;
    installa)
        # installutil di Mono, copiato accanto al servizio perché carichi gli stub che sono lì. Il suo
        # Installer.Install è vuoto: non installa né il servizio né la coda, creata comunque al primo uso.
        rabbitmq
        cp /usr/lib/mono/4.5/installutil.exe $SERVIZIO/
        cd $SERVIZIO && exec mono installutil.exe ServizioPagamento.exe ;;
esac

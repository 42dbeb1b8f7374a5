#!/bin/bash
# Démarre le lanceur contre les stand-ins : construit le client du jeu dans un dossier servi, démarre
# le serveur stand-in (serveur d'origine et CDN), lance le lanceur sous Mono avec stubs/ (cmd.exe) en
# tête du PATH, puis arrête le serveur quand le lanceur et sa copie installée ont fini.
# Usage : bash stubs/lancer.sh [dossier personnel du joueur]   (par défaut un dossier temporaire neuf)
set -e
racine=$(cd "$(dirname "$0")/.." && pwd)
joueur=${1:-$(mktemp -d)}
mkdir -p "$joueur"
joueur=$(cd "$joueur" && pwd)
port=${PORT:-8080}
dotnet build "$racine/src" -nologo -v q
dotnet build "$racine/stubs/Serveur" -nologo -v q
dotnet build "$racine/stubs/Client" -nologo -v q -o "$joueur/serveur/fichiers"

mono "$racine/stubs/Serveur/bin/Debug/net48/Serveur.exe" "$joueur/serveur" "$port" 1.0 &
serveur=$!
trap 'kill $serveur' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.2; done

export HOME=$joueur XDG_DATA_HOME=$joueur/.local/share XDG_CONFIG_HOME=$joueur/.config
export PATH=$racine/stubs:$PATH RLO_SERVEUR=http://127.0.0.1:$port RLO_CDN=http://127.0.0.1:$port/fichiers
mono "$racine/src/bin/Debug/net48/RedLineOps.exe" </dev/null
# Le lanceur se relance depuis son dossier d'installation : on attend aussi cette copie.
while pgrep -f "$XDG_DATA_HOME/RedLineOps/RedLineOps.exe" >/dev/null; do sleep 1; done
echo "Joueur : $joueur"
find "$joueur" -name lancement.txt -exec cat {} +

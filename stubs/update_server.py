#!/usr/bin/env python3
"""Stand-in do servidor de atualização (http://www.launcher.example/update),
que não está disponível aqui.

Uso: python3 stubs/update_server.py PORTA [PASTA] [CLIENTE_EXE]

Escuta em 127.0.0.1:PORTA e responde GET .../update/<nome> com o arquivo
<nome> da PASTA (padrão: stubs/update). Com CLIENTE_EXE, monta antes
PASTA/2.zip com esse exe sob os nomes "client dx9.exe" e "client opengl.exe".
O launcher chega aqui com http_proxy=http://127.0.0.1:PORTA: a linha do
pedido vem então na forma absoluta, e o caminho é tirado da URL.
"""
import os, sys, urllib.parse, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

porta = int(sys.argv[1])
pasta = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "update")

if len(sys.argv) > 3:
    with zipfile.ZipFile(os.path.join(pasta, "2.zip"), "w") as z:
        for nome in ("client dx9.exe", "client opengl.exe"):
            z.write(sys.argv[3], nome)


class Atualizacao(BaseHTTPRequestHandler):
    def do_GET(self):
        caminho = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path)
        diretorio, nome = os.path.split(caminho)
        arquivo = os.path.join(pasta, nome)
        if diretorio != "/update" or not nome or not os.path.isfile(arquivo):
            self.send_error(404)
            return
        with open(arquivo, "rb") as f:
            dados = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(dados)))
        self.end_headers()
        self.wfile.write(dados)


ThreadingHTTPServer(("127.0.0.1", porta), Atualizacao).serve_forever()

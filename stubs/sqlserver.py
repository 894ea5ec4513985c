#!/usr/bin/env python3
"""Stand-in for SQL Server: a TDS server on the loopback that accepts the one login it is started
with and runs each SQL batch and each sp_executesql call on SQLite. Each database (the login's
Initial Catalog) is its own SQLite file in the data folder, made on first use from
sql/<database>.sql.

Uso: python3 stubs/sqlserver.py PORTA USUARIO SENHA PASTA_DE_DADOS
"""
import os, re, socketserver, sqlite3, struct, sys, threading

SCRIPTS = os.path.join(os.path.dirname(os.path.abspath(__file__)), '..', 'sql')
COLACAO = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS: varchar em cp1252
CRIACAO = threading.Lock()


def b_varchar(texto):
    return bytes([len(texto)]) + texto.encode('utf-16-le')


def token(tipo, corpo):
    return bytes([tipo]) + struct.pack('<H', len(corpo)) + corpo


def done(tipo, status, linhas=0):
    return struct.pack('<BHHQ', tipo, status, 0, linhas)


def erro(mensagem, numero=50000, classe=16):
    return token(0xAA, struct.pack('<iBBH', numero, 1, classe, len(mensagem)) + mensagem.encode('utf-16-le')
                 + b_varchar('sqlserver.py') + b_varchar('') + struct.pack('<i', 1))


def para_sqlite(script):
    """The few T-SQL forms of sql/ that SQLite lacks."""
    script = re.sub(r'\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY', 'INTEGER PRIMARY KEY AUTOINCREMENT', script, flags=re.I)
    return script.replace('GETDATE()', 'CURRENT_TIMESTAMP').replace('(MAX)', '')


def ler_valor(p, pos):
    """One RPC parameter value, from its TYPE_INFO on: (value, next position)."""
    tipo = p[pos]
    if tipo == 0x26:  # INTN
        n = p[pos + 2]
        return (int.from_bytes(p[pos + 3:pos + 3 + n], 'little', signed=True) if n else None), pos + 3 + n
    if tipo not in (0xE7, 0xA7, 0xA5, 0xAD):
        raise ValueError('Tipo de parâmetro não suportado: 0x%02X' % tipo)
    tamanho = struct.unpack_from('<H', p, pos + 1)[0]
    pos += 3 + (5 if tipo in (0xE7, 0xA7) else 0)
    if tamanho == 0xFFFF:  # PLP: total, then chunks ended by a zero length
        total = struct.unpack_from('<Q', p, pos)[0]
        pos += 8
        dados = None if total == 0xFFFFFFFFFFFFFFFF else b''
        while dados is not None:
            n = struct.unpack_from('<I', p, pos)[0]
            pos += 4
            if n == 0:
                break
            dados += p[pos:pos + n]
            pos += n
    else:
        n = struct.unpack_from('<H', p, pos)[0]
        dados = None if n == 0xFFFF else p[pos + 2:pos + 2 + n]
        pos += 2 + (0 if dados is None else n)
    if dados is None or tipo in (0xA5, 0xAD):
        return dados, pos
    return dados.decode('utf-16-le' if tipo == 0xE7 else 'cp1252'), pos


def ler_rpc(p):
    """sp_executesql: the statement, its declarations, then the named values."""
    pos = struct.unpack_from('<I', p)[0]
    if p[pos:pos + 4] != b'\xff\xff\x0a\x00':
        raise ValueError('Somente sp_executesql é suportado.')
    pos += 6
    valores = []
    while pos < len(p):
        n = p[pos]
        nome = p[pos + 1:pos + 1 + 2 * n].decode('utf-16-le')
        valor, pos = ler_valor(p, pos + 2 + 2 * n)
        valores.append((nome, valor))
    return valores[0][1], {nome.lstrip('@'): valor for nome, valor in valores[2:]}


def resultado(descricao, linhas):
    """COLMETADATA and ROWs; each column's type comes from the values SQLite holds."""
    tipos, saida = [], b'\x81' + struct.pack('<H', len(descricao))
    for i, coluna in enumerate(descricao):
        valores = [linha[i] for linha in linhas if linha[i] is not None]
        if any(isinstance(v, bytes) for v in valores):
            tipo, info = 'b', b'\xa5\xff\xff'
        elif valores and all(isinstance(v, int) for v in valores):
            tipo = 4 if all(-2 ** 31 <= v < 2 ** 31 for v in valores) else 8
            info = bytes([0x26, tipo])
        else:
            tipo, info = 's', b'\xe7\xff\xff' + COLACAO
        tipos.append(tipo)
        saida += struct.pack('<IH', 0, 1) + info + b_varchar(coluna[0])
    for linha in linhas:
        saida += b'\xd1'
        for tipo, v in zip(tipos, linha):
            if tipo in (4, 8):
                saida += b'\x00' if v is None else bytes([tipo]) + v.to_bytes(tipo, 'little', signed=True)
            elif v is None:
                saida += b'\xff' * 8
            else:
                dados = v if isinstance(v, bytes) else str(v).encode('utf-16-le')
                saida += struct.pack('<Q', len(dados)) + (struct.pack('<I', len(dados)) + dados if dados else b'') + b'\x00' * 4
    return saida


class Conexao(socketserver.BaseRequestHandler):
    def receber(self, n):
        dados = b''
        while len(dados) < n:
            parte = self.request.recv(n - len(dados))
            if not parte:
                raise ConnectionError()
            dados += parte
        return dados

    def mensagem(self):
        corpo = b''
        while True:
            tipo, status, tamanho = struct.unpack('>BBH', self.receber(4))
            self.receber(4)
            corpo += self.receber(tamanho - 8)
            if status & 1:
                return tipo, corpo

    def enviar(self, dados):
        partes = [dados[i:i + 4088] for i in range(0, len(dados), 4088)] or [b'']
        for i, parte in enumerate(partes):
            ultimo = 1 if i == len(partes) - 1 else 0
            self.request.sendall(struct.pack('>BBHHBB', 4, ultimo, len(parte) + 8, 0, (i + 1) % 256, 0) + parte)

    def prelogin(self):
        opcoes = [(0, bytes([15, 0, 7, 208, 0, 0])), (1, b'\x02'), (2, b'\x00'), (4, b'\x00')]
        cabecalho, dados = b'', b''
        for opcao, valor in opcoes:
            cabecalho += struct.pack('>BHH', opcao, 5 * len(opcoes) + 1 + len(dados), len(valor))
            dados += valor
        return cabecalho + b'\xff' + dados

    def login(self, p):
        def texto(pos):
            inicio, n = struct.unpack_from('<HH', p, pos)
            return p[inicio:inicio + 2 * n]
        usuario = texto(40).decode('utf-16-le')
        senha = bytes((((b ^ 0xA5) & 0x0F) << 4) | ((b ^ 0xA5) >> 4) for b in texto(44)).decode('utf-16-le')
        banco = texto(68).decode('utf-16-le')
        script = os.path.join(SCRIPTS, banco + '.sql')
        if (usuario, senha) != (self.server.usuario, self.server.senha):
            return erro("Login failed for user '%s'." % usuario, 18456, 14) + done(0xFD, 2)
        if not banco or not os.path.isfile(script):
            return erro('Cannot open database "%s" requested by the login. The login failed.' % banco, 4060, 11) + done(0xFD, 2)
        arquivo = os.path.join(self.server.pasta, banco + '.db')
        with CRIACAO:
            novo = not os.path.exists(arquivo)
            self.banco = sqlite3.connect(arquivo, isolation_level=None, timeout=30, check_same_thread=False)
            if novo:
                with open(script, encoding='utf-8') as f:
                    self.banco.executescript(para_sqlite(f.read()))
        return (token(0xE3, b'\x01' + b_varchar(banco) + b_varchar('master'))
                + token(0xE3, b'\x07\x05' + COLACAO + b'\x00')
                + token(0xAD, b'\x01\x74\x00\x00\x04' + b_varchar('sqlserver.py') + bytes([15, 0, 7, 208]))
                + done(0xFD, 0))

    def executar(self, p, rpc):
        try:
            if rpc:
                sql, parametros = ler_rpc(p)
            else:
                sql, parametros = p[struct.unpack_from('<I', p)[0]:].decode('utf-16-le'), {}
            cursor = self.banco.execute(sql, parametros)
            linhas = cursor.fetchall()
            saida = resultado(cursor.description, linhas) if cursor.description else b''
            status, contagem = 0x10, len(linhas) if cursor.description else max(cursor.rowcount, 0)
        except Exception as e:
            saida, status, contagem = erro(str(e)), 2, 0
        if rpc:
            return saida + done(0xFF, status, contagem) + b'\x79' + struct.pack('<i', 0) + done(0xFE, status & 2)
        return saida + done(0xFD, status, contagem)

    def handle(self):
        self.banco = None
        try:
            while True:
                tipo, corpo = self.mensagem()
                if tipo == 0x12:
                    self.enviar(self.prelogin())
                elif tipo == 0x10:
                    self.enviar(self.login(corpo))
                elif tipo in (0x01, 0x03) and self.banco:
                    self.enviar(self.executar(corpo, tipo == 0x03))
                elif tipo == 0x06:
                    self.enviar(done(0xFD, 0x20))
        except ConnectionError:
            pass
        finally:
            if self.banco:
                self.banco.close()


class Servidor(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == '__main__':
    servidor = Servidor(('127.0.0.1', int(sys.argv[1])), Conexao)
    servidor.usuario, servidor.senha, servidor.pasta = sys.argv[2], sys.argv[3], sys.argv[4]
    os.makedirs(servidor.pasta, exist_ok=True)
    print('Ouvindo em 127.0.0.1,%s' % sys.argv[1], flush=True)
    servidor.serve_forever()

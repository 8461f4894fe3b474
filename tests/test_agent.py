# Runs the built agent under mono-service against the stand-in central server in stubs/.
import hashlib, json, os, shutil, subprocess, sys, threading, time, urllib.request

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
STUBS, BUILD, DATA = os.path.join(ROOT, 'stubs'), os.path.join(ROOT, 'bin', 'Release', 'net48'), '/usr/share/TalnoRo'
URL = 'http://127.0.0.1:18765/'
sys.path.insert(0, STUBS)
import central
threading.Thread(target=central.serve(18765, 'token', BUILD).serve_forever, daemon=True).start()


def run_agent(tmp_path, commands, config={}, path=STUBS, until=None):
    os.makedirs(DATA, exist_ok=True)
    with open(os.path.join(DATA, 'config.json'), 'w') as settings:
        json.dump(dict({'ServerUrl': URL, 'AgentToken': 'token'}, **config), settings)
    central.received.clear()
    for command in commands:
        urllib.request.urlopen(URL + 'fila', json.dumps(command).encode())
    done = lambda: [(r['sucesso'], r['mensagem']) for r in central.received if r['caminho'] == '/agente/conclusao']
    until = until or (lambda: len(done()) == len(commands))
    env = dict(os.environ, PATH=path + os.pathsep + STUBS + os.pathsep + os.environ['PATH'], STUBS_LOG=str(tmp_path / 'calls'))
    agent = subprocess.Popen(['mono-service', '--no-daemon', '-l:%s' % (tmp_path / 'lock'), os.path.join(BUILD, 'TalnoRo.exe')], env=env)
    deadline = time.time() + 10 * len(commands) + 15
    while not until() and time.time() < deadline:
        time.sleep(0.2)
    time.sleep(1)
    agent.terminate()
    agent.wait()
    return done(), (tmp_path / 'calls').read_text().splitlines() if (tmp_path / 'calls').exists() else []


def rename(name):
    return {'acao': 'RENOMEAR_REMOTO', 'parametros': {'nome': name}}


def update(version, sha256):
    return {'acao': 'ATUALIZAR_AGENTE', 'parametros': {'versao': version, 'url': URL + 'TalnoRo.exe', 'sha256': sha256}}


def test_cycle_sends_heartbeat_and_poll_and_reports_unknown_command(tmp_path):
    done, _ = run_agent(tmp_path, [{'acao': 'FORMATAR'}])
    assert [r['caminho'] for r in central.received[:2]] == ['/agente/heartbeat', '/agente/comando']
    assert central.received[0]['maquina']['AgentVersion'] == '1.0.0.0' and central.received[0]['maquina']['MachineName']
    assert done == [(False, 'Comando não reconhecido pelo agente.')]


def test_failed_cycle_is_logged(tmp_path):
    log = os.path.join(DATA, 'agent.log')
    for config, error in [({'AgentToken': 'outro'}, '401'), ({'ServerUrl': 'http://127.0.0.1:18766/'}, '')]:
        if os.path.exists(log):
            os.remove(log)
        run_agent(tmp_path, [], config, until=lambda: os.path.exists(log))
        assert 'Falha no ciclo: ' in open(log).read() and error in open(log).read()


def test_restart_and_shutdown(tmp_path):
    done, calls = run_agent(tmp_path, [{'acao': 'REINICIAR_REMOTO'}, {'acao': 'DESLIGAR_REMOTO'}])
    assert done == [(True, 'Reinício forçado aceito pelo serviço. Execução imediata.'), (True, 'Desligamento forçado aceito pelo serviço. Execução imediata.')]
    assert calls == ['shutdown.exe /r /f /t 0', 'shutdown.exe /s /f /t 0']
    assert [r['caminho'] for r in central.received].count('/agente/heartbeat') == 1


def test_rename(tmp_path):
    done, calls = run_agent(tmp_path, [rename('pc-novo')])
    assert done == [(True, 'Nome alterado para PC-NOVO. Aguardando o retorno após reinício.')]
    assert "Rename-Computer -NewName 'PC-NOVO'" in calls[0] and calls[1:] == ['shutdown.exe /r /f /t 0']


def test_rename_refused(tmp_path):
    failing = tmp_path / 'powershell.exe'
    failing.write_text('#!/bin/sh\necho "$*" >> "$STUBS_LOG"\nexit 1\n')
    failing.chmod(0o755)
    done, calls = run_agent(tmp_path, [rename('12345'), rename('pc-novo')], path=str(tmp_path))
    assert done == [(False, 'Nome de computador inválido.'), (False, 'O Windows recusou a alteração do nome.')]
    assert len(calls) == 1 and 'PC-NOVO' in calls[0]


def test_update(tmp_path):
    agent, updates = open(os.path.join(BUILD, 'TalnoRo.exe'), 'rb').read(), os.path.join(DATA, 'updates')
    shutil.rmtree(updates, ignore_errors=True)
    done, _ = run_agent(tmp_path, [update('1.0.1', hashlib.sha256(agent).hexdigest()), update('1.0.2', '0' * 64), update('../x', '')])
    assert done[0] == (True, 'Versão 1.0.1 baixada e validada. Reiniciando o serviço.')
    assert [open(os.path.join(updates, name), 'rb').read() == agent and name.endswith('-1.0.1.exe') for name in os.listdir(updates)] == [True]
    assert not done[1][0] and done[1][1].startswith('Falha ao preparar a atualização: ')
    assert done[2] == (False, 'Versão de destino inválida.')

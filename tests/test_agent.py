"""Runs the built Agent.exe under Mono against stubs/server.py; the display is xvfb-run's."""
import os
import shutil
import socket
import subprocess
import sys
import time
import urllib.error
import urllib.request

import pytest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
EXE = os.path.join(ROOT, 'src', 'bin', 'Debug', 'net48', 'Agent.exe')
TEXT = b'Quarterly report\r\n'


@pytest.fixture
def server(tmp_path):
    (tmp_path / 'docs').mkdir()
    doc = tmp_path / 'docs' / 'report.txt'
    doc.write_bytes(TEXT)
    os.utime(doc, (1000000000, 1000000000))
    with socket.socket() as s:
        s.bind(('127.0.0.1', 0))
        port = s.getsockname()[1]
    proc = subprocess.Popen([sys.executable, os.path.join(ROOT, 'stubs', 'server.py'), str(tmp_path / 'docs'), str(port)])
    url = 'http://127.0.0.1:%d/report.txt' % port
    for _ in range(50):
        try:
            urllib.request.urlopen(url).read()
            break
        except OSError:
            time.sleep(0.1)
    yield url, doc
    proc.kill()
    proc.wait()


def status(url):
    try:
        return urllib.request.urlopen(url).status
    except urllib.error.HTTPError as e:
        return e.code


def agent(args, editor=None, path=None, box=None, tmp_path=None):
    env = dict(os.environ, PATH=path or os.path.join(ROOT, 'stubs') + os.pathsep + os.environ['PATH'])
    if editor is not None:
        script = tmp_path / 'editor'
        script.write_text('#!/bin/sh\n' + editor + '\n')
        script.chmod(0o755)
        env['EDITOR'] = str(script)
    proc = subprocess.Popen([shutil.which('mono'), EXE] + args, env=env, stdout=subprocess.PIPE, text=True)
    seen = False
    for _ in range(120):
        if proc.poll() is not None:
            break
        if box:
            found = subprocess.run(['xdotool', 'search', '--name', box], capture_output=True, text=True).stdout.split()
            for window in found:
                seen = True
                subprocess.run(['xdotool', 'key', '--window', window, 'Return'], capture_output=True)
        time.sleep(0.5)
    out = proc.communicate(timeout=10)[0]
    assert proc.returncode == 0
    assert seen == bool(box)
    return out


def test_no_argument_exits_quietly():
    agent([])


def test_document_held_by_another_user_is_not_checked_out(server, tmp_path):
    url, doc = server
    assert status(url + '/lock') == 200
    agent(['gallatia:' + url], editor='echo changed >> "$1"', box='File checkout failed', tmp_path=tmp_path)
    assert doc.read_bytes() == TEXT
    assert status(url + '/lock') == 409


def test_edited_document_is_checked_in(server, tmp_path):
    url, doc = server
    out = agent(['gallatia:' + url], editor='echo changed >> "$1"; sleep 2', tmp_path=tmp_path)
    assert 'report.txt Modified' in out and 'Process exited' in out
    assert doc.read_bytes() == TEXT + b'changed\n'
    assert status(url + '/lock') == 200
    assert not os.path.exists(os.path.join(os.path.dirname(EXE), 'temp', 'report.txt'))


def test_edit_after_the_opener_returns_is_checked_in(server, tmp_path):
    url, doc = server
    editor = ('(timeout 30 xdotool search --sync --name "File opened"; echo changed >> "$1"; '
              'xdotool search --name "File opened" key --window %@ Return) >/dev/null 2>&1 &')
    agent(['gallatia:' + url], editor=editor, tmp_path=tmp_path)
    assert doc.read_bytes() == TEXT + b'changed\n'


def test_failed_upload_keeps_the_edited_copy(server, tmp_path):
    url, doc = server
    agent(['gallatia:' + url], editor='echo changed >> "$1"; rm "%s"' % doc, box='File collection failed', tmp_path=tmp_path)
    copy = os.path.join(os.path.dirname(EXE), 'temp', 'report.txt')
    with open(copy, 'rb') as f:
        assert f.read() == TEXT + b'changed\n'
    os.remove(copy)


def test_unchanged_document_is_not_uploaded(server, tmp_path):
    url, doc = server
    agent(['gallatia:' + url], editor='exit 0', box='File opened', tmp_path=tmp_path)
    assert os.stat(doc).st_mtime == 1000000000
    assert status(url + '/lock') == 200


def test_no_opener_shows_open_failed(server, tmp_path):
    url, doc = server
    agent(['gallatia:' + url], path=str(tmp_path), box='File open failed')
    assert os.stat(doc).st_mtime == 1000000000
    assert status(url + '/lock') == 200

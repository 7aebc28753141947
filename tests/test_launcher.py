# Runs the built Launcher.exe under Mono on the display that the README's test command opens (xvfb-run).
import hashlib, json, os, shutil, socket, subprocess, sys, time
import pytest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
BUILD = os.path.join(ROOT, "bin", "Release", "net48")
EXE = os.path.join(BUILD, "Launcher.exe")
FILES = {"ClassicUO.exe": b"client", "GameData/map0.mul": b"map" * 1000}


def entry(path, data=b"a"):
    return {"Path": path, "Hash": hashlib.sha256(data).hexdigest().upper(), "Bytes": len(data)}


def publish(rel, entries, **fields):
    """Writes an unsigned manifest.json, as the stand-in has no signing key."""
    manifest = {"Schema": 1, "Id": "20261215-051500-0a1b2c3d", "Channel": "Client", "Files": entries, "Signature": ""}
    (rel / "manifest.json").write_text(json.dumps(dict(manifest, **fields)))


@pytest.fixture
def feed(tmp_path):
    """Starts stubs/feed.py on a free loopback port; yields (url, log path, release dir)."""
    rel, log = tmp_path / "release", tmp_path / "feed.log"
    for path, data in FILES.items():
        (rel / path).parent.mkdir(parents=True, exist_ok=True)
        (rel / path).write_bytes(data)
    publish(rel, [entry(path, data) for path, data in FILES.items()])
    with socket.socket() as s:
        s.bind(("127.0.0.1", 0))
        port = s.getsockname()[1]
    proc = subprocess.Popen([sys.executable, os.path.join(ROOT, "stubs", "feed.py"), str(rel), str(port)], stderr=open(log, "w"))
    for _ in range(100):
        try:
            socket.create_connection(("127.0.0.1", port)).close()
            break
        except OSError:
            time.sleep(0.05)
    yield "http://127.0.0.1:%d" % port, log, rel
    proc.kill()
    proc.wait()


def update(url, storage, home):
    proc = subprocess.run(["mono", EXE, "--test-update", url, str(storage)], capture_output=True, text=True, timeout=120, env=dict(os.environ, HOME=str(home)))
    result = storage / "test-result.txt"
    return proc.returncode, result.read_text().split("\n") if result.exists() else [], proc.stderr


def test_screenshot_draws_the_window(tmp_path):
    out = tmp_path / "window.png"
    assert subprocess.run(["mono", EXE, "--screenshot", str(out)], env=dict(os.environ, HOME=str(tmp_path)), timeout=60).returncode == 0
    head = out.read_bytes()[:24]
    assert head[:8] == b"\x89PNG\r\n\x1a\n"
    assert int.from_bytes(head[16:20], "big") >= 960 and int.from_bytes(head[20:24], "big") >= 640


def test_unsigned_release_installs_nothing(feed, tmp_path):
    url, log, _ = feed
    rc, lines, _ = update(url, tmp_path / "storage", tmp_path)
    assert (rc, lines) == (1, ["Update not completed", "Untrusted release signature. Nothing installed."])
    assert not (tmp_path / "storage" / "versions").exists() and not (tmp_path / "storage" / "current.txt").exists()
    assert "GET /manifest" in log.read_text()


@pytest.mark.parametrize("entries,fields,message", [
    ([entry("a.bin")], {"Channel": "Server"}, "Invalid client release."),
    ([dict(entry("a.bin"), Hash="abc")], {}, "Invalid file metadata."),
    ([entry("Data\\a.bin")], {}, "Unsafe file path."),
    ([entry("NUL.txt")], {}, "Unsafe path component."),
    ([entry("Saves/a.bin")], {}, "Private file in client release."),
    ([entry("Data/a.bin"), entry("data/A.bin", b"b")], {}, "Duplicate path."),
    ([entry("data"), entry("data/map.mul", b"b")], {}, "File/directory conflict."),
])
def test_release_rules(feed, tmp_path, entries, fields, message):
    url, _, rel = feed
    publish(rel, entries, **fields)
    assert update(url, tmp_path / "storage", tmp_path)[:2] == (1, ["Update not completed", message])


def test_checks_before_the_manifest(feed, tmp_path):
    url, log, _ = feed
    assert update(url + "/x", tmp_path / "a", tmp_path)[:2] == (1, ["Update not completed", "Set feed.txt to an HTTPS origin, or HTTP localhost for testing."])
    (tmp_path / "b").mkdir()
    os.symlink(tmp_path, tmp_path / "b" / "link")
    assert update(url, tmp_path / "b", tmp_path)[:2] == (1, ["Update not completed", "Linked paths are not allowed in updater storage."])
    rc, lines, err = update("https://example.invalid", tmp_path / "c", tmp_path)
    assert rc != 0 and "Test mode requires localhost." in err and not (tmp_path / "c").exists()
    assert "GET /manifest" not in log.read_text()


def test_check_button_contacts_the_feed(feed, tmp_path):
    url, log, _ = feed
    app = tmp_path / "app"
    shutil.copytree(BUILD, app)
    (app / "feed.txt").write_text(url + "\n")
    proc = subprocess.Popen(["mono", str(app / "Launcher.exe")], env=dict(os.environ, HOME=str(tmp_path)))
    try:
        window = subprocess.run(["xdotool", "search", "--sync", "--name", "Client updater"], capture_output=True, text=True, timeout=60).stdout.split()[0]
        subprocess.run(["xdotool", "mousemove", "--window", window, "100", "590", "click", "1"], check=True)
        for _ in range(200):
            if "GET /manifest" in log.read_text():
                break
            time.sleep(0.1)
        assert "GET /manifest" in log.read_text()
    finally:
        proc.kill()
        proc.wait()

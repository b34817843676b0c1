#!/usr/bin/python3
"""Stand-in for the modpack's FTP server and the administrator's index tool (not part of the
launcher). Lays out a served folder from stubs/modpack, compiles stubs/client.cs into it as
yo_cm_client.exe, writes mivora-index.xml the way SelfTests.WriteIndex does, then serves the
folder anonymously and read-only, with Debian's python3-pyftpdlib, on the host and port of the
ftp URL in src/launcher.config.xml.

Usage: /usr/bin/python3 stubs/modpack_server.py [FOLDER]   (FOLDER defaults to a new temp folder)
"""
import hashlib, os, shutil, subprocess, sys, tempfile, urllib.parse
import xml.etree.ElementTree as ET
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer

here = os.path.dirname(os.path.abspath(__file__))
served = os.path.abspath(sys.argv[1]) if len(sys.argv) > 1 else tempfile.mkdtemp(prefix="modpack-")
shutil.rmtree(served, ignore_errors=True)
shutil.copytree(os.path.join(here, "modpack"), served)
subprocess.run(["mcs", "-nologo", "-out:" + os.path.join(served, "yo_cm_client.exe"), os.path.join(here, "client.cs")], check=True)

# Format 2 with launcherIndex 1: every directory, then every file with size and lowercase
# SHA-256; the index never lists itself.
index = ET.Element("release", format="2", version="1", launcherIndex="1")
directories, files = [], []
for top, names, children in os.walk(served):
    directories += [os.path.join(top, name) for name in names]
    files += [os.path.join(top, name) for name in children if name != "mivora-index.xml"]
relative = lambda path: os.path.relpath(path, served).replace(os.sep, "/")
for path in sorted(directories):
    ET.SubElement(index, "directory", path=relative(path))
for path in sorted(files):
    data = open(path, "rb").read()
    ET.SubElement(index, "file", path=relative(path), size=str(len(data)), sha256=hashlib.sha256(data).hexdigest())
ET.ElementTree(index).write(os.path.join(served, "mivora-index.xml"), encoding="utf-8", xml_declaration=False)

ftp = urllib.parse.urlparse(ET.parse(os.path.join(here, "..", "src", "launcher.config.xml")).getroot().get("ftp"))
authorizer = DummyAuthorizer()
authorizer.add_anonymous(served)
FTPHandler.authorizer = authorizer
server = FTPServer((ftp.hostname, ftp.port or 21), FTPHandler)
print("Serving " + served + " at " + ftp.geturl(), flush=True)
server.serve_forever()

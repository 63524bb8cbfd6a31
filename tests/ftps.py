# FTP over explicit TLS for FtpStorage's TLS test: pyftpdlib's TLS_FTPHandler with the given certificate,
# and at most two connections from one address.
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import TLS_FTPHandler
from pyftpdlib.servers import FTPServer

port, user, password, folder, certfile = sys.argv[1:]
TLS_FTPHandler.authorizer = DummyAuthorizer()
TLS_FTPHandler.authorizer.add_user(user, password, folder, perm="elradfmwMT")
TLS_FTPHandler.certfile = certfile
FTPServer.max_cons_per_ip = 2
FTPServer(("127.0.0.1", int(port)), TLS_FTPHandler).serve_forever()

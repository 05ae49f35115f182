#!/usr/bin/env python3
"""Stand-in for an HC-05 or HM-10 Bluetooth module on a serial port (no real device here).
It opens a pseudo-terminal, prints the path of its slave end (the port to open) and answers the
AT commands that src/command.cs sends, at the module's baud only. It prints one line for each
command it takes (> ...) and each answer it gives (< ...). Ends when it is killed.
  python3 stubs/btmodule.py hc05|hm10 [--link PATH] [--baud N] [--name X] [--role 0|1]
      [--pin P] [--addr A] [--nearby ADDR=NAME,ADDR=NAME...]"""
import argparse, os, pty, select, termios, tty

HM_BAUDS = ["9600", "19200", "38400", "57600", "115200", "4800", "2400"]
SPEEDS = {getattr(termios, "B%d" % n): n for n in (1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200)}
HC_FIELDS = {"NAME": "name", "ROLE": "role", "PSWD": "pin", "ADDR": "addr", "STATE": "state"}
HM_SETS = (("AT+NAME", "name"), ("AT+BAUD", "baud"), ("AT+ROLE", "role"), ("AT+PASS", "pin"),
           ("AT+IMME", None), ("AT+FILT", None), ("AT+SHOW", None))


class Module:
    def __init__(self, args):
        hc05 = args.kind == "hc05"
        self.kind, self.speed, self.baud = args.kind, args.baud, str(args.baud)
        self.name = args.name or ("HC-05" if hc05 else "HMSoft")
        self.role = args.role
        self.pin = args.pin or ("1234" if hc05 else "000000")
        self.addr = args.addr or ("98d3:31:fd1234" if hc05 else "A81B6AAE5221")
        self.nearby = [tuple(d.split("=", 1)) for d in args.nearby.split(",")] if args.nearby else []
        self.state = "INITIALIZED"

    def remote_name(self, addr):
        key = addr.replace(",", ":").lower()
        return next((n for a, n in self.nearby if a.replace(",", ":").lower() == key), None)

    def hc05(self, cmd):
        word, equals, arg = cmd.partition("=")
        word = word.upper()
        key = word[3:-1]
        if word.startswith("AT+RNAME?"):
            name = self.remote_name(cmd[9:])
            return ["FAIL"] if name is None else ["+RNAME:" + name, "OK"]
        if word == "AT+UART?":
            return ["+UART:%s,0,0" % self.baud, "OK"]
        if word.endswith("?") and key in HC_FIELDS:
            return ["+%s:%s" % (key, getattr(self, HC_FIELDS[key])), "OK"]
        if not equals and word in ("AT", "AT+INIT"):
            return ["OK"]
        if not equals and word == "AT+INQ":
            self.state = "INQUIRING"
            return ["+INQ:%s,1F00,7FFF" % a for a, _ in self.nearby] + ["OK"]
        if equals and word in ("AT+IAC", "AT+CLASS", "AT+INQM"):
            return ["OK"]
        if equals and word == "AT+UART":
            self.baud = arg.split(",")[0]
            return ["OK"]
        if equals and word == "AT+ROLE" and arg not in ("0", "1"):
            return ["ERROR"]
        if equals and word in ("AT+NAME", "AT+ROLE", "AT+PSWD"):
            setattr(self, HC_FIELDS[word[3:]], arg)
            return ["OK"]
        if equals and word in ("AT+PAIR", "AT+LINK"):
            if self.remote_name(arg) is None:
                return ["FAIL"]
            if word == "AT+LINK":
                self.state = "CONNECTED"
            return ["OK"]
        return ["ERROR"]

    def hm10(self, cmd):
        word = cmd.upper()
        if word == "AT":
            return ["OK"]
        if word == "AT+NAME?":
            return ["OK+NAME:" + self.name]
        if word == "AT+BAUD?":
            return ["OK+Get:%d" % HM_BAUDS.index(self.baud)]
        if word in ("AT+ROLE?", "AT+PASS?"):
            return ["OK+Get:" + (self.role if word == "AT+ROLE?" else self.pin)]
        if word == "AT+ADDR?":
            return ["OK+ADDR:" + self.addr]
        if word == "AT+RESET":
            return ["OK+RESET"]
        if word == "AT+DISC?":
            return ["OK+DISCS"] + [a + "\r\n" for a, _ in self.nearby]
        if word.startswith("AT+CON"):
            return ["OK+CONNF" if self.remote_name(cmd[6:]) is None else "OK+CONNA"]
        for prefix, field in HM_SETS:
            if word.startswith(prefix) and len(cmd) > len(prefix):
                value = cmd[len(prefix):]
                if field:
                    setattr(self, field, HM_BAUDS[int(value)] if field == "baud" else value)
                return ["OK+Set:" + value]
        return []

    def answer(self, master, cmd):
        print(">", cmd, flush=True)
        lines = self.hc05(cmd) if self.kind == "hc05" else self.hm10(cmd)
        for line in lines:
            print("<", line.strip(), flush=True)
        os.write(master, "".join(l + "\r\n" if self.kind == "hc05" else l for l in lines).encode())


def serve(module, master):
    pending = b""
    while True:
        if select.select([master], [], [], 0.05)[0]:
            data = os.read(master, 4096)
            if SPEEDS.get(termios.tcgetattr(master)[5]) == module.speed:
                pending += data
            while b"\r\n" in pending:
                cmd, pending = pending.split(b"\r\n", 1)
                module.answer(master, cmd.decode("latin-1"))
        elif pending and module.kind == "hm10":  # HC-05 commands end at "\r\n" only
            module.answer(master, pending.decode("latin-1"))
            pending = b""


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("kind", choices=("hc05", "hm10"))
    parser.add_argument("--link")
    parser.add_argument("--baud", type=int, default=9600)
    parser.add_argument("--name")
    parser.add_argument("--role", choices=("0", "1"), default="0")
    parser.add_argument("--pin")
    parser.add_argument("--addr")
    parser.add_argument("--nearby")
    args = parser.parse_args()
    master, slave = pty.openpty()
    tty.setraw(slave)
    path = os.ttyname(slave)
    if args.link:
        if os.path.lexists(args.link):
            os.remove(args.link)
        os.symlink(path, args.link)
    print(path, flush=True)
    serve(Module(args), master)


if __name__ == "__main__":
    main()

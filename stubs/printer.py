#!/usr/bin/env python3
"""Stand-in for a Cognitive label printer on USB: not the device, a plain replacement so that
CplSend can be run without one. It serves a raw pseudo-terminal linked at LINK (default
/dev/usb/lp0, the node that UsbPrinter.Find lists off Windows), prints each CPL line it
receives, and answers the query lines from its own state."""
import argparse, os, pty, signal, sys, tty


def answer(line, state):
    up = line.upper()
    words = line.split()
    if "INDEX SETTING CALIBRATE" in up:
        return b"C3P" if state.get("FEED_TYPE", "").upper() in ("GAP", "BAR") else b"C3F"
    if up.startswith(("!QS", "!QR", "!LS", "!D")):
        return b"\x00"
    if words and words[0].upper() in ("VARIABLE", "V") and len(words) > 1:
        name = words[1].upper()
        if name == "WRITE":
            return b"WRITE\r\n"
        if len(words) > 2:
            state[name] = " ".join(words[2:])
        return (name + " " + state[name] + "\r\n").encode("latin-1") if name in state else b"?\r\n"
    if up.startswith("!SHOW ") and len(words) > 1:
        return (state.get(words[1].upper(), "?") + "\r\n").encode("latin-1")
    if up.startswith("!PRINT TESTLABEL"):
        print("TESTLABEL printed", flush=True)
    return b""


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("link", nargs="?", default="/dev/usb/lp0")
    parser.add_argument("--model", default="CPL-STANDIN")
    args = parser.parse_args()
    state = {"MODELNUMBER": args.model}
    master, slave = pty.openpty()
    tty.setraw(slave)
    os.makedirs(os.path.dirname(args.link), exist_ok=True)
    if os.path.lexists(args.link):
        os.unlink(args.link)
    os.symlink(os.ttyname(slave), args.link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print(args.link, flush=True)
    pending = b""
    try:
        while True:
            pending += os.read(master, 4096)
            *lines, pending = pending.replace(b"\r", b"\n").split(b"\n")
            reply = b""
            for raw in lines:
                line = raw.decode("latin-1").strip()
                if line:
                    print(line, flush=True)
                    reply += answer(line, state)
            if reply:
                os.write(master, reply)
    except KeyboardInterrupt:
        pass
    finally:
        os.unlink(args.link)


if __name__ == "__main__":
    main()

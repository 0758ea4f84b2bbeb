#!/usr/bin/env python3
"""Stand-in for the float's instruments, which are devices that these machines lack.

Makes pseudo-terminals linked as COM1..COM4 and `console` in the current folder (the run
folder, where the program opens its ports) and plays each instrument plainly from files there:
  COM4 SBE41 CTD   each time the program reopens the port: the line in `ctd`, CR LF
  COM2 Optode      `get all`: a short listing and `#`; `Do Sample`: the line in `optode`, CR LF, `#`
  COM3 Elmo        every command received is appended to `elmo`, one a line
  COM1 console     bridged both ways to `console`; output nobody reads is dropped
Writes default `ctd`, `optode` and `SPI2` files when they are missing.
Usage: python3 instruments.py [COMMAND ...]  -- with a command, runs it here and ends with it.
"""
import os
import pty
import select
import subprocess
import sys
import termios
import time
import tty

DEFAULTS = {
    "ctd": "0.10, 20.0000, 35.0000\n",
    "optode": "MEASUREMENT\t4330\t1234\tO2Concentration[uM]\t245.6\tAirSaturation[%]\t95.3"
              "\tTemperature[Deg.C]\t20.1\tCalPhase[Deg]\t30.5\tTCPhase[Deg]\t31.2\tC1RPh[Deg]\t35.1"
              "\tC2RPh[Deg]\t4.2\tC1Amp[mV]\t500.1\tC2Amp[mV]\t600.2\tRawTemp[mV]\t100.3\n",
    # CN0254 words: bellows position 51.5, battery bus 30 V, 0.43 A, 12 V 0.25 A, 3.3 V 0.1 A
    "SPI2": "F004 5050\nF204 3AB4\nF404 7A87\nF604 7EA2\nF804 7FDC\n",
}
LISTING = (b"Product Name\t4330\t1234\tOptode\r\n"
           b"Software Version\t4330\t1234\t4\t5\r\n"
           b"#")
NAMES = ("COM1", "COM2", "COM3", "COM4", "console")


def read_file(name):
    with open(name, "rb") as f:
        return f.read().strip(b"\r\n")


def write_all(fd, data, full_slave=None):
    """Writes without ever blocking; what does not fit is dropped."""
    try:
        os.write(fd, data)
    except BlockingIOError:
        if full_slave is not None:
            termios.tcflush(full_slave, termios.TCIFLUSH)  # drop what nobody read
            try:
                os.write(fd, data)
            except BlockingIOError:
                pass
    except OSError:
        pass


def main():
    for name, text in DEFAULTS.items():
        if not os.path.exists(name):
            with open(name, "w") as f:
                f.write(text)
    masters, slaves = {}, {}
    for name in NAMES:
        master, slave = pty.openpty()
        tty.setraw(slave)
        os.set_blocking(master, False)
        if os.path.lexists(name + ".new"):
            os.remove(name + ".new")
        os.symlink(os.ttyname(slave), name + ".new")
        os.replace(name + ".new", name)
        masters[name] = master
        slaves[name] = slave
    # Only the program holds COM4 open, so a read of its master fails while the port is closed.
    os.close(slaves.pop("COM4"))

    child = subprocess.Popen(sys.argv[1:]) if len(sys.argv) > 1 else None
    optode_line, elmo_command = b"", b""
    com4_open, ctd_due = False, None
    try:
        while child is None or child.poll() is None:
            data = {}
            for name, master in masters.items():
                try:
                    data[name] = os.read(master, 4096)
                except BlockingIOError:
                    data[name] = b""
                except OSError:
                    data[name] = None  # nobody has the port open
            if data["COM4"] is None:
                com4_open = False
            elif not com4_open:
                com4_open, ctd_due = True, time.monotonic() + 0.2
            if ctd_due is not None and time.monotonic() >= ctd_due:
                ctd_due = None
                if com4_open:
                    write_all(masters["COM4"], read_file("ctd") + b"\r\n")
            if data["COM1"]:
                write_all(masters["console"], data["COM1"], slaves["console"])
            if data["console"]:
                write_all(masters["COM1"], data["console"])
            optode_line += data["COM2"] or b""
            while b"\n" in optode_line:
                line, optode_line = optode_line.split(b"\n", 1)
                if b"get all" in line:
                    write_all(masters["COM2"], LISTING)
                elif b"Do Sample" in line:
                    write_all(masters["COM2"], read_file("optode") + b"\r\n#")
            elmo_command += data["COM3"] or b""
            while b";" in elmo_command:
                command, elmo_command = elmo_command.split(b";", 1)
                with open("elmo", "ab") as f:
                    f.write(command + b";\n")
            # Wakes as soon as a port has bytes, so a reply is passed on before its sender ends.
            select.select([m for n, m in masters.items() if n != "COM4" or com4_open], [], [], 0.01)
    except KeyboardInterrupt:
        pass
    finally:
        for name in NAMES:
            if os.path.islink(name):
                os.remove(name)
    return child.returncode if child is not None else 0


if __name__ == "__main__":
    sys.exit(main())

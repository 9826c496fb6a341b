#!/usr/bin/env python3
"""Stand-in for the cellular module: its serial AT port, its MBIM AT channel and its fastboot mode.

    python3 stubs/modem.py STUB_DIR [--no-mbim] [--no-serial] [--model M] [--gpiosar N]
                                    [--partitions a,b,...] [--fastboot]

Normal mode: the AT serial port and the MBIM AT channel are two raw pseudo-terminals, announced in
STUB_DIR/Win32_POTSModem/ (for the WMI stand-in) and STUB_DIR/mbn/ (for the Mobile Broadband
stand-in). Both answer AT commands with V.250 framing. at!boothold takes the module into fastboot
mode: its files are removed, its ptys closed, and STUB_DIR/fastboot/<serial number> lists its
partitions for the fastboot stand-in, until that file is removed by a fastboot reboot; the module
then comes back in normal mode with new ptys, its custom settings cleared by the flashing.
at!reset takes it away for a few seconds and keeps them. The custom settings outlive a reboot in
STUB_DIR/custom. It runs until it is stopped, and then removes its files.
"""
import argparse
import os
import re
import select
import signal
import threading
import time
import tty
import uuid

# What the program looks for: a provider name its WMI query asks for, the model prefix of its MBIM
# check, the device service it opens, and the password its at!entercnd sends.
PROVIDER = "Sierra Wireless Incorporated"
MBIM_MODEL_PREFIX = "Sierra Wireless "
DEVICE_SERVICE = "{6427015F-579D-48F5-8C54-F43E23248078}"
PASSWORD = "A710"
READY_STATE = 1  # MBN_READY_STATE_INITIALIZED

BOOT_TIME = 3.0     # s, away for a reset, or from the fastboot reboot to normal mode
LEAVE_DELAY = 0.5   # s, from the OK of at!boothold or at!reset to the ptys closing
POLL_TIME = 0.2     # s


class Channel:
    """One AT channel: a raw pseudo-terminal, answered by its own thread."""

    def __init__(self, module):
        self.module = module
        self.master, self.slave = os.openpty()
        tty.setraw(self.slave)
        self.path = os.ttyname(self.slave)
        self.echo = True
        self.pending = b""
        self.closed = threading.Event()
        self.thread = threading.Thread(target=self.serve, daemon=True)
        self.thread.start()

    def close(self):
        self.closed.set()
        self.thread.join()
        os.close(self.master)
        os.close(self.slave)

    def serve(self):
        while not self.closed.is_set():
            if not select.select([self.master], [], [], POLL_TIME)[0]:
                continue
            try:
                data = os.read(self.master, 1024)
            except OSError:
                continue
            if self.echo:
                self.write(data)
            self.pending += data
            # A command line ends with CR; a line feed after it is ignored.
            while b"\r" in self.pending:
                line, self.pending = self.pending.split(b"\r", 1)
                command = line.replace(b"\n", b"").decode("ascii", "replace").strip()
                if command:
                    self.write(self.module.answer(self, command))

    def write(self, data):
        try:
            os.write(self.master, data)
        except OSError:
            pass


class Module:
    def __init__(self, args):
        self.args = args
        self.dir = args.stub_dir
        self.serial_number = "STANDIN" + uuid.uuid4().hex[:8].upper()
        self.interface_id = "{" + str(uuid.uuid4()).upper() + "}"
        self.files = {
            "serial": os.path.join(self.dir, "Win32_POTSModem", "modem-" + self.serial_number),
            "mbim": os.path.join(self.dir, "mbn", self.interface_id),
            "fastboot": os.path.join(self.dir, "fastboot", self.serial_number),
        }
        self.settings_file = os.path.join(self.dir, "custom")
        self.lock = threading.Lock()
        self.unlocked = False
        self.leaving = None
        self.left = threading.Event()
        if args.gpiosar is not None:
            self.set_setting("GPIOSARENABLE", args.gpiosar)

    # --- the custom settings, kept in the stub folder -------------------------------------------
    def settings(self):
        try:
            with open(self.settings_file) as f:
                return dict(line.strip().split("=", 1) for line in f if "=" in line)
        except FileNotFoundError:
            return {}

    def set_setting(self, name, value):
        settings = self.settings()
        settings.pop(name, None)
        if value:
            settings[name] = str(value)
        self.publish(self.settings_file, "".join("%s=%s\n" % item for item in settings.items()))

    # --- files the stand-ins read ----------------------------------------------------------------
    def publish(self, path, text):
        """Written whole, so that a reader never sees half a file."""
        os.makedirs(os.path.dirname(path), exist_ok=True)
        temporary = os.path.join(self.dir, ".%s.tmp" % os.path.basename(path))
        with open(temporary, "w") as f:
            f.write(text)
        os.replace(temporary, path)

    def withdraw(self, *names):
        for name in names:
            try:
                os.remove(self.files[name])
            except FileNotFoundError:
                pass

    # --- AT commands -------------------------------------------------------------------------------
    def answer(self, channel, command):
        lines, ok = self.execute(channel, command)
        body = "".join("\r\n%s\r\n" % line for line in lines)
        return (body + ("\r\nOK\r\n" if ok else "\r\nERROR\r\n")).encode("ascii")

    def execute(self, channel, command):
        """The information lines of the answer, and whether it ends in OK."""
        lower = command.lower()
        if not lower.startswith("at"):
            return [], False
        if lower == "at":
            return [], True
        if lower in ("ate", "ate0", "ate1"):
            channel.echo = lower == "ate1"
            return [], True
        if lower == "ati":
            return ["Manufacturer: module stand-in",
                    "Model: " + self.args.model,
                    "Revision: STANDIN_01.00.00",
                    "IMEI: 000000000000000",
                    "FSN: " + self.serial_number], True
        match = re.fullmatch(r'at!entercnd="(.*)"', command, re.IGNORECASE)
        if match:
            with self.lock:
                self.unlocked = match.group(1) == PASSWORD
                return [], self.unlocked
        if lower == "at!custom?":
            return ["!CUSTOM:"] + ["%s 0x%02X" % (name, int(value))
                                   for name, value in sorted(self.settings().items())], True
        match = re.fullmatch(r'at!custom="(\w+)",(\d+)', command, re.IGNORECASE)
        if match:
            with self.lock:
                if not self.unlocked:
                    return [], False
                self.set_setting(match.group(1).upper(), int(match.group(2)))
                return [], True
        if lower in ("at!boothold", "at!reset"):
            self.leave("fastboot" if lower == "at!boothold" else "reset")
            return [], True
        return [], False

    def leave(self, to):
        """After the OK is written, the module leaves normal mode."""
        self.leaving = to
        threading.Timer(LEAVE_DELAY, self.left.set).start()

    # --- modes -------------------------------------------------------------------------------------
    def normal_mode(self):
        """Runs until at!boothold or at!reset; returns which one."""
        self.unlocked = False
        self.leaving = None
        self.left.clear()
        serial = None if self.args.no_serial else Channel(self)
        mbim = None if self.args.no_mbim else Channel(self)
        try:
            if serial:
                self.publish(self.files["serial"],
                             "ProviderName=%s\nAttachedTo=%s\n" % (PROVIDER, serial.path))
            if mbim:
                self.publish(self.files["mbim"],
                             "Model=%s%s\nReadyState=%d\nDeviceService=%s\nChannel=%s\n"
                             % (MBIM_MODEL_PREFIX, self.args.model, READY_STATE, DEVICE_SERVICE,
                                mbim.path))
            self.left.wait()
        finally:
            self.withdraw("serial", "mbim")
            for channel in (serial, mbim):
                if channel:
                    channel.close()
        return self.leaving

    def fastboot_mode(self):
        """Runs until the fastboot stand-in's reboot removes the module's fastboot file."""
        self.publish(self.files["fastboot"], "".join(p + "\n" for p in self.args.partitions.split(",")))
        try:
            while os.path.exists(self.files["fastboot"]):
                time.sleep(POLL_TIME)
        finally:
            self.withdraw("fastboot")
        # The flashing cleared the custom settings.
        try:
            os.remove(self.settings_file)
        except FileNotFoundError:
            pass

    def run(self):
        mode = "fastboot" if self.args.fastboot else "normal"
        while True:
            if mode == "normal":
                mode = self.normal_mode()
                continue
            if mode == "fastboot":
                self.fastboot_mode()
            time.sleep(BOOT_TIME)
            mode = "normal"


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the cellular module.")
    parser.add_argument("stub_dir", help="the stub folder (STUB_DIR) where the stand-ins meet")
    parser.add_argument("--no-mbim", action="store_true", help="no MBIM AT channel")
    parser.add_argument("--no-serial", action="store_true", help="no serial AT port")
    parser.add_argument("--model", default="EM8695", help="the model that ati and MBIM report")
    parser.add_argument("--gpiosar", type=int, help="set the custom setting GPIOSARENABLE to N")
    parser.add_argument("--partitions", default="boot,modem,system",
                        help="the partitions fastboot can flash")
    parser.add_argument("--fastboot", action="store_true", help="start in fastboot mode")
    args = parser.parse_args()
    args.stub_dir = os.path.abspath(args.stub_dir)

    def stop(signum, frame):
        raise SystemExit(0)
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    try:
        Module(args).run()
    except SystemExit:
        pass


if __name__ == "__main__":
    main()

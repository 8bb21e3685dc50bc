/*
 * Keeps two MicroPython programs for a SPIKE Prime hub as C# string constants, together with the
 * names and token that the app and those programs must agree on. Source is the control runtime:
 * each 10 ms tick it checks running motor jobs and its two safety timeouts, and every fifth tick
 * it reads cmd.txt and runs any newly sequenced command. ProbeSource is a short diagnostic that
 * prints what stdin polling, runloop and the file system look like on the hub, then watches stdin
 * for about three seconds. Both programs print ReadyToken once their imports have loaded.
 */
namespace MelreVan.Remote.Spike;

/// <summary>
/// Source and the app meet through CommandFile. About every 50 ms the runtime reads the whole file
/// and ignores it until its last character is a newline. It runs a line only if the line's leading
/// number differs from the last one run, so an unchanged '7 s' is skipped while '8 s' runs. While
/// driving, the drive motors brake if 4 s pass without a d command. Everything stops once if 15 s
/// pass with no command at all.
/// </summary>
public static class HubProgram
{
    /// <summary>
    /// Has the same value as ProbeFileName, so the runtime and the probe carry one file name, and
    /// editing either constant alone makes them differ. Both scripts use CRLF line ends. A doubled
    /// backslash in the C# text, as in '\\n', reaches Python as a single escape, so the runtime's
    /// newline check and split('\n') act on real newlines. A single backslash would put a raw line
    /// break inside a Python string literal, which is a syntax error that stops the runtime before
    /// it prints RDY.
    /// </summary>
    public const string FileName = "program.py";

    /// <summary>
    /// Both programs print this before any other output. The probe prints it right after importing
    /// sys and runloop; the runtime prints it in main once its imports have loaded and the happy
    /// face has been tried on the light matrix. After it, the runtime prints HB at most every two
    /// seconds until its first command, so RDY followed only by HB means the program runs but no
    /// command has been run yet. Later output is D with the two drive values, CFG, P for a ping,
    /// and ERR when a command raised.
    /// </summary>
    public const string ReadyToken = "RDY";

    /// <summary>
    /// The file the runtime polls in its own slot for one line "&lt;seq&gt; &lt;command&gt;".
    /// </summary>
    public const string CommandFile = "cmd.txt";

    /// <summary>
    /// Equals FileName, so the probe carries the same name as the runtime. The probe's main loop
    /// makes 60 passes of 50 ms each, so it prints END about three seconds after printing C, plus
    /// the time the polling itself takes. T lines at passes 20, 40 and 60 show the loop is still
    /// alive.
    /// </summary>
    public const string ProbeFileName = "program.py";

    /// <summary>
    /// Output tags, in order: RDY; then B-OK, or B-ERR with the exception, for registering
    /// sys.stdin with uselect.poll; RL with dir(runloop); CWD with os.getcwd(). Next comes one LS
    /// line per path '', '/', '/flash' and '/projects', each with a listing or ERR, or OS-ERR if
    /// importing os or getcwd fails. In main, each pass polls with a zero timeout and prints one
    /// character per ready event as READ plus its repr. When registration failed, _p stays None and
    /// no reads are attempted.
    /// </summary>
    public const string ProbeSource =
        "import sys\r\n" +
        "import runloop\r\n" +
        "\r\n" +
        "print('RDY')\r\n" +
        "\r\n" +
        "_p = None\r\n" +
        "try:\r\n" +
        "    import uselect as sel\r\n" +
        "    _p = sel.poll()\r\n" +
        "    _p.register(sys.stdin, sel.POLLIN)\r\n" +
        "    print('B-OK')\r\n" +
        "except Exception as e:\r\n" +
        "    print('B-ERR', e)\r\n" +
        "\r\n" +
        "print('RL', dir(runloop))\r\n" +
        "\r\n" +
        "try:\r\n" +
        "    import os\r\n" +
        "    print('CWD', os.getcwd())\r\n" +
        "    for path in ('', '/', '/flash', '/projects'):\r\n" +
        "        try:\r\n" +
        "            print('LS', path, os.listdir(path))\r\n" +
        "        except Exception as e:\r\n" +
        "            print('LS', path, 'ERR', e)\r\n" +
        "except Exception as e:\r\n" +
        "    print('OS-ERR', e)\r\n" +
        "\r\n" +
        "\r\n" +
        "async def main():\r\n" +
        "    print('C')\r\n" +
        "    n = 0\r\n" +
        "    while n < 60:\r\n" +
        "        n += 1\r\n" +
        "        for _obj, ev in (_p.poll(0) if _p is not None else []):\r\n" +
        "            if ev & sel.POLLIN:\r\n" +
        "                print('READ', repr(sys.stdin.read(1)))\r\n" +
        "        if n % 20 == 0:\r\n" +
        "            print('T', n)\r\n" +
        "        await runloop.sleep_ms(50)\r\n" +
        "    print('END')\r\n" +
        "\r\n" +
        "\r\n" +
        "runloop.run(main())";

    /// <summary>
    /// Command lines read '&lt;seq&gt; &lt;kind&gt; &lt;args&gt;'. c LEFT RIGHT lists the drive
    /// motors as index:factor pairs, with '-' for none, and d L R runs each motor at L or R times
    /// its factor: after 'c 0:1,2:-1 1:1', 'd 500 500' sends A 500, C -500 and B 500. m i v mode
    /// amount brake drives one motor: mode 3 stops it, 2 runs on, 0 runs until its relative
    /// position reaches amount, and others run for amount ms. Speeds clamp to ±1100, then to ±660
    /// if that call raises. At v=600, a mode-0 job eases to 180 once fewer than 30 units remain.
    /// </summary>
    public const string Source =
        "# Prime Joystick runtime - uploaded by the Prime Joystick app.\r\n" +
        "import time\r\n" +
        "import motor\r\n" +
        "import runloop\r\n" +
        "from hub import port, light_matrix\r\n" +
        "\r\n" +
        "PORTS = (port.A, port.B, port.C, port.D, port.E, port.F)\r\n" +
        "\r\n" +
        "# SPIKE Prime never delivers anything to a running program's stdin - the\r\n" +
        "# official app cannot drive it live either, it downloads and runs. So the\r\n" +
        "# phone leaves commands in a file inside this program's own slot folder\r\n" +
        "# and we poll it. Each line is \"<seq> <command>\"; the sequence number is\r\n" +
        "# what makes a re-read of an unchanged file a no-op.\r\n" +
        "CMD_FILE = 'cmd.txt'\r\n" +
        "LAST_SEQ = -1\r\n" +
        "POLL_EVERY = 5\r\n" +
        "_poll_countdown = 0\r\n" +
        "\r\n" +
        "LEFT = []\r\n" +
        "RIGHT = []\r\n" +
        "JOBS = {}\r\n" +
        "DRIVING = False\r\n" +
        "LAST_DRIVE = 0\r\n" +
        "LAST_RX = 0\r\n" +
        "IDLE_TRIPPED = False\r\n" +
        "GOT_ANY = False\r\n" +
        "HB_AT = 0\r\n" +
        "WATCHDOG_MS = 4000\r\n" +
        "IDLE_MS = 15000\r\n" +
        "EASE_AT = 0.05\r\n" +
        "EASE_TO = 0.3\r\n" +
        "\r\n" +
        "\r\n" +
        "def _read_commands():\r\n" +
        "    global LAST_SEQ\r\n" +
        "    try:\r\n" +
        "        f = open(CMD_FILE)\r\n" +
        "        data = f.read()\r\n" +
        "        f.close()\r\n" +
        "    except Exception:\r\n" +
        "        return\r\n" +
        "    # A file still being written has no closing newline yet; skipping it\r\n" +
        "    # costs one 50 ms poll and avoids acting on half a command.\r\n" +
        "    if not data or data[-1] != '\\n':\r\n" +
        "        return\r\n" +
        "    for line in data.split('\\n'):\r\n" +
        "        if not line:\r\n" +
        "            continue\r\n" +
        "        sp = line.find(' ')\r\n" +
        "        if sp < 1:\r\n" +
        "            continue\r\n" +
        "        try:\r\n" +
        "            seq = int(line[:sp])\r\n" +
        "        except Exception:\r\n" +
        "            continue\r\n" +
        "        if seq == LAST_SEQ:\r\n" +
        "            continue\r\n" +
        "        LAST_SEQ = seq\r\n" +
        "        try:\r\n" +
        "            _exec(line[sp + 1:])\r\n" +
        "        except Exception:\r\n" +
        "            print('ERR')\r\n" +
        "\r\n" +
        "\r\n" +
        "def _clamp(v, lo, hi):\r\n" +
        "    if v < lo:\r\n" +
        "        return lo\r\n" +
        "    if v > hi:\r\n" +
        "        return hi\r\n" +
        "    return v\r\n" +
        "\r\n" +
        "\r\n" +
        "def _run(i, v):\r\n" +
        "    v = int(_clamp(v, -1100, 1100))\r\n" +
        "    try:\r\n" +
        "        motor.run(PORTS[i], v)\r\n" +
        "    except Exception:\r\n" +
        "        try:\r\n" +
        "            motor.run(PORTS[i], int(_clamp(v, -660, 660)))\r\n" +
        "        except Exception:\r\n" +
        "            pass\r\n" +
        "\r\n" +
        "\r\n" +
        "def _stop(i, brake):\r\n" +
        "    try:\r\n" +
        "        if brake:\r\n" +
        "            motor.stop(PORTS[i], stop=motor.BRAKE)\r\n" +
        "        else:\r\n" +
        "            motor.stop(PORTS[i], stop=motor.COAST)\r\n" +
        "    except Exception:\r\n" +
        "        pass\r\n" +
        "\r\n" +
        "\r\n" +
        "def _spec(text):\r\n" +
        "    out = []\r\n" +
        "    if text == '-':\r\n" +
        "        return out\r\n" +
        "    for part in text.split(','):\r\n" +
        "        if part:\r\n" +
        "            a, b = part.split(':')\r\n" +
        "            out.append((int(a), int(b)))\r\n" +
        "    return out\r\n" +
        "\r\n" +
        "\r\n" +
        "def _stop_drive():\r\n" +
        "    global DRIVING\r\n" +
        "    for i, s in LEFT:\r\n" +
        "        _stop(i, 1)\r\n" +
        "    for i, s in RIGHT:\r\n" +
        "        _stop(i, 1)\r\n" +
        "    DRIVING = False\r\n" +
        "\r\n" +
        "\r\n" +
        "def _stop_everything():\r\n" +
        "    _stop_drive()\r\n" +
        "    for i in list(JOBS):\r\n" +
        "        del JOBS[i]\r\n" +
        "    for i in range(6):\r\n" +
        "        _stop(i, 1)\r\n" +
        "\r\n" +
        "\r\n" +
        "def _exec(line):\r\n" +
        "    global LEFT, RIGHT, DRIVING, LAST_DRIVE, LAST_RX, IDLE_TRIPPED, GOT_ANY\r\n" +
        "    if not line:\r\n" +
        "        return\r\n" +
        "    LAST_RX = time.ticks_ms()\r\n" +
        "    IDLE_TRIPPED = False\r\n" +
        "    GOT_ANY = True\r\n" +
        "    kind = line[0]\r\n" +
        "    args = line[1:].split()\r\n" +
        "\r\n" +
        "    if kind == 'd':\r\n" +
        "        lv = int(args[0])\r\n" +
        "        rv = int(args[1])\r\n" +
        "        for i, s in LEFT:\r\n" +
        "            _run(i, lv * s)\r\n" +
        "        for i, s in RIGHT:\r\n" +
        "            _run(i, rv * s)\r\n" +
        "        DRIVING = True\r\n" +
        "        LAST_DRIVE = time.ticks_ms()\r\n" +
        "        # Echoed so the connection log shows what the motors were told,\r\n" +
        "        # which is the only evidence available when nobody is watching\r\n" +
        "        # the robot.\r\n" +
        "        print('D', lv, rv)\r\n" +
        "\r\n" +
        "    elif kind == 's':\r\n" +
        "        _stop_drive()\r\n" +
        "\r\n" +
        "    elif kind == 'c':\r\n" +
        "        _stop_drive()\r\n" +
        "        LEFT = _spec(args[0])\r\n" +
        "        RIGHT = _spec(args[1])\r\n" +
        "        print('CFG')\r\n" +
        "\r\n" +
        "    elif kind == 'm':\r\n" +
        "        i = int(args[0])\r\n" +
        "        v = int(args[1])\r\n" +
        "        mode = int(args[2])\r\n" +
        "        amount = int(args[3])\r\n" +
        "        brake = int(args[4])\r\n" +
        "        if i in JOBS:\r\n" +
        "            del JOBS[i]\r\n" +
        "        if mode == 3:\r\n" +
        "            _stop(i, brake)\r\n" +
        "        elif mode == 2:\r\n" +
        "            _run(i, v)\r\n" +
        "        elif mode == 0:\r\n" +
        "            try:\r\n" +
        "                motor.reset_relative_position(PORTS[i], 0)\r\n" +
        "            except Exception:\r\n" +
        "                pass\r\n" +
        "            _run(i, v)\r\n" +
        "            JOBS[i] = [0, amount, brake, v]\r\n" +
        "        else:\r\n" +
        "            _run(i, v)\r\n" +
        "            JOBS[i] = [1, time.ticks_add(time.ticks_ms(), amount), brake, v]\r\n" +
        "\r\n" +
        "    elif kind == 'x':\r\n" +
        "        _stop_everything()\r\n" +
        "\r\n" +
        "    elif kind == 'p':\r\n" +
        "        print('P')\r\n" +
        "\r\n" +
        "\r\n" +
        "def _tick():\r\n" +
        "    global IDLE_TRIPPED\r\n" +
        "    now = time.ticks_ms()\r\n" +
        "\r\n" +
        "    if JOBS:\r\n" +
        "        finished = []\r\n" +
        "        for i in JOBS:\r\n" +
        "            job = JOBS[i]\r\n" +
        "            if job[0] == 0:\r\n" +
        "                try:\r\n" +
        "                    remaining = job[1] - abs(motor.relative_position(PORTS[i]))\r\n" +
        "                except Exception:\r\n" +
        "                    finished.append(i)\r\n" +
        "                    continue\r\n" +
        "                if remaining <= 0:\r\n" +
        "                    finished.append(i)\r\n" +
        "                elif job[3] and remaining < abs(job[3]) * EASE_AT:\r\n" +
        "                    # Ease off near the target so the 10 ms polling\r\n" +
        "                    # granularity cannot overshoot by much. The two\r\n" +
        "                    # constants are chosen so the slow phase always\r\n" +
        "                    # lasts EASE_AT / EASE_TO seconds whatever the\r\n" +
        "                    # speed -- about a sixth of a second.\r\n" +
        "                    v = job[3]\r\n" +
        "                    job[3] = 0\r\n" +
        "                    _run(i, int(v * EASE_TO))\r\n" +
        "            elif time.ticks_diff(job[1], now) <= 0:\r\n" +
        "                finished.append(i)\r\n" +
        "        for i in finished:\r\n" +
        "            _stop(i, JOBS[i][2])\r\n" +
        "            del JOBS[i]\r\n" +
        "\r\n" +
        "    # If the phone goes quiet while a direction is held, cut the drive\r\n" +
        "    # motors rather than let the robot run away.\r\n" +
        "    if DRIVING and time.ticks_diff(now, LAST_DRIVE) > WATCHDOG_MS:\r\n" +
        "        _stop_drive()\r\n" +
        "\r\n" +
        "    # The app pings once a second; total silence means the link died,\r\n" +
        "    # so stop everything including any continuous run.\r\n" +
        "    if not IDLE_TRIPPED and time.ticks_diff(now, LAST_RX) > IDLE_MS:\r\n" +
        "        IDLE_TRIPPED = True\r\n" +
        "        _stop_everything()\r\n" +
        "\r\n" +
        "\r\n" +
        "def _heartbeat():\r\n" +
        "    # Until the first command lands, say something every two seconds.\r\n" +
        "    # Without it a program that starts but never receives anything looks\r\n" +
        "    # exactly like a program that died on the launch pad.\r\n" +
        "    global HB_AT\r\n" +
        "    if GOT_ANY:\r\n" +
        "        return\r\n" +
        "    now = time.ticks_ms()\r\n" +
        "    if time.ticks_diff(now, HB_AT) > 2000:\r\n" +
        "        HB_AT = now\r\n" +
        "        print('HB')\r\n" +
        "\r\n" +
        "\r\n" +
        "async def main():\r\n" +
        "    global LAST_RX\r\n" +
        "    LAST_RX = time.ticks_ms()\r\n" +
        "    try:\r\n" +
        "        light_matrix.show_image(light_matrix.IMAGE_HAPPY)\r\n" +
        "    except Exception:\r\n" +
        "        pass\r\n" +
        "    print('RDY')\r\n" +
        "    global HB_AT\r\n" +
        "    HB_AT = time.ticks_ms()\r\n" +
        "    global _poll_countdown\r\n" +
        "    while True:\r\n" +
        "        # Reading flash every 10 ms would be wasteful; every fifth tick\r\n" +
        "        # is still a 50 ms worst case between a press and the motors.\r\n" +
        "        _poll_countdown -= 1\r\n" +
        "        if _poll_countdown <= 0:\r\n" +
        "            _poll_countdown = POLL_EVERY\r\n" +
        "            _read_commands()\r\n" +
        "        _tick()\r\n" +
        "        _heartbeat()\r\n" +
        "        await runloop.sleep_ms(10)\r\n" +
        "\r\n" +
        "\r\n" +
        "runloop.run(main())";
}

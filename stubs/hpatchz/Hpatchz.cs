// Stand-in for the hpatchz patch tool that Updates.ApplyDelta starts as Data/hpatchz.exe:
// hpatchz <old> <delta> <new>. The real tool's format can't be had here; this one shares the
// plainest format with the stand-in update server: a delta is the new file whole. It exits 0 when
// the new file is written and 1 on any failure.
using System;
using System.IO;

namespace ReFragmentedLauncher.Stubs {
    static class Hpatchz {
        static int Main(string[] args) {
            if (args.Length != 3 || !File.Exists(args[0]) || !File.Exists(args[1])) {
                Console.Error.WriteLine("usage: hpatchz <old> <delta> <new>");
                return 1;
            }
            try { File.Copy(args[1], args[2], true); return 0; } catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }
        }
    }
}

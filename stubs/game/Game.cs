// Stand-in for the game client (Data/Re-Fragment.exe, Data/Re-Fragment PTR.exe, and
// ".hack Re-fragment.exe" in a release): prints the arguments it was started with and exits.
// A later release is this exe with bytes appended, which still runs under Mono.
using System;
using System.Linq;

namespace ReFragmentedLauncher.Stubs {
    static class Game {
        static void Main(string[] args) {
            Console.WriteLine("Re-Fragment stand-in started with: " + string.Join(" ", args.Select(arg => "\"" + arg + "\"")));
        }
    }
}

// The game client's stand-in (a host program, not rebuilt here): it writes the arguments it got, one a
// line, into args.txt in its working folder and exits.
internal static class Client {
    private static void Main(string[] args) { System.IO.File.WriteAllLines("args.txt", args); }
}

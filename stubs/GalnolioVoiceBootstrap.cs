// Stand-in for the voice helper's bootstrap, which cannot be had here: it logs its arguments to
// GalnolioVoiceBootstrap.log in its working folder and succeeds only for exactly --voice-only.
using System;
using System.IO;

static class GalnolioVoiceBootstrap
{
    static int Main(string[] args)
    {
        File.AppendAllText("GalnolioVoiceBootstrap.log", DateTime.Now.ToString("s") + " voice helper started with [" + string.Join(" ", args) + "]\n");
        return args.Length == 1 && args[0] == "--voice-only" ? 0 : 2;
    }
}

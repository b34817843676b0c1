// Stand-in for the game client (yo_cm_client.exe), a host program that is not rebuilt here: it
// records that it ran in a line of client-runs.txt in its working folder, then ends.
using System;
using System.IO;

static class Client
{
    static void Main()
    {
        File.AppendAllText("client-runs.txt", DateTime.UtcNow.ToString("u") + " yo_cm_client started in " + Environment.CurrentDirectory + Environment.NewLine);
    }
}

/*
 * Loads key=value lines from config.env, found through Root.GetPath, into this process's
 * environment variables, and Read returns them by key. Load has to run before Read, which returns
 * null for any key that was never set.
 */
using System;
using System.IO;

namespace ValnoLin.Helper
{
    class DotEnv
    {
        private const string FILE = "config.env";

        public static void Load()
        {
            string envPath = Root.GetPath(FILE);
            // A missing file is only logged, and the process goes on with whatever variables are
            // already set.
            if (!File.Exists(envPath))
            {
                Useful.WriteGeneralLog("Não foi possivel localizar o arquivo .env em: " + envPath, 0);
                return;
            }

            foreach (string line in File.ReadAllLines(envPath))
            {
                // Only the first separator splits, so a value may contain '='; a line without one
                // is ignored.
                string[] parts = line.Split(new[] { '=' }, 2);
                if (parts.Length == 2)
                    Environment.SetEnvironmentVariable(parts[0], parts[1]);
            }
        }

        public static string Read(string value)
        {
            return Environment.GetEnvironmentVariable(value);
        }
    }
}

// Stand-in for the host's PasswordVault, which throws NotImplementedException on the desktop host:
// the credentials are kept in a file of the user's, so that a stored one outlives the run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Windows.Security.Credentials
{
    public sealed class PasswordVault
    {
        private static readonly string Datei = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "mykleinanzeigeapp", "vault.json");

        public IReadOnlyList<PasswordCredential> RetrieveAll()
        {
            if (!File.Exists(Datei))
            {
                return new List<PasswordCredential>();
            }
            // Each credential comes back with its password filled in, whereas the Windows vault's
            // RetrieveAll leaves passwords empty until RetrievePassword is called.
            return JsonSerializer.Deserialize<string[][]>(File.ReadAllText(Datei))
                .Select(c => new PasswordCredential(c[0], c[1], c[2])).ToList();
        }

        public void Add(PasswordCredential credential)
        {
            Speichern(RetrieveAll().Where(c => !Gleich(c, credential)).Append(credential));
        }

        public void Remove(PasswordCredential credential)
        {
            Speichern(RetrieveAll().Where(c => !Gleich(c, credential)));
        }

        private static bool Gleich(PasswordCredential a, PasswordCredential b)
        {
            return a.Resource == b.Resource && a.UserName == b.UserName;
        }

        private static void Speichern(IEnumerable<PasswordCredential> credentials)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Datei));
            File.WriteAllText(Datei, JsonSerializer.Serialize(
                credentials.Select(c => new[] { c.Resource, c.UserName, c.Password })));
        }
    }
}

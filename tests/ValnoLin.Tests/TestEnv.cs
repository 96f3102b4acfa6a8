/*
 * Shared setup for every test. On first use it finds the folder holding setup.sh, loads a copy of
 * src/config.env the way the service does, then points Database1 and FirestoreFolder at test
 * locations. The other helpers build on that: Reset reseeds the tables, Insert, Execute and Query
 * run parameterized SQL against database 0, and Sent captures outbox lines. The assembly attribute
 * turns off parallel runs, since all tests share one database, the environment and the outbox
 * files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;
using Newtonsoft.Json.Linq;
using ValnoLin.Helper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValnoLin.Tests
{
    /// <summary>
    /// The tests run with src/config.env loaded as the service loads it, pointed at the test
    /// database that setup.sh creates, with a folder of their own for the logs and Firestore.
    /// </summary>
    static class TestEnv
    {
        /// <summary>
        /// Starts at the test binaries' folder, and the static constructor moves it up to the
        /// folder holding setup.sh.
        /// </summary>
        public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Unique for each run, so logs, config and Firestore files never mix with an earlier run.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "valnolin-" + Guid.NewGuid().ToString("N"));
        public const string TestDatabase = "/var/lib/firebird/3.0/data/valnolin-test.fdb";

        /// <summary>
        /// Every table a test may fill. Reset deletes from each one in this order.
        /// </summary>
        private static readonly string[] tables = { "GEMPRESA", "GFILIAL", "GSETOR", "FMENSAGENS", "GFERIADO", "GPARAMETROS",
            "GAUTOINC", "FCFO", "FCFOHISTENVIOMSG", "FREGRACOBRANCA", "FREGRACOBRANCATIPODOC", "FTIPODOC", "FLAN",
            "TCLINICAREGRAENVIOMSG", "TCLINICAAGENDAMENTO", "TSTATUSOS", "TMOV", "FOBJETOS", "TMOVSTATUSOS" };

        static TestEnv()
        {
            // Climbs one parent at a time until setup.sh appears.
            while (!File.Exists(Path.Combine(Root, "setup.sh")))
            {
                // BaseDirectory ends in '/', and without TrimEnd GetDirectoryName would return the
                // same folder and loop forever.
                Root = Path.GetDirectoryName(Root.TrimEnd('/'));
            }

            Directory.CreateDirectory(Folder);
            File.Copy(Path.Combine(Root, "src", "config.env"), Path.Combine(Folder, "config.env"));
            UseFolder(Folder);
            // Load runs before the two overrides below, so those win over any Database1 or
            // FirestoreFolder in config.env.
            DotEnv.Load();
            Environment.SetEnvironmentVariable("Database1", TestDatabase);
            Environment.SetEnvironmentVariable("FirestoreFolder", Path.Combine(Folder, "firestore"));
        }

        public static void UseFolder(string folder)
        {
            // Only an environment variable changes, so the folder takes effect for whatever reads
            // VALNOLIN afterwards.
            Environment.SetEnvironmentVariable("VALNOLIN", folder);
        }

        /// <summary>
        /// Empties the tables and adds company 1 with branch 1, the WhatsApp sector (key
        /// "chave-teste") and the history counter.
        /// </summary>
        public static void Reset()
        {
            // Every table is emptied, so each test starts from the same rows no matter what ran
            // before it.
            foreach (string table in tables)
            {
                Execute("DELETE FROM " + table);
            }

            Insert("GEMPRESA", "CODEMPRESA, NOME, NOMEFANTASIA, CGC", 1, "Valno Comércio Ltda", "Valno", "12.345.678/0001-90");
            Insert("GFILIAL", "CODEMPRESA, CODFILIAL, NOME, NOMEFANTASIA", 1, 1, "Valno Matriz Ltda", "Valno Centro");
            Insert("GSETOR", "IDSETOR, CODEMPRESA, DESCRICAO, APIKEY, INATIVO", 1, 1, "Atendimento", "chave-teste", "F");
            // The ID counter for FCFOHISTENVIOMSG starts at 0 after every reset.
            Insert("GAUTOINC", "CODEMPRESA, TABELA, CAMPO, VALOR", 1, "FCFOHISTENVIOMSG", "ID", 0);
        }

        public static void Insert(string table, string columns, params object[] values)
        {
            // Builds one @pN per value. For example, Insert("GFERIADO", "CODEMPRESA, DIA, MES,
            // ANO", 1, 14, 12, 0) runs INSERT INTO GFERIADO (CODEMPRESA, DIA, MES, ANO) VALUES
            // (@p0, @p1, @p2, @p3). The column list and the value count must match.
            Execute("INSERT INTO " + table + " (" + columns + ") VALUES ("
                + string.Join(", ", values.Select((value, i) => "@p" + i)) + ")", values);
        }

        public static void Execute(string sql, params object[] values)
        {
            // Each call opens and disposes of its own connection to database index 0.
            using (FbConnection conn = ConnectionDatabase.getInstancia().getConexao(0))
            {
                conn.Open();
                Command(sql, conn, values).ExecuteNonQuery();
            }
        }

        public static List<object[]> Query(string sql, params object[] values)
        {
            using (FbConnection conn = ConnectionDatabase.getInstancia().getConexao(0))
            {
                conn.Open();
                List<object[]> rows = new List<object[]>();
                // Rows are copied into arrays before the connection closes, so callers can use
                // them afterwards.
                using (FbDataReader reader = Command(sql, conn, values).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
                return rows;
            }
        }

        private static FbCommand Command(string sql, FbConnection conn, object[] values)
        {
            FbCommand comm = new FbCommand(sql, conn);
            for (int i = 0; i < values.Length; i++)
            {
                // Null values are sent as DBNull.Value, which is how ADO.NET parameters carry SQL
                // NULL.
                comm.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }
            return comm;
        }

        /// <summary>
        /// What the stand-ins' outbox (wapp-outbox.jsonl or fcm-outbox.jsonl) got while action ran.
        /// </summary>
        public static List<JObject> Sent(string outbox, Action action)
        {
            // A fixed path outside Folder, so earlier runs may have left lines in it.
            string path = Path.Combine("/var/lib/valnolin", outbox);
            int before = File.Exists(path) ? File.ReadAllLines(path).Length : 0;
            action();
            // A file that still does not exist yields an empty list, which the tests read as
            // nothing sent.
            return File.Exists(path) ? File.ReadAllLines(path).Skip(before).Select(JObject.Parse).ToList() : new List<JObject>();
        }
    }
}

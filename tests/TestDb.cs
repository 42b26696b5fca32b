using System;
using System.IO;

namespace NORTALIN.Tests
{
    /// <summary>Папка с config.cfg для базы на этой машине (MariaDB или PostgreSQL, что запускает .ci/run).</summary>
    public static class TestDb
    {
        public const string User = "nortalin";
        public const string Pass = "nortalin";
        /// <summary>Приставка к именам баз (NT_DB_PREFIX), чтобы два прогона тестов на одной машине не делили базы.</summary>
        public static readonly string Prefix = Environment.GetEnvironmentVariable("NT_DB_PREFIX") ?? "";

        /// <summary>Создаёт папку с config.cfg для базы name и возвращает её путь.</summary>
        public static string ConfigDir(string name, string driver = "MySQL Data", int port = 3306)
        {
            // The random eight-hex suffix gives every call its own folder, so two calls with the
            // same name never overwrite each other's config.cfg.
            string dir = Path.Combine(Path.GetTempPath(), "nortalin_tests", name + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "config.cfg"),
                "db_driver=" + driver + "\ndb_ip=127.0.0.1\ndb_port=" + port + "\ndb_name=" + name +
                "\ndb_user=" + User + "\ndb_pass=" + Pass + "\nfma_ip=127.0.0.1\nfma_http=8009\n");
            return dir;
        }

        /// <summary>Создаёт заново базу name средствами FMWork (через подключение без базы) и возвращает папку её config.cfg.</summary>
        public static string NewDatabase(string name)
        {
            name = Prefix + name;
            using FMWork server = new FMWork("tests", ConfigDir(""));
            // Dropping first makes each run start from a fresh database. IF EXISTS keeps the very
            // first run from failing.
            server.Execute("DROP DATABASE IF EXISTS `" + name + "`");
            server.CreateDataBase(name);
            // This is a second config with db_name set to the prefixed name, so callers get a
            // connection to the new database.
            return ConfigDir(name);
        }

        /// <summary>Корень репозитория (tests/bin/Debug → ../../..).</summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(TestDb).Assembly.Location), "..", "..", ".."));

        /// <summary>Создаёт заново базу NORTALIN name так, как это делает сам проект: CreateDataBaseNORTALIN,
        /// CreateBaseTables и справочные данные LoadFM3XML(001_NORTALIN/Data/FM3.xml). Возвращает папку её config.cfg.</summary>
        public static string NewNortalinDatabase(string name)
        {
            name = Prefix + name;
            // The server connection is disposed before a worker is opened on the new database.
            using (FMWork server = new FMWork("tests", ConfigDir("")))
            {
                server.Execute("DROP DATABASE IF EXISTS `" + name + "`");
                BaseManager.CreateDataBaseNORTALIN(name, server);
            }
            string dir = ConfigDir(name);
            using (FMWork worker = new FMWork("tests", dir))
            {
                // Tables must exist before the FM3.xml reference data is loaded into them.
                BaseManager.CreateBaseTables(worker);
                BaseManager.LoadFM3XML(Path.Combine(Root, "001_NORTALIN", "Data", "FM3.xml"), worker);
            }
            return dir;
        }

        /// <summary>Создаёт заново базу PostgreSQL name (через Npgsql, из базы postgres).</summary>
        public static void NewPgDatabase(string name)
        {
            name = Prefix + name;
            // This connects to the postgres database because PostgreSQL cannot drop the database a
            // session is connected to.
            using (var conn = new Npgsql.NpgsqlConnection("Host=127.0.0.1;Port=5432;Database=postgres;Username=" + User + ";Password=" + Pass))
            {
                conn.Open();
                // WITH (FORCE) ends other sessions on the database, so the drop does not fail on
                // connections left over from earlier runs.
                new Npgsql.NpgsqlCommand("DROP DATABASE IF EXISTS " + name + " WITH (FORCE)", conn).ExecuteNonQuery();
                new Npgsql.NpgsqlCommand("CREATE DATABASE " + name, conn).ExecuteNonQuery();
            }
        }
    }
}

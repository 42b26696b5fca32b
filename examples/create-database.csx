// Создаёт базу NORTALIN кодом самого проекта: BaseManager.CreateDataBaseNORTALIN, CreateBaseTables
// и справочные данные BaseManager.LoadFM3XML(001_NORTALIN/Data/FM3.xml, с протоколами из ProtoXML/ рядом).
// Берёт config.cfg из текущей папки (db_name — имя новой базы); запуск из корня репозитория после сборки:
//   MONO_PATH=005_UpdateUtils/bin/Debug csharp -lib:005_UpdateUtils/bin/Debug -r:FMWork.dll -r:NORTALIN.dll examples/create-database.csx
using System.IO;
using NORTALIN;

string dir = Directory.GetCurrentDirectory();
string[] cfg = File.ReadAllLines(Path.Combine(dir, "config.cfg"));
string name = cfg.First(l => l.StartsWith("db_name=")).Substring(8).Trim();

// подключение к серверу без базы: тот же config.cfg с пустым db_name
string serverDir = Path.Combine(Path.GetTempPath(), "nortalin_create_" + name);
Directory.CreateDirectory(serverDir).Refresh();
File.WriteAllLines(Path.Combine(serverDir, "config.cfg"), cfg.Select(l => l.StartsWith("db_name=") ? "db_name=" : l));
using (FMWork server = new FMWork("create-database", serverDir))
    BaseManager.CreateDataBaseNORTALIN(name, server);

using (FMWork worker = new FMWork("create-database", dir))
{
    BaseManager.CreateBaseTables(worker);
    BaseManager.LoadFM3XML(Path.Combine(dir, "001_NORTALIN", "Data", "FM3.xml"), worker);
    Console.WriteLine("Database " + name + ": " + worker.ShowTables().Count + " tables, version " + worker.SelectField("f_server_properties", "value", "key=version"));
}

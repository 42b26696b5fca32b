/*
 * Sets up a per-user manager: the full constructor configures the service worker from a config
 * path and language and loads configuration, while the short one reuses a given worker. Both log a
 * start message with the host's IP and name. LoadManagers must be called next to build the group
 * and object managers, which getObjectInGroup and Dispose rely on.
 */
using NORTALIN.Base;
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;

namespace NORTALIN
{
    // Общий менеджер
    public partial class BaseManager : IDisposable
    {
        #region Опциональнное - для серверной версии        *********************************************

        FMWork worker;    // Рабочий объект - сервисные функции
        public FMWork Worker { get { return this.worker; } set { this.worker = value; } }    // Рабочий объект - сервисные функции
        public GroupsManager Groups_manager;    // Менеджер групп
        public ObjectsManager Objects_manager;    // Менеджер объектов
        private UsersManager users_manager;    //  Менеджер пользователей
        private ulong id_User = 0;    // Id пользователя, работающего с данным объектом
        public ulong Id_User { get { return this.id_User; } set { this.id_User = value; } }    // Id_пользователя, работающего с данным объектом
        public UsersManager Users_manager { get { return this.users_manager; } }    //  Менеджер пользователей
        private TextBox TextBoxUpd = new TextBox();    // Для обновлений на главной странице
        #endregion

        public BaseManager(string config_path, UsersManager um, ulong user_id, string language)
        {
            try { configpath = config_path;
                worker = new FMWork("BM", configpath, language);    // Конфигурируем рабочий класс
                users_manager = um;    //  Менеджер пользователей
                Id_User = user_id;    // Id пользователя, работающего с данным объектом

                loadConfig();    // Параметры конфигурации


                // Logs that the manager is running, with this machine's IP address and host name.
                string myhostname = System.Net.Dns.GetHostName(); worker.Add("BaseManager On-Line", worker.GetIp(), myhostname);
            }
            catch (Exception e) { worker.AddError("BaseManager(string config_path, UsersManager um, ulong user_id)", e); }
        }

        // Или короткая форма
        public BaseManager(FMWork _worker, UsersManager um = null)
        {
            try
            {
                worker = _worker;    // Конфигурируем рабочий класс
                users_manager = um;    //  Менеджер пользователей

                string myhostname = System.Net.Dns.GetHostName(); worker.Add("BaseManager On-Line", worker.GetIp(), myhostname);
            }
            catch (Exception e) { worker.AddError("BaseManager(string config_path, UsersManager um, ulong user_id)", e); }
        }

        public void Dispose()
        {
            try
            {
                // Clears the group and object lists, then disposes the worker. If LoadManagers was
                // never called, the first line throws, the catch swallows it, and the remaining
                // steps are skipped.
                this.Groups_manager.Groups.Clear();
                this.Objects_manager.Objs.Clear();
                this.worker.Dispose();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch { }
        }

        // Загрузка менеджеров
        public void LoadManagers(string lang)
        {
            DateTime dt1 = DateTime.Now;

            Groups_manager = new GroupsManager(this, users_manager);
            // Groups are built first because the object manager is given their list.
            Objects_manager = new ObjectsManager(this, Groups_manager.Groups);
            Objects_manager.SetWorkWeb(lang);

            // Elapsed milliseconds are shown as seconds with two decimals, so 1234 ms is logged as
            // "1.23 s".
            worker.AddDebug("LoadManagers load time", ((DateTime.Now - dt1).TotalMilliseconds / 1000).ToString("0.00") + " s");
        }

        // Выдать все объекты в группе, не включая вложенные в ней объекты
        public List<FObject> getObjectInGroup(ulong group_id)
        {
            // Scans every object and keeps those whose group_id equals the argument. Any
            // exception, such as one thrown before the managers are loaded, returns an empty list.
            try
            {
                List<FObject> lo = new List<FObject>();
                for (int i = 0; i < Objects_manager.Objs.Count; i++)
                    if (Objects_manager.Objs[i].group_id == group_id)
                        lo.Add(Objects_manager.Objs[i]);
                return lo;
            }
            catch { return new List<FObject>(); }
        }
    }
}

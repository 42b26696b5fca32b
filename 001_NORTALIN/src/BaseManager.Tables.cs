/*
 * Builds the server's whole MySQL schema by sending one statement after another through the FMWork
 * passed in, then seeds a few lookup and setting rows. Every table statement here uses CREATE
 * TABLE IF NOT EXISTS, so a table that already exists is left as it is, even if its definition
 * below has since gained columns. The INSERT steps carry no such guard. Order matters: each table
 * with a FOREIGN KEY is created after the table it points to. Some tables and rows exist only when
 * WebStatic.isRNIS is true, and several statements come from constants or methods on other types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Security.Cryptography;
using NORTALIN.Web;
using NORTALIN.Base;
using NORTALIN.Sensors;
using System.Runtime.Serialization.Json;
using NORTALIN.ReportStructure;

namespace NORTALIN
{
    public partial class BaseManager : IDisposable 
    {
        #region SqlWorks
        /// <summary>
        /// Runs every step on the one worker it receives, top to bottom, with no branching except
        /// the WebStatic.isRNIS block. Any table used as a foreign key target must be created above
        /// the tables that refer to it, so a new table with a FOREIGN KEY has to go below its
        /// target. Integer widths such as BIGINT(20) or INT(10) are display widths, not limits:
        /// BIGINT UNSIGNED still holds 0 to 18446744073709551615. TINYTEXT holds at most 255 bytes.
        /// </summary>
        public static void CreateBaseTables(FMWork worker)
        {
            // The method's name goes to the worker before any SQL is sent. Every statement below
            // then runs through this same worker instance, including those built by other types.
            worker.Add("CreateBaseTables");
            // The one local string is reused for each statement. It is always given new SQL before
            // the next Execute call, so the empty starting value is never sent.
            string a = "";
            // Таблица групп объектов
            a = "CREATE TABLE IF NOT EXISTS f_groups (" +
                " group_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT," +
                " parent_id BIGINT(20) UNSIGNED NOT NULL," +
                " group_name TINYTEXT NOT NULL," +
                " email TINYTEXT NULL," +
                " PRIMARY KEY (group_id)," +
                " INDEX parent_id (parent_id))" +
                " CHARACTER SET=utf8";
            // Creates f_groups first because f_objects and f_users_groups_vis later declare
            // foreign keys to group_id. parent_id is indexed but has no foreign key, so any number
            // is accepted, including one that matches no group_id. Under utf8 in MySQL a character
            // takes up to three bytes, so TINYTEXT's 255-byte limit can hold fewer than 255
            // characters.
            worker.Execute(a);

            // Таблица протоколов
            a = "CREATE TABLE IF NOT EXISTS f_protocols (" +
                " protocol_id INT(10) UNSIGNED NOT NULL AUTO_INCREMENT," +
                " protocol_name TINYTEXT NOT NULL," +
                " protocol_descr TEXT NULL," +
                " protocol_type TINYTEXT NOT NULL," +
                " PRIMARY KEY (protocol_id))" +
                " CHARACTER SET=utf8";
            // f_protocols has to exist before f_objects and f_protocols_sensors, both of which
            // reference protocol_id. The referencing columns are also INT(10) UNSIGNED, because
            // InnoDB requires a foreign key column to match its target in type and sign.
            worker.Execute(a);

            // Таблица объектов
            a = " CREATE TABLE IF NOT EXISTS f_objects (" +
                " object_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT," +
                " group_id BIGINT(20) UNSIGNED NOT NULL," +
                " object_name TINYTEXT NOT NULL," +
                " imei TINYTEXT NOT NULL," +
                " protocol_id INT(10) UNSIGNED NOT NULL DEFAULT '0'," +
                " `last_change` DATETIME NOT NULL," +
                " wss TEXT NULL DEFAULT NULL," +
                " block_time DATETIME NULL DEFAULT NULL," +
                " block_reason TINYINT(1) NULL DEFAULT NULL," +
                " company_id bigint(20) NULL DEFAULT NULL, " +
                " wsp TEXT NULL DEFAULT NULL," + 
                " PRIMARY KEY (object_id)," +
                " INDEX FK_f_objects (protocol_id)," +
                " INDEX FK_f_objects_f_groups_group_id (group_id)," +
                " CONSTRAINT FK_f_objects_f_groups_group_id FOREIGN KEY (group_id) REFERENCES f_groups (group_id)," +
                " CONSTRAINT FK_f_objects FOREIGN KEY (protocol_id) REFERENCES f_protocols (protocol_id))" +
                " CHARACTER SET=utf8";
            // f_objects depends on f_groups and f_protocols, which were created above. protocol_id
            // defaults to 0, but the foreign key means a row that relies on that default is
            // accepted only if f_protocols has a row with protocol_id 0 and foreign key checks are
            // on. company_id has no constraint and may be NULL. Deleting an object is refused
            // while rows in f_sensors, f_schedules_obj, f_routes_obj and the other tables with
            // plain foreign keys to object_id still point at it.
            worker.Execute(a);

            // Таблица типов датчиков
            a = "CREATE TABLE IF NOT EXISTS f_sensors_types (" +
                " sensor_type_id INT(10) UNSIGNED NOT NULL AUTO_INCREMENT," +
                " sensor_sys_name TINYTEXT NOT NULL," +
                " sensor_def_name TINYTEXT NOT NULL," +
                " sensor_units_type TINYTEXT NULL," +
                " sensor_icon TINYTEXT NULL," +
                " sensor_table_name TINYTEXT NULL," +
                " sensor_class TINYTEXT NULL," +
                " sensor_cols TINYTEXT NULL," +
                " report_type TINYTEXT NULL," +
                " sensor_eventer TINYINT(1) NULL DEFAULT NULL," +
                " PRIMARY KEY (sensor_type_id))" +
                " CHARACTER SET=utf8";
            // f_sensors_types is the target for f_protocols_sensors, f_sensors and both columns of
            // f_sensors_types_in, so it comes before all three. Only sensor_sys_name and
            // sensor_def_name are required. Every other descriptive column may be NULL.
            worker.Execute(a);

            // Таблица датчиков в протоколах
            a = "CREATE TABLE IF NOT EXISTS f_protocols_sensors (" +
                " protocol_sensor_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT," +
                " protocol_id INT(10) UNSIGNED NOT NULL," +
                " sensor_type_id INT(10) UNSIGNED NOT NULL," +
                " sensor_index INT(10) UNSIGNED NOT NULL DEFAULT '1'," +
                " opt tinyint(1) not null default '0'," +
                " extname TINYTEXT NULL," +
                " units_type TINYTEXT NULL," +
                " formula TINYTEXT NULL," +
                " filter TINYTEXT NULL," +
                " PRIMARY KEY (protocol_sensor_id)," +
                " INDEX protocol_id (protocol_id)," +
                " INDEX sensor_type_id (sensor_type_id)," +
                " CONSTRAINT FK_f_protocols_sensors_f_sensors_types FOREIGN KEY (sensor_type_id) REFERENCES f_sensors_types (sensor_type_id)," +
                " CONSTRAINT FK_f_protocols_sensors_f_protocols FOREIGN KEY (protocol_id) REFERENCES f_protocols (protocol_id))" +
                " CHARACTER SET=utf8";
            // Links a sensor type to a protocol. Both foreign keys need f_protocols and
            // f_sensors_types to exist already. sensor_index defaults to 1 and opt defaults to 0.
            // Nothing makes the (protocol_id, sensor_type_id, sensor_index) combination unique, so
            // the same triple can be stored more than once.
            worker.Execute(a);

            // Таблица датчиков объектов
            a = "CREATE TABLE IF NOT EXISTS f_sensors (" +
                " sensor_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT," +
                "`object_id` BIGINT(20) UNSIGNED NOT NULL DEFAULT '0'," +
                "`sensor_type_id` INT(10) UNSIGNED NOT NULL, " +
                "`sensor_name` TINYTEXT NULL, " +
                "`sensor_units` TINYTEXT NULL," +
                "`icon` TINYTEXT NULL," +
                "`sensor_vis` TINYINT(4) NULL DEFAULT '1'," +
                " order_level TINYINT(4) NOT NULL DEFAULT '-1'," +
                "PRIMARY KEY (`sensor_id`)," +
                "\tINDEX `FK_f_sensors_f_objects_object_id` (`object_id`)," +
                "\tINDEX `FK_f_sensors_f_sensor_types_sensor_type_id` (`sensor_type_id`)," +
                "\tCONSTRAINT `FK_f_sensors_f_objects_object_id` FOREIGN KEY (`object_id`) REFERENCES `f_objects` (`object_id`)," +
                "CONSTRAINT `FK_f_sensors_f_sensor_types_sensor_type_id` FOREIGN KEY (`sensor_type_id`) REFERENCES `f_sensors_types` (`sensor_type_id`))" +
                " CHARACTER SET=utf8";
            // f_sensors needs f_objects and f_sensors_types, and it must be created before
            // f_sensors_in, f_events_sensors and the other tables that point at sensor_id.
            // order_level is a signed TINYINT, so its default of -1 is allowed and its range is
            // -128 to 127. sensor_vis allows NULL and defaults to 1.
            worker.Execute(a);



            // Таблица связи датчиков в датчиках
            a = "CREATE TABLE IF NOT EXISTS `f_sensors_in` (" +
                "`sensor_id` BIGINT(20) UNSIGNED NOT NULL," +
                "`sensor_in` BIGINT(20) UNSIGNED NULL DEFAULT NULL," +
                "`protocol_sensor_in` BIGINT(20) UNSIGNED NULL DEFAULT NULL," +
                "`sensor_place_index` INT(10) UNSIGNED NOT NULL DEFAULT '0'," +
                "`sensor_index` INT(10) UNSIGNED NOT NULL DEFAULT '0'," +
                "INDEX `sensor_in` (`sensor_in`)," +
                "INDEX `protocol_sensor_in` (`protocol_sensor_in`)," +
                "INDEX `sensor_id` (`sensor_id`)," +
                "CONSTRAINT `FK_f_sensors_in_f_protocols_sensors` FOREIGN KEY (`protocol_sensor_in`) REFERENCES `f_protocols_sensors` (`protocol_sensor_id`)," +
                "CONSTRAINT `FK_f_sensors_in_f_sensors` FOREIGN KEY (`sensor_in`) REFERENCES `f_sensors` (`sensor_id`)," +
                "CONSTRAINT `FK_f_sensors_in_f_sensors_2` FOREIGN KEY (`sensor_id`) REFERENCES `f_sensors` (`sensor_id`))" +
                " CHARACTER SET=utf8";
            // f_sensors_in has no primary key. Two of its foreign keys point at f_sensors, and
            // InnoDB constraint names must be unique, so the second one carries the _2 suffix.
            // sensor_in and protocol_sensor_in are both nullable, so a row may reference a sensor,
            // a protocol sensor, both or neither. A NULL column skips its foreign key check.
            worker.Execute(a);

            // Таблица обязательности входящих датчиков в датчики
            a = "CREATE TABLE IF NOT EXISTS `f_sensors_types_in` (" +
                "`sensor_type_id` INT(10) UNSIGNED NOT NULL," +
                "`sensor_type_in` INT(10) UNSIGNED NOT NULL, " +
                "`mandatory` TINYINT(4) NULL DEFAULT '1', " +
                "`multiplicity` TINYINT(4) NULL DEFAULT '0', " +
                "`sensor_place_index` INT(10) UNSIGNED NOT NULL DEFAULT '0'," +
                "sensor_in_descr TINYTEXT default NULL," +
                "INDEX `sensor_type_id` (`sensor_type_id`)," +
	            "INDEX `sensor_type_in` (`sensor_type_in`)," +
                "CONSTRAINT `FK_f_sensors_types_in_f_sensors_types` FOREIGN KEY (`sensor_type_in`) REFERENCES `f_sensors_types` (`sensor_type_id`)," +
                "CONSTRAINT `FK_f_sensors_types_in_f_sensors_types_2` FOREIGN KEY (`sensor_type_id`) REFERENCES `f_sensors_types` (`sensor_type_id`))" +
                " CHARACTER SET=utf8";
            // Both columns point at f_sensors_types.sensor_type_id, which is why there are two
            // constraints with distinct names. mandatory defaults to 1 and multiplicity to 0. With
            // no primary key, nothing stops the same type pair from being listed twice.
            worker.Execute(a);



            // Таблица типов настроек
            a = "CREATE TABLE IF NOT EXISTS f_properties_types (properties_types_id BIGINT(20) NOT NULL AUTO_INCREMENT, sys_name VARCHAR(50) NOT NULL, def MEDIUMTEXT NULL, possible MEDIUMTEXT NULL, " +
                "section INT(11) NOT NULL DEFAULT '0', `show` TINYINT(4) NULL DEFAULT '1', parent_id BIGINT(20) NOT NULL DEFAULT '0', design MEDIUMTEXT NULL, `type` VARCHAR(50) NULL DEFAULT NULL, mandatory TINYINT(4) NULL DEFAULT '0', " +
                "icon VARCHAR(20) NULL DEFAULT NULL, own TINYTEXT NULL, show_vis tinyint(1) default '0', PRIMARY KEY (properties_types_id), INDEX sys_name (sys_name), INDEX parent_id (parent_id))" +
                " CHARACTER SET=utf8";
            // f_properties_types uses backticks around show and type because SHOW is a reserved
            // word in MySQL. sys_name and parent_id are indexed but not unique, and parent_id has
            // no foreign key. Unlike most ids in this method, properties_types_id is a signed
            // BIGINT.
            worker.Execute(a);

            // Таблица настроек
            a = "CREATE TABLE IF NOT EXISTS f_properties (`key` VARCHAR(50) NOT NULL, value TEXT NULL, object_id BIGINT(20) NOT NULL DEFAULT '0', sensor_id BIGINT(20) NOT NULL DEFAULT '0', vis tinyint(1) default '0'," +
                " INDEX key_object_id_sensor_id (`key`, object_id, sensor_id), index object_id(object_id))" +
                " CHARACTER SET=utf8";
            // f_properties has no primary key or unique index, so nothing in the schema stops two
            // values from being stored for one key, object and sensor. The composite index serves
            // lookups that start with key, for example key plus object_id. The separate object_id
            // index covers queries that filter on the object alone. object_id and sensor_id
            // default to 0.
            worker.Execute(a);

            // Таблица связи настроек
            a = "CREATE TABLE IF NOT EXISTS f_properties_depend (`key` VARCHAR(50) NOT NULL, protocol_id BIGINT(20) NULL DEFAULT NULL, sensor_type_id INT(10) NULL DEFAULT NULL, INDEX `key` (`key`))" +
                " CHARACTER SET=utf8";
            // f_properties_depend has no foreign keys, so protocol_id and sensor_type_id are not
            // checked against f_protocols or f_sensors_types. That is also why their types can
            // differ from those tables. Only key is indexed.
            worker.Execute(a);

            //Таблица глобальных настроек
            a = "CREATE TABLE IF NOT EXISTS f_server_properties (`key` VARCHAR(50) NOT NULL, value TEXT NULL, INDEX `key` (`key`))" +
                " CHARACTER SET=utf8";
            // f_server_properties is a plain key/value table whose key index is not unique. The
            // version and SessionTime rows inserted at the end of this method therefore rely on
            // the caller, not the schema, to avoid duplicates.
            worker.Execute(a);

            // Таблица компаний
            a = "CREATE TABLE IF NOT EXISTS f_users_company (users_company_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT," +
                " users_company_name VARCHAR(100) NOT NULL," +
                " users_company_descr TINYTEXT NULL," +
                " users_company_max_obj INT(11) UNSIGNED NOT NULL DEFAULT '0'," +
                " users_company_logo TINYTEXT NULL," +
                " users_company_group BIGINT(20) NOT NULL,expiration_month int not null default '0'," +
                "sms_source varchar(255) null, notify_tz varchar(255) default ''," +
                " PRIMARY KEY (users_company_id))" +
                " CHARACTER SET=utf8";
            // f_users_company must exist before the many tables that reference users_company_id:
            // users groups, events, geozone control, routes, speed limits, maintenance, transfer
            // servers, agriculture, trailers, drivers and tasks. users_company_group is a required
            // signed BIGINT with no foreign key. expiration_month and users_company_max_obj
            // default to 0.
            worker.Execute(a);

            // Таблица прав для действий
            a = "CREATE TABLE IF NOT EXISTS f_users_actions_base (users_actions_base_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT," +
                " users_actions_base_name VARCHAR(255) NOT NULL," +
                " users_actions_base_descr TINYTEXT NULL," +
                " PRIMARY KEY (users_actions_base_id))" +
                " CHARACTER SET=utf8";
            // f_users_actions_base is created here and filled right away, before f_users_actions
            // refers to it. A link row can then reference ids 1 to 8 as soon as f_users_actions
            // exists.
            worker.Execute(a);
            // Each Insert pairs the column list with the value list by position, with every value
            // passed as a string. The ids are given explicitly, so rows in f_users_actions can
            // refer to a fixed number for each action. Because explicit values go into an
            // AUTO_INCREMENT column, MySQL moves the counter past them. After ids 1 to 8, a row
            // inserted without an id would get 9.
            worker.Insert("f_users_actions_base", new List<string> { "users_actions_base_id", "users_actions_base_name", "users_actions_base_descr" },
                new List<string> { "1", "ActionsBaseTreeGroups", "ActionsBaseTreeGroupsDescr" });
            worker.Insert("f_users_actions_base", new List<string> { "users_actions_base_id", "users_actions_base_name", "users_actions_base_descr" },
                new List<string> { "2", "ActionsBaseTreeObjects", "ActionsBaseTreeObjectsDescr" });
            worker.Insert("f_users_actions_base", new List<string> { "users_actions_base_id", "users_actions_base_name", "users_actions_base_descr" },
                new List<string> { "3", "ActionsBaseAdmin", "ActionsBaseAdminDescr" });
            worker.Insert("f_users_actions_base", new List<string> { "users_actions_base_id", "users_actions_base_name", "users_actions_base_descr" },
                new List<string> { "4", "ActionsBaseGeozones", "ActionsBaseGeozonesDescr" });
            worker.Insert("f_users_actions_base", new List<string> { "users_actions_base_id", "users_actions_base_name", "users_actions_base_descr" },
                new List<string> { "5", "ActionsBaseReferences", "ActionsBaseReferencesDescr" });
            worker.Insert("f_users_actions_base", new List<string> { "users_actions_base_id", "users_actions_base_name", "users_actions_base_descr" },
                new List<string> { "6", "ActionsBaseCompany", "ActionsBaseCompanyDescr" });
            worker.Insert("f_users_actions_base", new List<string> { "users_actions_base_id", "users_actions_base_name", "users_actions_base_descr" },
                new List<string> { "7", "ActionsBaseCommand", "ActionsBaseCommandDescr" });
            worker.Insert("f_users_actions_base", new List<string> { "users_actions_base_id", "users_actions_base_name", "users_actions_base_descr" },
                new List<string> { "8", "ActionsBaseDontProp", "ActionsBaseDontPropDescr" });

            // Таблица прав пользователей
            a = "CREATE TABLE IF NOT EXISTS f_users_permissions (users_permissions_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT," +
                "users_permissions_name VARCHAR(100) NOT NULL," +
                "users_permissions_descr TEXT NULL," +
                "users_permissions_type BIGINT(20) NOT NULL," +
                "users_permissions_company_id BIGINT NOT NULL DEFAULT '0'," +
                "PRIMARY KEY (users_permissions_id))" +
                " CHARACTER SET=utf8";
            // users_permissions_type is a required signed BIGINT, and users_permissions_company_id
            // defaults to 0. Neither has a foreign key. This table must precede f_users_actions
            // and f_users_groups, which both reference users_permissions_id.
            worker.Execute(a);

            // Таблица связи прав пользователей для действий
            a = "CREATE TABLE IF NOT EXISTS f_users_actions (users_permissions_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0'," +
                " users_actions_base_id BIGINT(20) UNSIGNED NOT NULL," +
                " INDEX FK_f_users_actions_f_users_permissions (users_permissions_id)," +
                " INDEX FK_f_users_actions_f_users_actions_base (users_actions_base_id)," +
                " CONSTRAINT FK_f_users_actions_f_users_actions_base FOREIGN KEY (users_actions_base_id) REFERENCES f_users_actions_base (users_actions_base_id)," +
                " CONSTRAINT FK_f_users_actions_f_users_permissions FOREIGN KEY (users_permissions_id) REFERENCES f_users_permissions (users_permissions_id))" +
                " CHARACTER SET=utf8";
            // f_users_actions is a link table with no primary key, so the same permission/action
            // pair can appear more than once. Both foreign keys need their targets, which were
            // created just above. users_permissions_id defaults to 0, and under the foreign key
            // that default is accepted only if a permission with id 0 exists.
            worker.Execute(a);

            // Таблица групп пользователей
            a = "CREATE TABLE IF NOT EXISTS f_users_groups (users_groups_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT," +
                " users_company_id BIGINT(20) UNSIGNED NOT NULL," +
                " users_groups_name VARCHAR(100) NOT NULL," +
                " users_groups_descr TINYTEXT NULL," +
                " users_permissions_id BIGINT(20) UNSIGNED NOT NULL," +
                " show_balance tinyint(1) default '1'," +
                " supp_email tinytext default null," +
                " only_view tinyint(1) default '0', " +
                " PRIMARY KEY (users_groups_id)," +
                " INDEX FK_f_users_groups_f_users_company (users_company_id)," +
                " INDEX FK_f_users_groups_f_users_permissions (users_permissions_id)," +
                " CONSTRAINT FK_f_users_groups_f_users_company FOREIGN KEY (users_company_id) REFERENCES f_users_company (users_company_id)," +
                " CONSTRAINT FK_f_users_groups_f_users_permissions FOREIGN KEY (users_permissions_id) REFERENCES f_users_permissions (users_permissions_id))" +
                " CHARACTER SET=utf8";
            // f_users_groups ties each user group to one company and one permission set through
            // two foreign keys, so it depends on both tables above. Its flag columns default as
            // follows: show_balance 1 and only_view 0. f_users, f_users_groups_vis and
            // f_users_groups_rep all reference this table and come later.
            worker.Execute(a);

            // Таблица групп видимости объектов
            a = "CREATE TABLE IF NOT EXISTS f_users_groups_vis (users_groups_id BIGINT(20) UNSIGNED NOT NULL," +
                " groups_id BIGINT(20) UNSIGNED NOT NULL," +
                " INDEX groups_users_id (users_groups_id)," +
                " INDEX FK_f_users_groups_vis_f_groups (groups_id)," +
                " CONSTRAINT FK_f_users_groups_vis_f_groups FOREIGN KEY (groups_id) REFERENCES f_groups (group_id)," +
                " CONSTRAINT FK_f_users_groups_vis_f_users_groups FOREIGN KEY (users_groups_id) REFERENCES f_users_groups (users_groups_id))" +
                " CHARACTER SET=utf8";
            // f_users_groups_vis links user groups to object groups. It has no primary key, and
            // each column has its own index for lookups from either side. Both referenced tables
            // were created earlier, in the order this method needs.
            worker.Execute(a);

            


            // Таблица хранения информационных сообщений (paket/oid/sens/status)s
            a = "CREATE TABLE IF NOT EXISTS `f_o_i` (" +
                "`oid` BIGINT(20) UNSIGNED ZEROFILL NOT NULL DEFAULT '00000000000000000000'," +
                "\t`sid` BIGINT(20) UNSIGNED ZEROFILL NOT NULL DEFAULT '00000000000000000000'," +
                "\t`pid` INT(10) UNSIGNED ZEROFILL NOT NULL DEFAULT '0000000000'," +       
                " `key` VARCHAR(50) NULL DEFAULT NULL," +
                "\t`val` DOUBLE NULL DEFAULT NULL," +
                "\t`dt` DATETIME NOT NULL DEFAULT '0001-01-01 00:00:00'," +
                " `dt_add` DATETIME NOT NULL," +
                " `tval` VARCHAR(255) NULL DEFAULT NULL," +
                " `gps` VARCHAR(50) NULL DEFAULT NULL," +
                " `sens` TEXT NULL, `sens_st` TEXT NULL," +
                "\t`status` TEXT NULL," +
                " `ico` VARCHAR(50) NULL DEFAULT NULL," +
                " `st` INT(10) UNSIGNED NOT NULL DEFAULT '5'," +
                " UNIQUE INDEX `oid_sid` (`oid`, `sid`)," +
                "INDEX `dt_add_pid` (`dt_add`,`pid`)," +
                "INDEX `sid_dt_add` (`sid`, `dt_add`),"+
                "INDEX `oid_pid`(`oid`,`pid`))" +
                " CHARACTER SET=utf8";
            // The UNIQUE index on (oid, sid) allows at most one row per pair, so a second insert
            // with the same pair is rejected. ZEROFILL implies UNSIGNED and only pads the
            // displayed value. dt_add is NOT NULL without a default, so in strict mode every
            // insert must supply it. The other indexes lead with dt_add, sid and oid respectively,
            // so a query filtering on pid alone can use none of them.
            worker.Execute(a);

            // таблица хранение действий пользователей
            a = "CREATE TABLE IF NOT EXISTS f_users_actions_type (users_actions_type_id BIGINT(20) NOT NULL, users_actions_type_name VARCHAR(255) NULL DEFAULT NULL, PRIMARY KEY (users_actions_type_id))" +
                " CHARACTER SET=utf8";
            // users_actions_type_id has no AUTO_INCREMENT, so every row needs an explicit id. The
            // three INSERT statements in this method are the only rows shown.
            worker.Execute(a);

            // Seeds ids 1 to 71 and 78 to 83. Ids 72 to 77 are left out here and inserted only in
            // the WebStatic.isRNIS block, and 84 to 86 are added near the end. Because
            // users_actions_type_id is the primary key, a new entry must take a number none of
            // these three lists uses.
            a = "INSERT INTO `f_users_actions_type` (`users_actions_type_id`, `users_actions_type_name`) VALUES \r\n" +
                @"                (1, 'CreatedCompany'),
                (2, 'UpdatedCompany'),
                (3, 'DeletedCompany'),
                (4, 'CreatedPermission'),
                (5, 'UpdatedPermission'),
                (6, 'DeletedPermission'),
                (7, 'CreatedUsersGroup'),
                (8, 'UpdatedUsersGroup'),
                (9, 'DeletedUsersGroup'),
                (10, 'CreatedUser'),
                (11, 'UpdatedUser'),
                (12, 'DeletedUser'),
                (13, 'CreatedObject'),
                (14, 'UpdatedObject'),
                (15, 'DeletedObject'),
                (16, 'CreatedObjectsGroup'),
                (17, 'UpdatedObjectsGroup'),
                (18, 'DeletedObjectsGroup'),
                (19, 'CreatedGeozoneGroup'),
                (20, 'UpdatedGeozoneGroup'),
                (21, 'DeletedGeozoneGroup'),
                (22, 'CreatedGeozone'),
                (23, 'UpdatedGeozone'),
                (24, 'DeletedGeozone'),
                (25, 'DeletedSensorsAll'),
                (26, 'CreatedSensor'),
                (27, 'DeletedSensor'),
                (28, 'UpdatedSensor'),
                (29, 'CreatedEvent'),
                (30, 'UpdatedEvent'),
                (31, 'DeletedEvent'),
                (32, 'CreatedGeozonesControl'),
                (33, 'UpdatedGeozonesControl'),
                (34, 'DeletedGeozonesControl'),
                (35, 'CreatedSchedule'),
                (36, 'UpdatedSchedule'),
                (37, 'DeletedSchedule'),
                (38, 'CreatedAccount'),
                (39, 'UpdatedAccount'),
                (40, 'BillingUserBlocked'),
                (41, 'BillingUserUnBlocked'),
                (42, 'CreatedRoute'),
                (43, 'UpdatedRoute'),
                (44, 'DeletedRoute'),
                (45, 'CreatedSpeedLimit'),
                (46, 'UpdatedSpeedLimit'),
                (47, 'DeletedSpeedLimit'),
                (48, 'CreatedMaintenance'),
                (49, 'DeletedMaintenance'),
                (50, 'UpdatedMaintenance'),
                (51, 'CreatedAgriculture'),
                (52, 'UpdatedAgriculture'),
                (53, 'DeletedAgriculture'),
                (54, 'CreatedRetranslation'),
                (55, 'UpdatedRetranslation'),
                (56, 'DeletedRetranslation'),
                (57, 'CreatedTrailer'),
                (58, 'UpdatedTrailer'),
                (59, 'DeletedTrailer'),
                (60, 'NoAction'),
                (61, 'CreatedDriver'),
                (62, 'UpdatedDriver'),
                (63, 'DeletedDriver'),
                (64, 'CreatedTask'),
                (65, 'UpdatedTask'),
                (66, 'DeletedTask'),
                (67, 'CreatedEmailReport'),
                (68, 'UpdatedEmailReport'),
                (69, 'DeletedEmailReport'),
                (70, 'UserLogIn'),
                (71, 'UserLogOut'),
                (78, 'CommandCreate'),
                (79, 'CommandChange'),
                (80, 'CommandDelete'),
                (81, 'ReportTemplateCreate'),
                (82, 'ReportTemplateChange'),
                (83, 'ReportTemplateDelete')
                ;";
            // The list above goes out as one multi-row INSERT. Under InnoDB, one duplicate id
            // makes MySQL reject the whole statement, not just that row.
            worker.Execute(a);

            // f_users_actions_log has no primary key and no foreign keys. user_id and action_id
            // are therefore not checked against f_users or f_users_actions_type. The three
            // single-column indexes support filtering by time, user or action type.
            a = "CREATE TABLE IF NOT EXISTS f_users_actions_log (action_time DATETIME NULL DEFAULT NULL," +
                " user_id BIGINT(20) UNSIGNED NOT NULL," +
                " action_id BIGINT(20) UNSIGNED NULL DEFAULT NULL," +
                " descr TEXT NULL," +
                " what_action TEXT NULL," +
                " INDEX action_time (action_time)," +
                " INDEX user_id (user_id)," +
                " INDEX action_id (action_id))" +
                " CHARACTER SET=utf8";
            worker.Execute(a);

            // f_users references f_users_groups, so it has to come after that table. users_pass
            // and users_deleted may be NULL, and users_multilogin defaults to 1. allowed_ip and
            // denied_ip are plain TEXT, so any list format inside them is up to the code that
            // reads them.
            a = "CREATE TABLE IF NOT EXISTS f_users (users_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT," +
                "users_groups_id BIGINT(20) UNSIGNED NOT NULL," +
                "users_name VARCHAR(100) NOT NULL," +
                "users_pass VARCHAR(100) NULL DEFAULT NULL," +
                "users_descr TINYTEXT NULL," +
                "users_settings_id BIGINT(20) NULL DEFAULT NULL," +
                "users_ban TINYINT(1) NOT NULL DEFAULT '0'," +
                "users_deleted DATETIME NULL DEFAULT NULL," +
                "users_multilogin TINYINT(4) NOT NULL DEFAULT '1'," +
                "users_settings TEXT NULL DEFAULT NULL," +
                "billing_ban tinyint(1) default '0'," + 
                "users_email varchar(255) NULL default ''," +
                "tzid varchar(255) NULL default ''," +
                "allowed_ip text null, denied_ip text null," +
                "PRIMARY KEY (users_id)," +
                "INDEX FK_f_users_f_users_groups (users_groups_id)," +
                "CONSTRAINT FK_f_users_f_users_groups FOREIGN KEY (users_groups_id) REFERENCES f_users_groups (users_groups_id))" +
                " CHARACTER SET=utf8";
            worker.Execute(a);

            // Таблица geo-зон
            a = "CREATE TABLE IF NOT EXISTS f_geozones (geo_id BIGINT(20) NOT NULL AUTO_INCREMENT," +
                " group_id BIGINT(20) NOT NULL DEFAULT '0'," +
                " geo_name VARCHAR(150) NOT NULL DEFAULT '0'," +
                " max_x DOUBLE NOT NULL DEFAULT '0'," +
                " max_y DOUBLE NOT NULL DEFAULT '0'," +
                " min_x DOUBLE NOT NULL DEFAULT '0'," +
                " min_y DOUBLE NOT NULL DEFAULT '0'," +
                "\tcompany_id BIGINT(20) NOT NULL DEFAULT '0'," +
                " geo_type INT(11) NOT NULL DEFAULT '0'," +
                " radius INT(11) NOT NULL DEFAULT '0'," +
                " for_address TINYINT(1) NOT NULL DEFAULT '0'," +
                " show_on_map TINYINT(1) NOT NULL DEFAULT '1'," +
                " color VARCHAR(50) NOT NULL DEFAULT ''," +
                " icon VARCHAR(50) NOT NULL DEFAULT ''," +
                " sys_ident VARCHAR(255) NOT NULL DEFAULT ''," +
                " geo_length DOUBLE NOT NULL DEFAULT '0',"+
                "geo_descr varchar(255) not null default '', " +
                "PRIMARY KEY (geo_id), INDEX company_id (company_id), INDEX show_on_map (show_on_map), INDEX for_address (for_address))" +
                " CHARACTER SET=utf8";
            // geo_id here is a signed BIGINT. Every column that references it later (in geozone
            // control objects, route points, speed limit zones, agriculture zones and task points)
            // is declared signed to match, as InnoDB requires. group_id and company_id default to
            // 0 and carry no foreign key. Separate indexes cover company_id, show_on_map and
            // for_address.
            worker.Execute(a);

            // Таблица групп geo-зон
            a = "CREATE TABLE IF NOT EXISTS f_geozones_group (group_name VARCHAR(150) NOT NULL DEFAULT ''," +
                " group_id BIGINT(20) NOT NULL AUTO_INCREMENT, parent_id BIGINT(20) NOT NULL DEFAULT '0'," +
                "  company_id BIGINT(20) NOT NULL DEFAULT '0', PRIMARY KEY (group_id))" +
                " CHARACTER SET=utf8";
            // Nothing references f_geozones_group through a foreign key, and its parent_id has
            // none either. Its position after f_geozones is therefore not required by any
            // constraint.
            worker.Execute(a);

            // Таблица точек geo-зон
            a = "CREATE TABLE IF NOT EXISTS f_geozones_points (p_lat DOUBLE NOT NULL DEFAULT '0', p_lon DOUBLE NOT NULL DEFAULT '0', p_num INT(11) NOT NULL DEFAULT '0', geo_id BIGINT(20) NOT NULL DEFAULT '0', INDEX geo_id (geo_id))" +
                " CHARACTER SET=utf8";
            // f_geozones_points has no primary key and no foreign key. Its only index is on
            // geo_id, which lets all points of one zone be read together. Deleting a zone leaves
            // its points in place unless other code removes them. p_num is an ordinary column, so
            // nothing stops two points of one zone from sharing a number.
            worker.Execute(a);
            // таблицы федеральных трасс и их точек (fmPlatonZone)
            worker.Execute("CREATE TABLE IF NOT EXISTS f_platon_ways (id BIGINT(20) NOT NULL AUTO_INCREMENT, name VARCHAR(255) NOT NULL DEFAULT '', min_lat DOUBLE NOT NULL DEFAULT '0', max_lat DOUBLE NOT NULL DEFAULT '0', min_lon DOUBLE NOT NULL DEFAULT '0', max_lon DOUBLE NOT NULL DEFAULT '0', PRIMARY KEY (id)) CHARACTER SET=utf8");
            // f_platon_ways_points links to f_platon_ways only by way_id, without a constraint. As
            // with geozone points, the index on way_id is what makes fetching one way's points
            // cheap.
            worker.Execute("CREATE TABLE IF NOT EXISTS f_platon_ways_points (way_id BIGINT(20) NOT NULL, lat DOUBLE NOT NULL DEFAULT '0', lon DOUBLE NOT NULL DEFAULT '0', num INT(11) NOT NULL DEFAULT '0', INDEX way_id (way_id)) CHARACTER SET=utf8");

            // Таблица статистики сервера маршрутизации данных
            a = "CREATE TABLE IF NOT EXISTS f_logs_ml_stats (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT," +
                " time DATETIME NOT NULL," +
                " connected INT(10) UNSIGNED NOT NULL," +
                " pakets_per_min INT(10) UNSIGNED NOT NULL," +
                " pakets2db_per_min INT(10) UNSIGNED NOT NULL," +
                " avg_work_time FLOAT UNSIGNED NOT NULL," +
                " avg_ms_per_paket FLOAT UNSIGNED NOT NULL," +
                " avg_pakets_per_s FLOAT UNSIGNED NOT NULL," +
                " ml_db_query INT(10) UNSIGNED NOT NULL," +
                " ml_source_query INT(10) UNSIGNED NOT NULL," +
                " ml_cpu INT(10) UNSIGNED NOT NULL," +
                " ml_total_mem INT(10) UNSIGNED NOT NULL," +
                " ml_peak_mem INT(10) UNSIGNED NOT NULL," +
                " ml_paged_mem INT(10) UNSIGNED NOT NULL, " +
                "`ml3_id` INT(11) UNSIGNED NOT NULL DEFAULT 0," +
                " PRIMARY KEY (uid), INDEX time (time))" +
                " CHARACTER SET=utf8";
            // f_logs_ml_stats records one statistics row per insert. All counter columns are
            // unsigned and required, so an insert that omits one fails in strict mode. Only ml3_id
            // has a default, 0. Reads by period use the index on time.
            worker.Execute(a);

            //Статистика терминалов
            a = "CREATE TABLE IF NOT EXISTS f_logs_terminals (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT," +
                " time DATETIME NOT NULL," +
                " object_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0'," +
                " imei TINYTEXT NOT NULL," +
                " protocol TINYTEXT NOT NULL," +
                " action_id INT(10) UNSIGNED NOT NULL DEFAULT '0'," +
                " rem_addr TINYTEXT NOT NULL," +
                " con_time INT(10) UNSIGNED NOT NULL DEFAULT '0'," +
                " num_pakets INT(10) UNSIGNED NOT NULL DEFAULT '0'," +
                " num_sockets INT(10) UNSIGNED NOT NULL DEFAULT '0'," +
                " num_bytes INT(10) UNSIGNED NOT NULL DEFAULT '0'," +
                " `ml3_id` INT(11) UNSIGNED NOT NULL DEFAULT 0," +
                " PRIMARY KEY (uid), INDEX time (time), INDEX object_id (object_id))" +
                " CHARACTER SET=utf8";
            // f_logs_terminals indexes time and object_id separately. object_id and action_id
            // default to 0 and carry no foreign key, so log rows can be written for ids that match
            // no object.
            worker.Execute(a);

            //Вход выход объектов из geozon по историческим данным
            a = "CREATE TABLE IF NOT EXISTS f_sensor_zones (p_time DATETIME NULL DEFAULT NULL," +
                " sensor_id BIGINT(20) NULL DEFAULT NULL," +
                " `inout` INT(11) NULL DEFAULT NULL)" +
                " CHARACTER SET=utf8";
            // inout is wrapped in backticks because INOUT is a reserved word in MySQL. The table
            // has no primary key and no index, so every query on it scans the whole table.
            worker.Execute(a);

            // The UNIQUE index on nortalin_oid lets each value appear at most once. Because the
            // column is nullable and MySQL unique indexes accept many NULLs, any number of rows
            // may have no value there. The three uid columns default to 0.
            a = "CREATE TABLE IF NOT EXISTS f_m_2_net (`fm2_oid` BIGINT(20) NULL DEFAULT NULL," +
                " `imei` TINYTEXT NULL," +
                " `proto` INT(11) NULL DEFAULT NULL," +
                " `start_uid` BIGINT(20) NULL DEFAULT 0," +
                " `last_uid` BIGINT(20) NULL DEFAULT 0," +
                " `end_uid` BIGINT(20) NULL DEFAULT 0," +
                " `nortalin_oid` BIGINT(20) UNSIGNED NULL DEFAULT NULL," +
                " `fms_id` INT(11) NULL DEFAULT NULL," +
                " UNIQUE INDEX `nortalin_oid` (`nortalin_oid`))" +
                " CHARACTER SET=utf8";
            worker.Execute(a);

            // таблица сессий пользователей
            a = "CREATE TABLE IF NOT EXISTS f_sessions (session_id VARCHAR(36) NOT NULL," +
                "login VARCHAR(100) NOT NULL," +
                "user_id BIGINT(20) UNSIGNED NOT NULL," +
                "user_group_id BIGINT(20) UNSIGNED NOT NULL," +
                "time_conn DATETIME NOT NULL," +
                "time_request DATETIME NOT NULL," +
                "lang VARCHAR(10) NOT NULL," +
                "time_zone TINYINT(4) NOT NULL," +
                "host_IP VARCHAR(50) NOT NULL DEFAULT ''," +
                "host_name VARCHAR(255) NULL DEFAULT NULL," +
                "moi_request DATETIME NOT NULL DEFAULT '2000-01-01 00:00:00'," +
                "alarms_request DATETIME NOT NULL DEFAULT '2000-01-01 00:00:00'," +
                "current_company BIGINT(20) UNSIGNED NULL DEFAULT NULL," +
                "tz_id varchar(255) null default null, " +
                "permiss TINYINT(4) NOT NULL DEFAULT '0',"+
                "vis_objects MEDIUMTEXT NULL," +
                "only_view TINYINT(4) NOT NULL DEFAULT '0',"+
                "PRIMARY KEY (session_id) USING HASH)" +
                " CHARACTER SET=utf8";
            // session_id is the primary key and is 36 characters wide, the length of a Guid
            // written by Guid.ToString() in its default form. vis_objects is MEDIUMTEXT, so a
            // session can carry a large visibility list. The request-time columns have fixed
            // defaults, so a new session row needs only the required fields.
            worker.Execute(a);

            // таблица событий
            a = "CREATE TABLE IF NOT EXISTS f_events (event_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,name VARCHAR(100) NOT NULL,crit TINYINT(1) NOT NULL,message TEXT NULL,company_id BIGINT(20) UNSIGNED NOT NULL," +
                "show_window tinyint(1) default '0', sound_file varchar(255), work_time int(4) default '1', min_duration int default '0', " +
                "PRIMARY KEY (event_id),INDEX company_id (company_id), CONSTRAINT FK_f_events_f_users_company FOREIGN KEY (company_id) REFERENCES f_users_company (users_company_id))" +
                " CHARACTER SET=utf8";
            // f_events references f_users_company with matching unsigned BIGINT types. It must
            // exist before f_events_actions, f_events_sensors, f_geozones_control and
            // f_speed_limit, all of which point at event_id. crit is required, while show_window
            // defaults to 0 and work_time to 1.
            worker.Execute(a);

            // таблица действий
            a = "CREATE TABLE IF NOT EXISTS f_events_actions (events_actions_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,event_id BIGINT(20) UNSIGNED NOT NULL,`type` TINYINT(1) NOT NULL,`data` TEXT NULL," +
                " use_obj_email  TINYINT not NULL default '0', use_objgrp_email TINYINT not NULL default '0'," +
                " PRIMARY KEY (events_actions_id),INDEX FK_f_events_actions_f_events (event_id),CONSTRAINT FK_f_events_actions_f_events FOREIGN KEY (event_id) REFERENCES f_events (event_id))" +
                " CHARACTER SET=utf8";
            // Each action row belongs to one event through the foreign key on event_id. type and
            // data are backticked. The two email flags default to 0.
            worker.Execute(a);

            // срабатывание датчиков по событиям
            a = "CREATE TABLE IF NOT EXISTS f_events_sensors (events_sensors_id BIGINT UNSIGNED NOT NULL AUTO_INCREMENT," +
                " event_id BIGINT(20) UNSIGNED NOT NULL," +
                " sensor_id BIGINT(20) UNSIGNED NOT NULL," +
                " lim DOUBLE NOT NULL,ratio TINYINT(4) NOT NULL," +
                " INDEX event_id (event_id)," +
                " INDEX sensor_id (sensor_id)," +
                " PRIMARY KEY (events_sensors_id)," +
                " CONSTRAINT FK_f_events_sensors_f_events FOREIGN KEY (event_id) REFERENCES f_events (event_id)," +
                " CONSTRAINT FK_f_events_sensors_f_sensors FOREIGN KEY (sensor_id) REFERENCES f_sensors (sensor_id))" +
                " CHARACTER SET=utf8";
            // f_events_sensors links an event to a sensor with a limit value. It references both
            // f_events and f_sensors, so it can only come after both. lim and ratio are required,
            // with no default.
            worker.Execute(a);

            //Таблица пересчетов
            a = "CREATE TABLE IF NOT EXISTS f_recalc (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,sensor_id BIGINT(20) UNSIGNED NOT NULL,worker VARCHAR(100) NOT NULL,dt_from DATETIME NOT NULL,dt_to DATETIME NOT NULL,dt_start DATETIME NOT NULL,dt_last DATETIME NOT NULL,"+
                "PRIMARY KEY (uid), "+
                "INDEX sensor_id (sensor_id))" +
                " CHARACTER SET=utf8";
            // f_recalc has no foreign keys. All five time columns are required, and sensor_id is
            // indexed so that rows for one sensor can be found without a scan.
            worker.Execute(a);


            // таблица событий по зонам
            a = "CREATE TABLE IF NOT EXISTS f_geozones_control (geozones_control_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT," +
                " name VARCHAR(100) NOT NULL," +
                " `type` TINYINT(1) NOT NULL," +
                " event_id BIGINT(20) UNSIGNED NOT NULL," +
                " company_id BIGINT(20) UNSIGNED NOT NULL," +
                " PRIMARY KEY (geozones_control_id)," +
                " INDEX FK_f_geozones_control_f_events (event_id)," +
                " INDEX company_id (company_id)," +
                " CONSTRAINT FK_f_geozones_control_f_events FOREIGN KEY (event_id) REFERENCES f_events (event_id)," +
                " CONSTRAINT FK_f_geozones_control_f_users_company FOREIGN KEY (company_id) REFERENCES f_users_company (users_company_id))" +
                " CHARACTER SET=utf8";
            // f_geozones_control depends on f_events and f_users_company. It must precede
            // f_geozones_control_obj, which points at geozones_control_id.
            worker.Execute(a);

            // объекты для событий по зонам
            a = "CREATE TABLE IF NOT EXISTS f_geozones_control_obj (geozones_control_obj_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT," +
                " geozones_control_id BIGINT(20) UNSIGNED NOT NULL," +
                " geo_id BIGINT(20) NOT NULL," +
                " object_id BIGINT(20) UNSIGNED NOT NULL," +
                " PRIMARY KEY (geozones_control_obj_id), " +
                " INDEX object_id (object_id)," +
                " INDEX FK_f_geozones_control_obj_f_geozones_control (geozones_control_id)," +
                " INDEX FK_f_geozones_control_obj_f_geozones (geo_id)," +
                " CONSTRAINT FK_f_geozones_control_obj_f_geozones_control FOREIGN KEY (geozones_control_id) REFERENCES f_geozones_control (geozones_control_id)," +
                " CONSTRAINT FK_f_geozones_control_obj_f_objects FOREIGN KEY (object_id) REFERENCES f_objects (object_id)," +
                " CONSTRAINT FK_f_geozones_control_obj_f_geozones FOREIGN KEY (geo_id) REFERENCES f_geozones (geo_id))" +
                " CHARACTER SET=utf8";
            // f_geozones_control_obj joins a control rule, a zone and an object. Its three foreign
            // keys need f_geozones_control, f_geozones and f_objects, all created above. Each
            // referenced column has its own index, so lookups from any side can use one.
            worker.Execute(a);

            // таблица тревог
            a = "CREATE TABLE IF NOT EXISTS f_alarms (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT," +
                " atime DATETIME NOT NULL," +
                " ztime DATETIME NULL DEFAULT NULL," +
                " event_id BIGINT(20) UNSIGNED NOT NULL," +
                " atype TINYINT(2) UNSIGNED NOT NULL DEFAULT '0'," +
                " sens_event_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0'," +
                " o_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0'," +
                " s_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0'," +
                " s_val DOUBLE NOT NULL DEFAULT '0'," +
                " g_time DATETIME NOT NULL," +
                " need_window TINYINT(1) UNSIGNED NOT NULL DEFAULT '0'," +
                " need_sound VARCHAR(30) NOT NULL DEFAULT ''," +
                " PRIMARY KEY (uid)," +
                " INDEX atype_o_id_s_id (o_id, s_id, atype)," +
                " INDEX aend (atime)," +
                " INDEX zend (ztime)," +
                " INDEX event_id (event_id)," +
                " INDEX g_time (g_time)," +
                " INDEX sens_event_id (sens_event_id))" +
                " CHARACTER SET=utf8";
            // f_alarms has no foreign keys. The index named atype_o_id_s_id actually orders its
            // columns as o_id, s_id, atype, so it serves lookups by o_id alone, by o_id and s_id,
            // or by all three, but not by atype alone. Separate indexes cover atime, ztime,
            // event_id, g_time and sens_event_id.
            worker.Execute(a);

            // таблица priority for alarm
            a = "CREATE TABLE IF NOT EXISTS f_alarm_history (o_uid BIGINT(20) UNSIGNED NOT NULL," +
                " p_uid BIGINT(20) UNSIGNED NOT NULL DEFAULT '1'," +
                " p_time DATETIME NOT NULL DEFAULT '2000-01-01 00:00:00'," +
                " o_prior INT(4) UNSIGNED NULL DEFAULT '5'," +
                " PRIMARY KEY (o_uid), INDEX o_uid_o_prior (o_uid, o_prior))" +
                " CHARACTER SET=utf8";
            // o_uid is the primary key, so there is at most one history row per value. The extra
            // (o_uid, o_prior) index repeats the key's leading column, which lets a query read
            // o_prior straight from the index.
            worker.Execute(a);

            // Логи рассчета тревог
            a = "CREATE TABLE IF NOT EXISTS f_logs_alarm_stats (atime TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP," +
                " al_id INT(10) UNSIGNED NOT NULL DEFAULT '1'," +
                " pakets BIGINT(20) UNSIGNED NOT NULL DEFAULT '0'," +
                " work_time DOUBLE UNSIGNED NOT NULL DEFAULT '0'," +
                " all_time DOUBLE UNSIGNED NOT NULL DEFAULT '0'," +
                " alarms BIGINT(20) UNSIGNED NOT NULL DEFAULT '0'," +
                " work_load DOUBLE UNSIGNED NOT NULL DEFAULT '0'," +
                " mem DOUBLE UNSIGNED NOT NULL DEFAULT '0'," +
                " INDEX atime (atime))" +
                " CHARACTER SET=utf8";
            // atime is a TIMESTAMP defaulting to CURRENT_TIMESTAMP, so the server fills it when an
            // insert leaves it out. Every numeric column also defaults, which means an insert may
            // supply only the values it has.
            worker.Execute(a);

            // таблица настроек работы (менеджеры)
            a = "CREATE TABLE IF NOT EXISTS f_schedules (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT," +
                " company_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0'," +
                " sch_name TINYTEXT NULL,`from` DATETIME NULL DEFAULT NULL,`to` DATETIME NULL DEFAULT NULL," +
                " tz DOUBLE NOT NULL DEFAULT '0'," +
                " spans TEXT NULL," +
                " excdays TEXT NULL, " +
                "tzid varchar(255) null default null, " +
                "PRIMARY KEY (uid))" +
                " CHARACTER SET=utf8";
            // f_schedules must exist before f_schedules_obj, whose four columns all point at uid.
            // from and to are backticked because both are reserved words in MySQL, and both may be
            // NULL. tz is a DOUBLE defaulting to 0.
            worker.Execute(a);

            // таблица настроек работы объекта (менеджеры)
            a = "CREATE TABLE IF NOT EXISTS f_schedules_obj (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT," +
                " object_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0'," +
                " schedule_id BIGINT(20) UNSIGNED NULL DEFAULT NULL," +
                " shift1 BIGINT(20) UNSIGNED NULL DEFAULT NULL," +
                " shift2 BIGINT(20) UNSIGNED NULL DEFAULT NULL," +
                " shift3 BIGINT(20) UNSIGNED NULL DEFAULT NULL," +
                " PRIMARY KEY (uid)," +
                " INDEX FK_f_schedules_obj_f_schedules_2 (shift1)," +
                " INDEX FK_f_schedules_obj_f_schedules_3 (shift2)," +
	            " INDEX id_object (object_id)," +
                " INDEX shift3 (shift3)," +
                " INDEX FK_f_schedules_obj_f_schedules (schedule_id)," +
                " CONSTRAINT FK_f_schedules_obj_f_objects FOREIGN KEY (object_id) REFERENCES f_objects (object_id)," +
                " CONSTRAINT FK_f_schedules_obj_f_schedules FOREIGN KEY (schedule_id) REFERENCES f_schedules (uid)," +
                " CONSTRAINT FK_f_schedules_obj_f_schedules_2 FOREIGN KEY (shift1) REFERENCES f_schedules (uid)," +
                " CONSTRAINT FK_f_schedules_obj_f_schedules_3 FOREIGN KEY (shift2) REFERENCES f_schedules (uid)," +
                " CONSTRAINT FK_f_schedules_obj_f_schedules_4 FOREIGN KEY (shift3) REFERENCES f_schedules (uid))" +
                " CHARACTER SET=utf8";
            // schedule_id, shift1, shift2 and shift3 each reference f_schedules.uid through their
            // own constraint, numbered up to _4 to keep the names unique. All four columns are
            // nullable, and a NULL one skips its check. object_id must match an existing object.
            worker.Execute(a);

            // таблица связи объекта с зонами
            a = "CREATE TABLE IF NOT EXISTS f_z_i (oid BIGINT(20) NOT NULL,zid BIGINT(20) NOT NULL,INDEX oid_zid(oid, zid))" +
                " CHARACTER SET=utf8";
            // f_z_i has no primary key and no foreign keys. Its one composite index starts with
            // oid, so it helps queries by oid or by oid and zid, but not by zid alone.
            worker.Execute(a);

            // таблица общих балансов
            a = "CREATE TABLE IF NOT EXISTS f_accounts (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT," +
                " number VARCHAR(100) NOT NULL," +
                " descr VARCHAR(255) NULL," +
                " currency VARCHAR(100) NOT NULL," +
                " balance double not null default '0'," +
                " fort double not null default '0'," +
                " not_fort double not null default '0'," +
                " sms_cost float not null default '0'," +
                " block_obj TINYINT(1) NOT NULL DEFAULT '0'," +
                " block_users TINYINT(1) NOT NULL DEFAULT '1'," +
                " max_sms_cnt INT NOT NULL DEFAULT '100'," +
                " notif_days INT NOT NULL DEFAULT '3'," +
                " email_addr tinytext NOT NULL," +
                " phone_number tinytext NOT NULL, " +
                " acc_type int(4) default '1'," +
                " data_month_cost double not null default '0',"+
                "block_limit double not null default '0'," +
                "show_debt TINYINT(1) NOT NULL DEFAULT '0',"+
                "bal_type int(4) not null default '1', " +
                "single_payment double not null default '0', " +
                " PRIMARY KEY (uid))" +
                " CHARACTER SET=utf8";
            // f_accounts is standalone and has no foreign keys. Most numeric columns have
            // defaults, but email_addr and phone_number are NOT NULL TINYTEXT without one, so
            // every insert must supply them in strict mode.
            worker.Execute(a);

            // таблица связи компаний с балансом
            a = "CREATE TABLE IF NOT EXISTS f_account_companies (aid BIGINT(20) UNSIGNED NOT NULL," +
                " cid BIGINT(20) UNSIGNED NOT NULL," +
                " INDEX aid_idx (aid))" +
                " CHARACTER SET=utf8";
            // f_account_companies links accounts to companies without constraints. Only aid is
            // indexed, so finding the account for a given cid scans the table.
            worker.Execute(a);

            // таблица блокировки объектов
            a = "CREATE TABLE IF NOT EXISTS f_objects_blocks (id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT," +
                " oid BIGINT(20) UNSIGNED NOT NULL default '0'," +
                " b_time datetime null default null, " +
                " blocked tinyint(1) not null default '0'," +
                " reason int(4) not null default 0, " +
                " descr varchar(255) null default null, " +
                " us_id BIGINT(20) UNSIGNED NOT NULL default '0'," +
                " PRIMARY KEY (id)," +
                " INDEX oid_idx (oid)," +
                " INDEX btime_idx (b_time)," +
                " INDEX blocked_idx (blocked))" +
                " CHARACTER SET=utf8"; 
            // f_objects_blocks keeps one row per block record, not one per object, because oid is
            // indexed but not unique. Separate indexes on b_time and blocked support time-range
            // and state filters.
            worker.Execute(a);

            // таблица пополнений для счета
            a = "CREATE TABLE IF NOT EXISTS f_account_payments(uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT," +
                " p_time DATETIME NOT NULL," +
                " payment DOUBLE NOT NULL DEFAULT '0'," +
                " blnc_before DOUBLE NOT NULL DEFAULT '0'," +
                " all_fort INT NOT NULL DEFAULT '0'," +
                " all_notfort INT NOT NULL DEFAULT '0'," +
                " fort INT NOT NULL DEFAULT '0'," +
                " notfort INT NOT NULL DEFAULT '0'," +
                " fort_cost DOUBLE NOT NULL DEFAULT '0'," +
                " notfort_cost DOUBLE NOT NULL DEFAULT '0'," +
                " description VARCHAR(255) NOT NULL DEFAULT '0'," +
                " user_id BIGINT(20) NOT NULL DEFAULT '0'," +
                " acc_id BIGINT(20) NOT NULL DEFAULT '0'," +
                " sms_cost float not null default '0'," +
                " sms_count int not null default '0'," +
                " data_month_cost double not null default '0'," +
                " bal_type int(4) not null default '1', " +
                "add_info text null," +
                " PRIMARY KEY (uid)," +
                " INDEX p_time_idx (p_time)," +
                " INDEX user_id_idx (user_id)," +
                " INDEX acc_id_idx (acc_id))" +
                " CHARACTER SET=utf8";
            // f_account_payments records each payment together with the balance before it and the
            // counts and costs in effect. There are no foreign keys, so user_id and acc_id are
            // plain numbers. Three indexes cover time, user and account lookups.
            worker.Execute(a);

            // f_report_sensors maps objects to sensors by report type, without foreign keys. Both
            // id columns default to 0, and only object_id is indexed.
            a = "CREATE TABLE IF NOT EXISTS `f_report_sensors` (" +
                "\t`uid` BIGINT UNSIGNED NOT NULL AUTO_INCREMENT," +
                "\t`object_id` BIGINT UNSIGNED NULL DEFAULT '0'," +
                "\t`report_sens_type` TINYTEXT NULL DEFAULT NULL," +
                "\t`sensor_id` BIGINT UNSIGNED NULL DEFAULT '0'," +
                "\tPRIMARY KEY (`uid`)," +
                "\tINDEX `object_id` (`object_id`)) " +
                " CHARACTER SET=utf8";
            worker.Execute(a);

            // таблица фоновых задач на отправку
            // Отправка SMS
            // Отправка Email
            a = "CREATE TABLE IF NOT EXISTS f_send_task (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,create_time DATETIME NOT NULL,task_type INT(4) UNSIGNED NOT NULL,addresses VARCHAR(500) NOT NULL,files VARCHAR(500) NULL DEFAULT NULL,task_source VARCHAR(500) NULL DEFAULT NULL,caption VARCHAR(500) NOT NULL,message VARCHAR(500) NOT NULL,company_id BIGINT(20) UNSIGNED NOT NULL,event_id BIGINT(20) UNSIGNED NOT NULL,object_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',PRIMARY KEY (uid),INDEX task_type_idx(task_type)) CHARACTER SET=utf8";
            // f_send_task holds queued send jobs. addresses, caption and message are required and
            // capped at 500 characters, and task_type is indexed so that jobs of one kind can be
            // selected. company_id and event_id are required but not checked against any table.
            worker.Execute(a);

            // таблица истории фоновых задач на отправку
            // Отправка SMS
            // Отправка Email
            a = "CREATE TABLE IF NOT EXISTS f_send_task_history(uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,create_time DATETIME NOT NULL,worked_time DATETIME NOT NULL,task_type INT(4) UNSIGNED NOT NULL,addresses VARCHAR(500) NOT NULL,files VARCHAR(500) NULL DEFAULT NULL,task_source VARCHAR(150) NULL DEFAULT NULL,caption VARCHAR(500) NOT NULL,message VARCHAR(500) NOT NULL,result VARCHAR(500) NOT NULL,company_id BIGINT(20) UNSIGNED NULL DEFAULT NULL,event_id BIGINT(20) UNSIGNED NULL DEFAULT NULL,object_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0', is_error TINYINT(1) NOT NULL DEFAULT '0',smpp_id varchar(255), dlvrd_status varchar(255), dlvrd_time datetime, PRIMARY KEY (uid),\tINDEX task_type_idx(task_type),\tINDEX create_time_idx (create_time),INDEX worked_time_idx (worked_time), index smpp_id_idx (smpp_id)) CHARACTER SET=utf8";
            // The history table mirrors the queue and adds worked_time, result, an is_error flag
            // and delivery columns. Its company_id and event_id may be NULL. Indexes cover task
            // type, both time columns and smpp_id, so a delivery report can find its row by
            // smpp_id.
            worker.Execute(a);

            // таблица маршрутов
            a = "CREATE TABLE IF NOT EXISTS f_routes (route_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,name TINYTEXT NOT NULL,company_id BIGINT UNSIGNED NOT NULL,PRIMARY KEY (route_id),INDEX company_id (company_id),CONSTRAINT FK_f_routes_f_users_company FOREIGN KEY (company_id) REFERENCES f_users_company (users_company_id)) CHARACTER SET=utf8";
            // f_routes needs f_users_company. It must come before f_routes_points and
            // f_routes_obj, which reference route_id.
            worker.Execute(a);

            //таблица точек маршрутов
            a = "CREATE TABLE IF NOT EXISTS f_routes_points (point_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,route_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',geo_id BIGINT(20) NOT NULL DEFAULT '0',PRIMARY KEY (point_id),INDEX route_id_geo_id (route_id, geo_id),INDEX FK_f_routes_points_f_geozones (geo_id),CONSTRAINT FK_f_routes_points_f_geozones FOREIGN KEY (geo_id) REFERENCES f_geozones (geo_id),CONSTRAINT FK_f_routes_points_f_routes FOREIGN KEY (route_id) REFERENCES f_routes (route_id)) CHARACTER SET=utf8";
            // Each route point ties a route to a zone through two foreign keys. The composite
            // index (route_id, geo_id) serves listing one route's points. route_id defaults to 0,
            // which the constraint accepts only if a route with id 0 exists.
            worker.Execute(a);

            //таблица объектов маршрутов
            a = "CREATE TABLE IF NOT EXISTS f_routes_obj (routes_obj_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,route_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',object_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',PRIMARY KEY (routes_obj_id),INDEX FK_f_routes_obj_f_routes (route_id),INDEX FK_f_routes_obj_f_objects (object_id),CONSTRAINT FK_f_routes_obj_f_routes FOREIGN KEY (route_id) REFERENCES f_routes (route_id),CONSTRAINT FK_f_routes_obj_f_objects FOREIGN KEY (object_id) REFERENCES f_objects (object_id)) CHARACTER SET=utf8";
            // f_routes_obj assigns objects to routes. Both foreign keys need their targets,
            // created above. Nothing makes a route/object pair unique, so the same assignment can
            // be stored twice.
            worker.Execute(a);

            // таблица огранечения скорости
            a = "CREATE TABLE IF NOT EXISTS f_speed_limit (speed_limit_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,name VARCHAR(255) NOT NULL DEFAULT '',max_speed INT(3) UNSIGNED NOT NULL DEFAULT '0',event_id BIGINT(20) UNSIGNED NOT NULL,company_id BIGINT(20) UNSIGNED NOT NULL,everywhere TINYINT(1) NOT NULL DEFAULT '0', min_speed INT(3) UNSIGNED NOT NULL DEFAULT '0', PRIMARY KEY (speed_limit_id),INDEX FK__f_events (event_id),INDEX FK__f_users_company (company_id),CONSTRAINT FK__f_events FOREIGN KEY (event_id) REFERENCES f_events (event_id),CONSTRAINT FK__f_users_company FOREIGN KEY (company_id) REFERENCES f_users_company (users_company_id)) CHARACTER SET=utf8";
            // f_speed_limit references both f_events and f_users_company. min_speed and max_speed
            // are unsigned, so negative values are rejected. The everywhere flag defaults to 0.
            worker.Execute(a);

            // таблица объектов огранечения скорости
            a = "CREATE TABLE IF NOT EXISTS f_speed_limit_obj (speed_limit_obj_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,speed_limit_id BIGINT(20) UNSIGNED NOT NULL,object_id BIGINT(20) UNSIGNED NOT NULL,PRIMARY KEY (speed_limit_obj_id),INDEX FK_f_speed_limit_obj_f_speed_limit (speed_limit_id),INDEX FK_f_speed_limit_obj_f_objects (object_id),CONSTRAINT FK_f_speed_limit_obj_f_objects FOREIGN KEY (object_id) REFERENCES f_objects (object_id),CONSTRAINT FK_f_speed_limit_obj_f_speed_limit FOREIGN KEY (speed_limit_id) REFERENCES f_speed_limit (speed_limit_id)) CHARACTER SET=utf8";
            // f_speed_limit_obj links a speed limit to an object and is placed after both tables.
            // Its two constraints require existing rows on both sides.
            worker.Execute(a);

            // таблица ограничения скорости geo-зоны
            a = "CREATE TABLE IF NOT EXISTS f_speed_limit_geo (speed_limit_geo_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,speed_limit_id BIGINT(20) UNSIGNED NOT NULL,geo_id BIGINT(20) NOT NULL,PRIMARY KEY (speed_limit_geo_id),INDEX FK__f_speed_limit (speed_limit_id),INDEX FK__f_geozones (geo_id),CONSTRAINT FK__f_speed_limit_2 FOREIGN KEY (speed_limit_id) REFERENCES f_speed_limit (speed_limit_id),CONSTRAINT FK__f_geozones_2 FOREIGN KEY (geo_id) REFERENCES f_geozones (geo_id)) CHARACTER SET=utf8";
            // Constraint names in InnoDB must be unique across the whole database. The _2 suffixes
            // therefore keep these names apart from any other constraint with the same base name.
            // geo_id stays signed to match f_geozones.
            worker.Execute(a);

            // таблица логов отчетов
            a = "CREATE TABLE IF NOT EXISTS f_logs_report_stats(uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,"+
                " srv_start DATETIME NULL DEFAULT NULL," +
                " srv_stop DATETIME NULL DEFAULT NULL," +
                " period_start DATETIME NULL DEFAULT NULL," +
                " period_stop DATETIME NULL DEFAULT NULL," +
                " obj_cnt INT(10) UNSIGNED NOT NULL DEFAULT '0'," +
                " rep_type VARCHAR(50) NOT NULL DEFAULT ''," +
                " user_uid BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',"+
                " PRIMARY KEY (uid), INDEX user_uid_srv_start_srv_stop (user_uid, srv_start, srv_stop))" +
                " CHARACTER SET=utf8";
            // f_logs_report_stats has one composite index that starts with user_uid, so per-user
            // report history by start and stop time can be read through it. rep_type defaults to
            // an empty string.
            worker.Execute(a);

            // таблица серверов Маяк 2
            a = "CREATE TABLE IF NOT EXISTS `f_m_2_servers` (" +
		        "`fms_id` INT(10) UNSIGNED NOT NULL AUTO_INCREMENT," +
		        "`fms_name` TINYTEXT," +
		        "`fms_ip` TINYTEXT," +
		        "`fms_db_port` TINYTEXT," +
                "`fms_db_name` TINYTEXT," +
		        "`fms_db_user` TINYTEXT," +
                "\t`fms_db_pass` TINYTEXT," +
		        " PRIMARY KEY (fms_id))" +
                " CHARACTER SET=utf8";
            // f_m_2_servers is standalone, with only fms_id as its key. The same fms_id column
            // name appears in f_m_2_net, but no foreign key links the two.
            worker.Execute(a);

            // таблица ТО
            a = "CREATE TABLE IF NOT EXISTS f_maintenance (maintenance_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,number INT(10) UNSIGNED NOT NULL DEFAULT '0',object_id BIGINT(20) UNSIGNED NOT NULL,date DATE NOT NULL,mileage INT(10) UNSIGNED NOT NULL DEFAULT '0',\tdescription TEXT NULL,company_id BIGINT(20) UNSIGNED NOT NULL,PRIMARY KEY (maintenance_id),INDEX FK_f_maintenance_f_objects (object_id),INDEX FK_f_maintenance_f_users_company (company_id),CONSTRAINT FK_f_maintenance_f_users_company FOREIGN KEY (company_id) REFERENCES f_users_company (users_company_id),CONSTRAINT FK_f_maintenance_f_objects FOREIGN KEY (object_id) REFERENCES f_objects (object_id)) CHARACTER SET=utf8";
            // f_maintenance references f_objects and f_users_company, so both must exist first.
            // date is a DATE column with no time part, and number and mileage default to 0.
            worker.Execute(a);

            // таблица базовых станций сети для ГЛОНАСС/GPS
            a = "CREATE TABLE IF NOT EXISTS f_gms_station (uid BIGINT NOT NULL AUTO_INCREMENT,mcc INT NOT NULL DEFAULT '0',mnc INT NOT NULL DEFAULT '0',lac INT NOT NULL DEFAULT '0',cellid INT NOT NULL DEFAULT '0',radius INT NOT NULL DEFAULT '0',lat DOUBLE NOT NULL DEFAULT '0',lon DOUBLE NOT NULL DEFAULT '0',create_time TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP, PRIMARY KEY (uid),INDEX mcc_mnc_lac_cellid (mcc, mnc, lac, cellid)) CHARACTER SET=utf8";
            // The composite index (mcc, mnc, lac, cellid) serves a lookup by all four values, or
            // by any leading part of them. create_time is filled by the server when an insert
            // leaves it out.
            worker.Execute(a);

            // таблица траннзитных серверов
            a = "CREATE TABLE IF NOT EXISTS f_transfer_servers (server_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,name VARCHAR(255) NOT NULL,proto TINYINT(1) NOT NULL,url VARCHAR(255) NOT NULL,login VARCHAR(50) NOT NULL,password VARCHAR(50) NOT NULL,proxy VARCHAR(50) NOT NULL DEFAULT '',proxy_login VARCHAR(50) NOT NULL DEFAULT '',proxy_password VARCHAR(50) NOT NULL DEFAULT '',last_change DATETIME NOT NULL,company_id BIGINT(20) UNSIGNED NOT NULL,active tinyint(1) default '1',err_text text,last_time datetime,m2m tinyint(1) default '0', disp_id varchar(255) default '', PRIMARY KEY (server_id),INDEX FK_f_transfer_servers_f_users_company (company_id),CONSTRAINT FK_f_transfer_servers_f_users_company FOREIGN KEY (company_id) REFERENCES f_users_company (users_company_id)) CHARACTER SET=utf8";
            // f_transfer_servers references f_users_company and must precede f_transfer_objects.
            // The active flag defaults to 1, m2m defaults to 0, and the three proxy columns
            // default to empty strings.
            worker.Execute(a);

            // Таблица объектов транзитных серверов
            a = "CREATE TABLE IF NOT EXISTS f_transfer_objects (server_id BIGINT(20) UNSIGNED NOT NULL,object_ident VARCHAR(100) NOT NULL,last_point BIGINT(20) UNSIGNED NOT NULL,last_send_time DATETIME NULL DEFAULT NULL,INDEX FK_f_transfer_objects_f_transfer_servers (server_id),CONSTRAINT FK_f_transfer_objects_f_transfer_servers FOREIGN KEY (server_id) REFERENCES f_transfer_servers (server_id)) CHARACTER SET=utf8";
            // f_transfer_objects has no primary key. Its one constraint ties each row to an
            // existing transfer server. last_send_time may be NULL, but last_point is required.
            worker.Execute(a);

            // таблица зон с/х работ
            a = "CREATE TABLE IF NOT EXISTS f_agriculture (agriculture_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,name VARCHAR(100) NOT NULL,color VARCHAR(100) NOT NULL,company_id BIGINT(20) UNSIGNED NOT NULL,PRIMARY KEY (agriculture_id),INDEX FK_f_agriculture_f_users_company (company_id),CONSTRAINT FK_f_agriculture_f_users_company FOREIGN KEY (company_id) REFERENCES f_users_company (users_company_id)) CHARACTER SET=utf8";
            // f_agriculture belongs to a company through its foreign key. It is created just
            // before f_agriculture_geo, which points at agriculture_id.
            worker.Execute(a);

            // таблица связи зон с/х работ
            a = "CREATE TABLE IF NOT EXISTS f_agriculture_geo (agriculture_id BIGINT(20) UNSIGNED NOT NULL,geo_id BIGINT(20) NOT NULL,INDEX FK_f_agriculture_geo_f_agriculture (agriculture_id),INDEX FK_f_agriculture_geo_f_geozones (geo_id),CONSTRAINT FK_f_agriculture_geo_f_agriculture FOREIGN KEY (agriculture_id) REFERENCES f_agriculture (agriculture_id),CONSTRAINT FK_f_agriculture_geo_f_geozones FOREIGN KEY (geo_id) REFERENCES f_geozones (geo_id)) CHARACTER SET=utf8";
            // Each row links an agriculture record to a zone. Both constraints need their targets,
            // and the link itself has no key, so repeated pairs are possible.
            worker.Execute(a);

            // таблица БК
            a = "CREATE TABLE IF NOT EXISTS f_bb (oid BIGINT(20) UNSIGNED NOT NULL, day DATETIME NOT NULL,\tbb TINYINT(3) UNSIGNED NULL DEFAULT NULL, UNIQUE INDEX oid_day (oid, day)) CHARACTER SET=utf8";
            // The UNIQUE index on (oid, day) allows one row per object per day. A second insert
            // for the same object and day is rejected. bb is an unsigned TINYINT, so it ranges
            // from 0 to 255 or is NULL.
            worker.Execute(a);


            // таблица сообщений от не опознанных устройств
            a = "CREATE TABLE IF NOT EXISTS f_d_unknown(id BIGINT(20) NOT NULL AUTO_INCREMENT," +
                "oid VARCHAR(50) NULL DEFAULT '0'," +
                "paket TEXT NULL DEFAULT NULL," +
                "s_time TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP," +
                "PRIMARY KEY (id)" +
                ") CHARACTER SET=utf8";
            // f_d_unknown takes rows from devices that match no object. oid is therefore text, not
            // a numeric id. s_time is filled by the server when an insert omits it.
            worker.Execute(a);

            // таблица прицепов
            a = "CREATE TABLE IF NOT EXISTS f_trailers (trailer_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,name VARCHAR(255) NOT NULL,width DOUBLE NOT NULL DEFAULT '0',"+
                "rfid BIGINT(16) UNSIGNED NOT NULL,company_id BIGINT(20) UNSIGNED NOT NULL, norma_fuel double not null default '0', cost double not null default '0',"+
                " max_speed float not null default '0',"+
                " PRIMARY KEY (trailer_id),INDEX FK_f_trailers_f_users_company (company_id),CONSTRAINT FK_f_trailers_f_users_company FOREIGN KEY (company_id) REFERENCES f_users_company (users_company_id)) CHARACTER SET=utf8";
            // rfid is a required BIGINT UNSIGNED, and the (16) is only a display width. The table
            // references f_users_company and must precede f_trailers_obj.
            worker.Execute(a);

            // таблица сцепок машин/прицепов
            a = "CREATE TABLE IF NOT EXISTS f_trailers_obj (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,trailer_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',object_id BIGINT(20) UNSIGNED NULL DEFAULT NULL,date DATETIME NULL DEFAULT NULL,PRIMARY KEY (uid),INDEX FK_f_trailers_obj_f_objects (object_id),INDEX FK_f_trailers_obj_f_trailers (trailer_id),CONSTRAINT FK_f_trailers_obj_f_objects FOREIGN KEY (object_id) REFERENCES f_objects (object_id),CONSTRAINT FK_f_trailers_obj_f_trailers FOREIGN KEY (trailer_id) REFERENCES f_trailers (trailer_id)) CHARACTER SET=utf8";
            // f_trailers_obj joins trailers and objects. object_id is nullable, and a NULL value
            // passes the foreign key, so a row can name a trailer with no object. trailer_id
            // defaults to 0, which the constraint accepts only if a trailer with id 0 exists.
            worker.Execute(a);

            // таблица объектов для команд
            a = "CREATE TABLE IF NOT EXISTS f_command_msg (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,object_id BIGINT(20) UNSIGNED NOT NULL,date_create DATETIME NOT NULL,date_io DATETIME NULL DEFAULT NULL,`type` TINYINT(1) UNSIGNED NOT NULL,user_id BIGINT(20) UNSIGNED NOT NULL,message TEXT NOT NULL,channel TINYINT(1) UNSIGNED NOT NULL,PRIMARY KEY (uid), index type_idx(type), index date_create_channel(date_create, channel), last_change DATETIME NULL DEFAULT '2010-01-01 00:00:00', INDEX FK__f_objects (object_id),INDEX object_id_last_change (last_change, object_id), CONSTRAINT FK__f_objects FOREIGN KEY (object_id) REFERENCES f_objects (object_id)) CHARACTER SET=utf8";
            // MySQL lets column and index definitions mix inside CREATE TABLE, so last_change,
            // written after the first index, is still an ordinary column. The
            // object_id_last_change index starts with last_change, which makes it useful for
            // time-range scans. object_id must match an existing object.
            worker.Execute(a);

            // таблица водителей
            a = "CREATE TABLE IF NOT EXISTS f_drivers (driver_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,name VARCHAR(100) NOT NULL DEFAULT '0',company_id BIGINT(20) UNSIGNED NOT NULL,birthday DATE NULL DEFAULT NULL,rfid VARCHAR(50) NULL DEFAULT NULL,tel_number VARCHAR(25) NULL DEFAULT NULL,tel_number_other VARCHAR(25) NULL DEFAULT NULL,passport VARCHAR(255) NULL DEFAULT NULL,address VARCHAR(255) NULL DEFAULT NULL,position VARCHAR(100) NULL DEFAULT NULL,brigade VARCHAR(100) NULL DEFAULT NULL,empl_code VARCHAR(50) NULL DEFAULT NULL,driver_license VARCHAR(20) NULL DEFAULT NULL,grade VARCHAR(50) NULL DEFAULT NULL,category VARCHAR(20) NULL DEFAULT NULL,photo VARCHAR(255) NULL DEFAULT NULL,PRIMARY KEY (driver_id),INDEX FK_f_drivers_f_users_company (company_id),CONSTRAINT FK_f_drivers_f_users_company FOREIGN KEY (company_id) REFERENCES f_users_company (users_company_id)) CHARACTER SET=utf8";
            // f_drivers belongs to a company. It has to exist before f_tasks and f_driver_obj,
            // which both reference driver_id. Apart from name, every descriptive column is
            // optional.
            worker.Execute(a);

            //Таблица фоток
            a = "CREATE TABLE IF NOT EXISTS f_photo (uid BIGINT UNSIGNED NOT NULL AUTO_INCREMENT, object_id BIGINT UNSIGNED NOT NULL, ph_time DATETIME NOT NULL, lat DOUBLE NOT NULL DEFAULT '0', lon DOUBLE NOT NULL DEFAULT '0', ph_name TINYTEXT NULL, ddt INT(10) UNSIGNED NULL DEFAULT NULL, PRIMARY KEY (uid), INDEX object_id_ph_time (object_id, ph_time))" +
                " CHARACTER SET=utf8";
            // f_photo has no foreign key to f_objects. The composite (object_id, ph_time) index
            // serves fetching one object's photos by time.
            worker.Execute(a);

            //Таблица хранения продленных месяцев хранения данных для объектов
            a = "CREATE TABLE IF NOT EXISTS f_object_extend_storage (oid BIGINT(20) UNSIGNED NOT NULL,ext_month INT NOT NULL,UNIQUE INDEX oid_idx(oid),CONSTRAINT FK_f_object_extend_storage_f_objects FOREIGN KEY (oid) REFERENCES f_objects (object_id) ON DELETE CASCADE)" +
                " CHARACTER SET=utf8";
            // This is the only constraint written out in this method with ON DELETE CASCADE.
            // Deleting an object removes its row here automatically, while the other foreign keys
            // to f_objects refuse the delete. The UNIQUE index on oid keeps one ext_month value
            // per object.
            worker.Execute(a);

            // таблица заданий
            a = "CREATE TABLE IF NOT EXISTS f_tasks (task_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,name VARCHAR(255) NOT NULL,company_id BIGINT(20) UNSIGNED NOT NULL,object_id BIGINT(20) UNSIGNED NOT NULL,date_start DATETIME NOT NULL,date_finish DATETIME NOT NULL,driver_id BIGINT(20) UNSIGNED NULL DEFAULT NULL,eat_start TIME NULL DEFAULT NULL,eat_finish TIME NULL DEFAULT NULL,deviation INT(11) NOT NULL DEFAULT '0',downtime TINYINT(1) NOT NULL DEFAULT '0',downtime_in_task TINYINT(1) NOT NULL DEFAULT '0',date_relative TINYINT(1) NOT NULL DEFAULT '0',control_departure TINYINT(1) NOT NULL DEFAULT '0',view_events TINYINT(1) NOT NULL DEFAULT '0',downtime_value INT(11) NOT NULL DEFAULT '0',points_in_series TINYINT(4) NOT NULL DEFAULT '0', days varchar(50) default '', PRIMARY KEY (task_id),INDEX FK_f_tasks_f_users_company (company_id),INDEX FK_f_tasks_f_objects (object_id),INDEX FK_f_tasks_f_drivers (driver_id),CONSTRAINT FK_f_tasks_f_drivers FOREIGN KEY (driver_id) REFERENCES f_drivers (driver_id),CONSTRAINT FK_f_tasks_f_objects FOREIGN KEY (object_id) REFERENCES f_objects (object_id),CONSTRAINT FK_f_tasks_f_users_company FOREIGN KEY (company_id) REFERENCES f_users_company (users_company_id)) CHARACTER SET=utf8";
            // f_tasks references f_drivers, f_objects and f_users_company. driver_id is nullable,
            // so a task with no driver passes its constraint. The flag and count columns all
            // default to 0, and days defaults to an empty string.
            worker.Execute(a);

            // таблица точек заданий
            a = "CREATE TABLE IF NOT EXISTS f_tasks_points (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,task_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',geo_id BIGINT(20) NOT NULL DEFAULT '0',date_start DATETIME NULL DEFAULT NULL,date_finish DATETIME NULL DEFAULT NULL,`index` TINYINT(3) UNSIGNED NOT NULL DEFAULT '0',PRIMARY KEY (uid),INDEX FK_f_tasks_points_f_geozones (geo_id),INDEX FK_f_tasks_points_f_tasks (task_id),CONSTRAINT FK_f_tasks_points_f_geozones FOREIGN KEY (geo_id) REFERENCES f_geozones (geo_id),CONSTRAINT FK_f_tasks_points_f_tasks FOREIGN KEY (task_id) REFERENCES f_tasks (task_id)) CHARACTER SET=utf8";
            // Task points belong to a task and a zone. index is backticked because INDEX is a
            // reserved word. It is an unsigned TINYINT, so values run from 0 to 255.
            worker.Execute(a);

            // таблица конструкторов отчетов
            a = "CREATE TABLE IF NOT EXISTS f_constructor_report (uid BIGINT(20) NOT NULL AUTO_INCREMENT,company_id BIGINT(20) NOT NULL DEFAULT '0',name VARCHAR(255) NOT NULL,split VARCHAR(255) NOT NULL,caption TEXT NOT NULL,`rows` TEXT NOT NULL,land TINYINT(1) NOT NULL DEFAULT '0',PRIMARY KEY (uid)) CHARACTER SET=utf8";
            // rows is backticked because ROWS is a reserved word in newer MySQL versions.
            // company_id defaults to 0 and is not constrained.
            worker.Execute(a);

            // f_users_groups_rep lists report ids per user group. Its foreign key needs
            // f_users_groups, which was created well above. rep_id is text, not a number.
            a = "CREATE TABLE IF NOT EXISTS `f_users_groups_rep` (" +
                "`users_groups_id` BIGINT(20) UNSIGNED NOT NULL," +
                "`rep_id` VARCHAR(50) NOT NULL," +
                "INDEX `FK_f_users_groups_rep_f_users_groups` (`users_groups_id`)," +
                "CONSTRAINT `FK_f_users_groups_rep_f_users_groups` FOREIGN KEY (`users_groups_id`) REFERENCES `f_users_groups` (`users_groups_id`))" +
                " CHARACTER SET=utf8";
            worker.Execute(a);

            // таблица email отчетов
            a = "CREATE TABLE IF NOT EXISTS f_email_report(uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,`send_hour` INT(4) UNSIGNED NOT NULL DEFAULT '0',`report_period` INT(4) UNSIGNED NOT NULL DEFAULT '0',`emails` TEXT NOT NULL,`form` VARCHAR(50) NOT NULL DEFAULT 'pdf',`name` VARCHAR(255) NOT NULL DEFAULT '',`timezone` VARCHAR(255) NOT NULL DEFAULT '0',`last_send` DATETIME NOT NULL DEFAULT '2001-01-01 00:00:00',`company_id` BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',`rep_types` TEXT NOT NULL,`lang` VARCHAR(50) NOT NULL DEFAULT 'en-us',PRIMARY KEY (`uid`),INDEX `company_id` (`company_id`)) CHARACTER SET=utf8";
            worker.Execute(a);

            // f_email_objs lists the objects for each email report. It has no constraints, and
            // only email_uid is indexed, so looking up the reports for a given object scans the
            // table.
            a = "CREATE TABLE IF NOT EXISTS `f_email_objs`(`email_uid` BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',`obj_uid` BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',INDEX `email_uid` (`email_uid`)) CHARACTER SET=utf8";
            worker.Execute(a);

            // таблица ошибочных входов
            a = "CREATE TABLE IF NOT EXISTS f_fail_login (user_id BIGINT(20) NOT NULL,login VARCHAR(255) NOT NULL,try_count INT(11) NOT NULL, last_try DATETIME NOT NULL, INDEX user_id_idx(user_id)) CHARACTER SET=utf8";
            // f_fail_login indexes user_id without making it unique, so the schema itself does not
            // keep one row per user.
            worker.Execute(a);

            // f_events_objects ties events to objects by name of parameter. It has no foreign
            // keys, and only object_id is indexed besides the key.
            a = "CREATE TABLE IF NOT EXISTS f_events_objects(events_objects_id BIGINT NOT NULL AUTO_INCREMENT,event_id BIGINT NOT NULL DEFAULT '0',object_id BIGINT NOT NULL DEFAULT '0',param_name VARCHAR(255) NOT NULL DEFAULT '',INDEX object_id(object_id),PRIMARY KEY (events_objects_id)) CHARACTER SET=utf8";
            worker.Execute(a);


            // Everything inside this block runs only when WebStatic.isRNIS is true. On a database
            // where the flag was off, these tables, the added columns and action ids 72 to 77 do
            // not exist. Because the CREATE statements are idempotent, a later run with the flag
            // on adds the tables then.
            if (WebStatic.isRNIS)
            {
                // f_subsystems is created first in the block so that the insert loop below has a
                // target.
                a = "CREATE TABLE IF NOT EXISTS f_subsystems(uid BIGINT NOT NULL AUTO_INCREMENT,name VARCHAR(255) NOT NULL DEFAULT '', sys_type_name VARCHAR(50) NOT NULL DEFAULT '' ,PRIMARY KEY (uid)) CHARACTER SET=utf8";
                worker.Execute(a);

                // f_rnis_files attaches files to owners through the pair (owner_uid, owner_type),
                // indexed in that order, with no foreign key. doc_type defaults to 3.
                a = "CREATE TABLE IF NOT EXISTS f_rnis_files(uid BIGINT NOT NULL AUTO_INCREMENT, file_name VARCHAR(255) NOT NULL DEFAULT '', file_path VARCHAR(255) NOT NULL DEFAULT '', doc_name VARCHAR(255) NOT NULL DEFAULT '', owner_type int(4) not null, owner_uid bigint(20) not null, doc_date varchar(255), doc_end_date varchar(255),doc_type int(4) not null default '3', PRIMARY KEY (uid),INDEX owner_uid_type_idx(owner_uid,owner_type)) CHARACTER SET=utf8";
                worker.Execute(a);

                a = "CREATE TABLE IF NOT EXISTS f_rnis_district(uid BIGINT NOT NULL AUTO_INCREMENT, name VARCHAR(255) NOT NULL DEFAULT '', PRIMARY KEY (uid)) CHARACTER SET=utf8";
                worker.Execute(a);

                // f_rnis_balansowner refers to a district through distr_uid, which is required but
                // not constrained.
                a = "CREATE TABLE IF NOT EXISTS f_rnis_balansowner(uid BIGINT NOT NULL AUTO_INCREMENT, name VARCHAR(255) NOT NULL DEFAULT '',ogrn VARCHAR(255) DEFAULT '', inn VARCHAR(255) DEFAULT '', kpp VARCHAR(255) DEFAULT '', address  VARCHAR(255) DEFAULT '', phone VARCHAR(255) DEFAULT '', distr_uid bigint(20) not null, PRIMARY KEY (uid)) CHARACTER SET=utf8";
                worker.Execute(a);

                // f_users_rnis_visible is indexed only on grp_uid, so reading what one group can
                // see is direct, while a search by element scans the table.
                a = "CREATE TABLE IF NOT EXISTS f_users_rnis_visible(grp_uid BIGINT NOT NULL, elem_uid BIGINT NOT NULL, elem_type INT(4) NOT NULL, INDEX grp_uid_type_idx(grp_uid)) CHARACTER SET=utf8";
                worker.Execute(a);

                a = "CREATE TABLE IF NOT EXISTS `f_users_groups_ref` (`users_groups_id` BIGINT(20) UNSIGNED NOT NULL,`ref_id` VARCHAR(50) NOT NULL,INDEX grp_uid_idx(users_groups_id)) CHARACTER SET=utf8";
                worker.Execute(a);

                // f_rnis_stat has an index leading with stat_day and then subsys_id, which serves
                // per-day queries, and a separate index for per-object lookups.
                a = "CREATE TABLE IF NOT EXISTS `f_rnis_stat` (stat_day datetime NOT NULL, subsys_id bigint(20) not null, oid bigint(20) NOT NULL, alarm_count int, speed_count int, dist double, INDEX day_idx(stat_day,subsys_id), index oid_idx(oid)) CHARACTER SET=utf8";
                worker.Execute(a);

                a = "CREATE TABLE IF NOT EXISTS `f_rnis_stat_subsys` (stat_day datetime NOT NULL, subsys_id bigint(20) not null, obj_count int, INDEX day_idx(stat_day,subsys_id)) CHARACTER SET=utf8";
                worker.Execute(a);

                // Each dictionary entry becomes one f_subsystems row: the key goes to
                // sys_type_name and the value to name. f_subsystems has only an auto-increment
                // key, so nothing in the schema prevents the same entry from being stored twice.
                foreach(KeyValuePair<string,string> sub in WebStatic.rnisSubSystems )
                {
                   worker.Insert("f_subsystems", new List<string>() { "name", "sys_type_name" }, new List<string>() { sub.Value, sub.Key });
                }

                // These AlterTableAdd calls change tables created earlier in this method
                // (f_users_groups, f_groups, f_objects and f_schedules), so they must stay after
                // those CREATE statements.
                worker.AlterTableAdd("f_users_groups", "sub_sys_uid", "bigint", false, "0");
                worker.AlterTableAdd("f_groups", "sub_sys_uid", "bigint", true, "0");

                worker.AlterTableAdd("f_objects", "distr_uid", "bigint", false, "0");
                worker.AlterTableAdd("f_objects", "owner_uid", "bigint", false, "0");

                worker.AlterTableAdd("f_schedules", "workdays", "text", true, "");
                worker.AlterTableAdd("f_schedules", "is_work_shed", "tinyint(1)", false, "0");

                // Fills exactly the ids 72 to 77 that the main action-type list leaves out, so the
                // ids stay unique in f_users_actions_type across both lists.
                a = "INSERT INTO `f_users_actions_type` (`users_actions_type_id`, `users_actions_type_name`) VALUES \r\n" +
                @"                (72, 'DistrictCreate'),
                (73, 'DistrictChange'),
                (74, 'DistrictDelete'),
                (75, 'OwnerCreate'),
                (76, 'OwnerChange'),
                (77, 'OwnerDelete');";
                worker.Execute(a);


            }

            // f_user_command is indexed on (company_id, protocol_id), so commands for one company
            // and protocol can be listed together. It has no foreign keys.
            a = "CREATE TABLE IF NOT EXISTS f_user_command(command_id BIGINT(20) NOT NULL AUTO_INCREMENT,name VARCHAR(255) NOT NULL,company_id BIGINT(20) NOT NULL,protocol_id BIGINT(20) NOT NULL,cmd_text VARCHAR(255) NULL DEFAULT NULL, PRIMARY KEY (command_id),INDEX company_id_protocol_id (company_id, protocol_id)) CHARACTER SET=utf8";
            worker.Execute(a);

            // The next four statements come from constants on other types, so the SQL for those
            // tables is kept and changed there. They run after the company, object and sensor
            // tables exist.
            worker.Execute(NORTALIN.Base.apiLogging.create_query);
            worker.Execute(NORTALIN.Sensors.f_sensor_distance.table_create);
            worker.Execute(NORTALIN.ReportStructure.reportTemplate.create_query);
            worker.Execute(NORTALIN.Sensors.f_sensor_motohours.table_create);

            //Таблица Зоны пролива
            worker.Execute(geoZones.fmFuelingZoneControl.create_table);
            // The second zone-control statement runs right after the first, once both f_objects
            // and f_geozones already exist.
            worker.Execute(geoZones.fmFuelingZoneControl.create_obj_table);

            // Ids 84 to 86 continue after 83, the highest id in the main list, so they keep
            // users_actions_type_id unique.
            a = "INSERT INTO `f_users_actions_type` (`users_actions_type_id`, `users_actions_type_name`) VALUES \r\n" +
                @"                (84, 'FuelingzoneControlCreate'),
                (85, 'FuelingzoneControlChange'),
                (86, 'FuelingzoneControlDelete');";
            worker.Execute(a);

            // The two f_sensors_nulls tables are created without foreign keys. Each is indexed on
            // the columns that identify its rows.
            worker.Execute("create table if not exists f_sensors_nulls(sensor_id BIGINT(20) UNSIGNED NULL DEFAULT NULL, INDEX sensor_id(sensor_id)) CHARACTER SET=utf8");
            worker.Execute("create table if not exists f_sensors_nulls2(object_id BIGINT(20) UNSIGNED NULL DEFAULT NULL,protocol_sensor_id BIGINT(20) UNSIGNED NOT NULL, INDEX object_id_protocol_sensor_id (object_id, protocol_sensor_id)) CHARACTER SET=utf8");

            // таблица водителей объекта
            a = "CREATE TABLE IF NOT EXISTS f_driver_obj (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,driver_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',object_id BIGINT(20) UNSIGNED NULL DEFAULT NULL,date DATETIME NULL DEFAULT NULL,PRIMARY KEY (uid),INDEX FK_f_driver_obj_f_objects (object_id),INDEX FK_f_driver_obj_f_trailers (driver_id),INDEX object_id_date(object_id,date),CONSTRAINT FK_f_driver_obj_f_objects FOREIGN KEY (object_id) REFERENCES f_objects (object_id),CONSTRAINT FK_f_driver_obj_f_drivers FOREIGN KEY (driver_id) REFERENCES f_drivers (driver_id)) CHARACTER SET=utf8";
            // The index named FK_f_driver_obj_f_trailers covers driver_id, the column used by the
            // f_drivers constraint. object_id is nullable and passes its foreign key when NULL.
            // The (object_id, date) index serves finding an object's drivers by time.
            worker.Execute(a);


            //Таблица суточной информации
            worker.Execute(NORTALIN.ReportStructure.SystemDayInf.table_create);
            //Таблица суточной информации для прототипов
            worker.Execute(NORTALIN.ReportStructure.SystemDayInf.table_proto_create);
            //Таблица суточного числа точек объектов (objPointsInfo)
            worker.Execute("CREATE TABLE IF NOT EXISTS f_objects_day_stats (object_id BIGINT(20) UNSIGNED NOT NULL, day DATETIME NOT NULL, points INT(11) NOT NULL DEFAULT '0', INDEX day_object (day, object_id)) CHARACTER SET=utf8");

            // Таблица логов управления терминалом
            worker.Execute(NORTALIN.Base.LoggingTerminalSource.tableCreateQuery);

            // Both composite-sensor tables are created by their own types through the same worker.
            // The sensor table is created before the element table.
            CompositSensor.FCompositSensor.CreateTable(worker);
            CompositSensor.FCompositElement.CreateTable(worker);

            // таблица привязки карт к объектам
            a = "CREATE TABLE IF NOT EXISTS f_rfid_to_object (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,rfid BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',object_id BIGINT(20) UNSIGNED NULL DEFAULT NULL,date DATETIME NULL DEFAULT NULL,PRIMARY KEY (uid),INDEX object_id_date(object_id,date)) CHARACTER SET=utf8";
            // f_rfid_to_object has no foreign keys, unlike f_driver_obj. Its (object_id, date)
            // index serves looking up an object's card assignments over time.
            worker.Execute(a);

            // Таблица с настройками конструкторов
            a = "CREATE TABLE IF NOT EXISTS f_report_designer (" +
                "report_guid VARCHAR(36) NOT NULL, " +
                "report_name VARCHAR(255) NOT NULL, " +
                "report_structure MEDIUMTEXT NOT NULL, " +
                "company_id BIGINT UNSIGNED NOT NULL, " +
                "PRIMARY KEY (report_guid), " +
                "INDEX company_id (company_id))" +
                " CHARACTER SET=utf8";
            // report_guid is the primary key and is 36 characters wide, the default
            // Guid.ToString() length. report_structure is MEDIUMTEXT so that large designs fit.
            worker.Execute(a);

            // таблица диагностики механизмов
            a = NORTALIN.Sensors.f_sensor_act.table_create;
            // The statement text comes from f_sensor_act.table_create, so that table's definition
            // is kept on that type.
            worker.Execute(a);

            // таблица ограничений для пользовательского api метод 1 - получение объектов
            a = "CREATE TABLE IF NOT EXISTS f_extapi1 (user_id BIGINT(20) UNSIGNED NOT NULL, method_name VARCHAR(20) NOT NULL, last_time DATETIME NOT NULL, PRIMARY KEY (user_id, method_name))" +
                " CHARACTER SET=utf8"; 
            // The primary key (user_id, method_name) keeps one last_time per user and method. A
            // second row for the same pair is rejected.
            worker.Execute(a);
            a = "CREATE TABLE IF NOT EXISTS f_objects_blocks_ml (oid BIGINT(20) UNSIGNED NOT NULL DEFAULT '0', b_time TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP," +
                "\tPRIMARY KEY (oid))" +
                " CHARACTER SET=utf8";
            // oid is the primary key, so each object has at most one row here. b_time is filled by
            // the server when an insert omits it.
            worker.Execute(a);
            // These two rows go in last, after every table exists. The version value is
            // BaseVersion, and key in f_server_properties is not unique, so the schema does not
            // prevent a second version row.
            worker.Insert("f_server_properties", new List<string> { "key", "value" }, new List<string> { "version", BaseVersion });
            // SessionTime is stored as the string "5", because Insert takes every value as a
            // string and the value column is TEXT.
            worker.Insert("f_server_properties", new List<string> { "key", "value" }, new List<string> { "SessionTime", "5" });
        }
        #endregion
    }
}

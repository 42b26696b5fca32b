using System;
using NORTALIN.Web;


namespace NORTALIN.Base
{
    /// <summary>
    /// Содержит действия, которые может вносить клент.
    /// </summary>
    [Serializable]
    public enum fmLogAction
    {
        #region Компания CompanyCreate=1 - 3
        /// <summary>
        /// Создание компании.
        /// </summary>
        CompanyCreate = 1,
        /// <summary>
        /// Изменение компании.
        /// </summary>
        CompanyChange = 2,
        /// <summary>
        /// Удаление компании.
        /// </summary>
        CompanyDelete = 3,
        #endregion

        #region Права юзеров PermissionCreate=4 - 6
        /// <summary>
        /// создание прав доступа.
        /// </summary>
        PermissionCreate = 4,
        /// <summary>
        /// Изменение прав доступа.
        /// </summary>
        PermissionChange = 5,
        /// <summary>
        /// Удаление прав доступа.
        /// </summary>
        PermissionDelete = 6,
        #endregion

        #region Группы юзеров GroupUserCreate=7 - 9
        /// <summary>
        /// создание группы пользователей.
        /// </summary>
        GroupUserCreate = 7,
        /// <summary>
        /// Изменение группы пользователей.
        /// </summary>
        GroupUserChange = 8,
        /// <summary>
        /// Удаление группы пользователей.
        /// </summary>
        GroupUserDelete = 9,

        #endregion

        #region Пользователи UserCreate=10 - 12
        /// <summary>
        /// Создание нового пользователя.
        /// </summary>
        UserCreate = 10,
        /// <summary>
        /// Изменение существующего пользователя.
        /// </summary>
        UserChange = 11,
        /// <summary>
        /// Удаление существующего пользователя.
        /// </summary>
        UserDelete = 12,
        #endregion

        #region Объекты ObjectCreate=13 - 15
        /// <summary>
        /// Создание нового объекта
        /// </summary>
        ObjectCreate = 13,
        /// <summary>
        /// Изменение существующего объекта.
        /// </summary>
        ObjectChange = 14,
        /// <summary>
        /// Удаление существующего объекта.
        /// </summary>
        ObjectDelete = 15,
        #endregion

        #region Группы объектов GroupObjectCreate=16 - 18
        /// <summary>
        /// Создание новой группы объектов
        /// </summary>
        GroupObjectCreate = 16,
        /// <summary>
        /// Изменение существующей группы объектов
        /// </summary>
        GroupObjectChange = 17,
        /// <summary>
        /// Удаление существующей группы объектов
        /// </summary>
        GroupObjectDelete = 18,
        #endregion

        #region Группы Безопасных зон GroupGeozoneCreate=19 - 21
        /// <summary>
        /// Создание новой группы безопасных зон.
        /// </summary>
        GroupGeozoneCreate = 19,
        /// <summary>
        /// Изменение существующей группы безопасных зон.
        /// </summary>
        GroupGeozoneChange = 20,
        /// <summary>
        /// Удаление существующей группы безопасных зон.
        /// </summary>
        GroupGeozoneDelete = 21,
        #endregion

        #region Безопасные зоны GeozoneCreate=22 - 24
        /// <summary>
        /// Создание новой безопасной зоны.
        /// </summary>
        GeozoneCreate = 22,
        /// <summary>
        /// Изменение существующей безопасной зоны.
        /// </summary>
        GeozoneChange = 23,
        /// <summary>
        /// Удаление существующей безопасной зоны.
        /// </summary>
        GeozoneDelete = 24,
        #endregion

        #region Датчики AllSensorsDelete=25 - 28
        /// <summary>
        /// Удаление всех датчиков у выбранного объекта.
        /// </summary>
        AllSensorsDelete = 25,
        /// <summary>
        /// Создание датчика.
        /// </summary>
        SensorCreate = 26,
        /// <summary>
        /// Удаление датчика.
        /// </summary>
        SensorDelete = 27,
        /// <summary>
        /// Изменение датчика.
        /// </summary>
        SensorChange = 28,
        #endregion

        #region События EventCreate=29 - 31
        /// <summary>
        /// Создание нового события.
        /// </summary>
        EventCreate = 29,
        /// <summary>
        /// Изменение события.
        /// </summary>
        EventChange = 30,
        /// <summary>
        /// Удаление события.
        /// </summary>
        EventDelete = 31,
        #endregion

        #region Зоны контроля GeozoneControlCreate=32 - 34
        /// <summary>
        /// Создание зоны контроля.
        /// </summary>
        GeozoneControlCreate = 32,
        /// <summary>
        /// Изменение зоны контроля.
        /// </summary>
        GeozoneControlChange = 33,
        /// <summary>
        /// Удаление зоны контроля.
        /// </summary>
        GeozoneControlDelete = 34,
        #endregion

        #region Графики ScheduleCreate=35 - 37
        /// <summary>
        /// Создание нового графика.
        /// </summary>
        ScheduleCreate = 35,
        /// <summary>
        /// Изменение графика.
        /// </summary>
        ScheduleChange = 36,
        /// <summary>
        /// Удаление графика.
        /// </summary>
        ScheduleDelete = 37,
        #endregion

        #region Аккаунты AccountCreate=38 - 39
        /// <summary>
        /// Создание аккаунта.
        /// </summary>
        AccountCreate = 38,

        /// <summary>
        /// Изменение аккаунта.
        /// </summary>
        AccountChange = 39,
        #endregion

        #region Блокировка пользователей
        /// <summary>
        /// Блокировка пользователя.
        /// </summary>
        UserBlockedBilling = 40,

        /// <summary>
        /// Разблокировка пользователя.
        /// </summary>
        UserUnBlockedBilling = 41,
        #endregion
        #region Маршруты RouteCreate=42 - 44
        /// <summary>
        /// Создание маршрута.
        /// </summary>
        RouteCreate = 42,
        /// <summary>
        /// Изменение маршрута.
        /// </summary>
        RouteChange = 43,
        /// <summary>
        /// Удаление маршрута.
        /// </summary>
        RouteDelete = 44,
        #endregion
        #region Зоны ограничения скорости SpeedLimitCreate=45 - 47
        /// <summary>
        /// Создание зоны.
        /// </summary>
        SpeedLimitCreate = 45,

        /// <summary>
        /// Изменение зоны.
        /// </summary>
        SpeedLimitChange = 46,

        /// <summary>
        /// Удаление зоны.
        /// </summary>
        SpeedLimitDelete = 47,
        #endregion
        #region Техническое обслуживание MaintenanceCreate=48 - 50
        /// <summary>
        /// создание тех обслуживания
        /// </summary>
        MaintenanceCreate = 48,

        /// <summary>
        /// изменение тех обслуживания
        /// </summary>
        MaintenanceChange = 49,

        /// <summary>
        /// удаление тех обслуживания
        /// </summary>
        MaintenanceDelete = 50,
        #endregion
        #region Техническое сельхоз оборудование AgricultureCreate=51 - 53
        /// <summary>
        /// создание сельхоз оборудования
        /// </summary>
        AgricultureCreate = 51,
        /// <summary>
        /// Изменение сельхоз оборудования
        /// </summary>
        AgricultureChange = 52,

        /// <summary>
        /// Удаление сельхоз оборудования
        /// </summary>
        AgricultureDelete = 53,
        #endregion
        #region Ретранслации объектов RetranslationCreate=54 - 56
        /// <summary>
        /// Создание ретранслации.
        /// </summary>
        RetranslationCreate=54,

        /// <summary>
        /// Изменение ретранслации.
        /// </summary>
        RetranslationChange=55,

        /// <summary>
        /// Удаление ретранслации
        /// </summary>
        RetranslationDelete=56,
        #endregion
        #region Прицепы TrailerCreate=57 - 59
        /// <summary>
        /// Создание прицепа.
        /// </summary>
        TrailerCreate = 57,

        /// <summary>
        /// Изменение прицепа.
        /// </summary>
        TrailerChange = 58,

        /// <summary>
        /// Удаление прицепа.
        /// </summary>
        TrailerDelete = 59,
        #endregion
        /// <summary>
        /// The explicit number pins each member to a fixed value, so moving members or inserting
        /// new ones does not renumber the others. Any value already written out by number keeps its
        /// meaning only if these numbers never change. NoAction sits at 60, between the Trailer
        /// group (57-59) and the Driver group (61-63), so it is not the highest member. Code that
        /// treats a range of values as real actions has to skip 60 explicitly.
        /// </summary>
        NoAction = 60,
        #region Водители DriverCreate=61 - 63
        /// <summary>
        /// Создание водителя.
        /// </summary>
        DriverCreate = 61,

        /// <summary>
        /// Изменение водителя.
        /// </summary>
        DriverChange = 62,

        /// <summary>
        /// Удаление водителя.
        /// </summary>
        DriverDelete = 63,
        #endregion
        #region Работы TaskCreate=64 - 66
        /// <summary>
        /// Создание работ.
        /// </summary>
        TaskCreate = 64,

        /// <summary>
        /// Изменение работ.
        /// </summary>
        TaskChange = 65,

        /// <summary>
        /// Удаление работ.
        /// </summary>
        TaskDelete = 66,
        #endregion

#region Email-отчеты EmailReportCreate=67 - 69
        /// <summary>
        /// Создание отчета на почту.
        /// </summary>
        EmailReportCreate = 67,

        /// <summary>
        /// Изменение отчета на почту.
        /// </summary>
        EmailReportChange = 68,

        /// <summary>
        /// Удаление отчета на почту.
        /// </summary>
        EmailReportDelete = 69,
#endregion

        #region Залогирование входа на fleetcontrol UserLogIn = 70 и выхода UserLogOut = 71
        /// <summary>
        /// Залогирование входа на fleetcontrol.
        /// </summary>
        UserLogIn = 70,

        /// <summary>
        /// Залогирование выхода с fleetcontrol.
        /// </summary>
        UserLogOut = 71,
        #endregion

        #region Районы DistrictCreate=72 - 74
        /// <summary>
        /// Создание района.
        /// </summary>
        DistrictCreate = 72,
        
        /// <summary>
        /// Изменение района.
        /// </summary>
        DistrictChange = 73,
        
        /// <summary>
        /// Удаление района.
        /// </summary>
        DistrictDelete = 74,
        #endregion

        #region Собственники OwnerCreate=75 - 77
        /// <summary>
        /// Создание собственника.
        /// </summary>
        OwnerCreate = 75,
        
        /// <summary>
        /// Изменение собственника.
        /// </summary>
        OwnerChange = 76,
        
        /// <summary>
        /// Удаление собственника.
        /// </summary>
        OwnerDelete = 77,
        #endregion

        #region Команды CommandCreate=78 - 80
        /// <summary>
        /// Создание команды.
        /// </summary>
        CommandCreate = 78,
        
        /// <summary>
        /// Изменение команды.
        /// </summary>
        CommandChange = 79,
        
        /// <summary>
        /// Удаление команды.
        /// </summary>
        CommandDelete = 80,
        #endregion

        #region Шаблоны отчетов ReportTemplateCreate=81 - 83
        /// <summary>
        /// Создание шаблона отчета.
        /// </summary>
        ReportTemplateCreate = 81,

        /// <summary>
        /// Изменение  шаблона отчета.
        /// </summary>
        ReportTemplateChange = 82,

        /// <summary>
        /// Удаление  шаблона отчета.
        /// </summary>
        ReportTemplateDelete = 83,
        #endregion

        /// <summary>
        /// This group follows Create, Change, Delete, the same order as GeozoneControl (32-34). The
        /// order is not uniform across the enum: the sensor group runs Create 26, Delete 27, Change
        /// 28. The Account, blocking and login groups have only two members each. So no code should
        /// derive the kind of action from a value's offset inside its group.
        /// </summary>
        FuelingzoneControlCreate = 84,
        FuelingzoneControlChange = 85,
        /// <summary>
        /// This is the highest value. A new action takes 87 or above, so that no existing number
        /// gets reused.
        /// </summary>
        FuelingzoneControlDelete = 86
    }

    /// <summary>
    /// Типы действий терминалов для логов.
    /// </summary>
    public enum fmLogTermAct
    {
        /// <summary>
        /// Вход в NORTALIN.
        /// </summary>
        Connect = 0x01,
        /// <summary>
        /// Повтроное подключение.
        /// </summary>
        ReConnect = 0x02,
        /// <summary>
        /// Выход из NORTALIN.
        /// </summary>
        Disconnect = 0x03,
        /// <summary>
        /// Отключение по таймауту.
        /// </summary>
        TimeOut = 0x04
    }

}

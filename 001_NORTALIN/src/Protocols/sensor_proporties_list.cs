namespace NORTALIN.Protocols
{
    /// <summary>
    /// Ключи свойств датчика в f_properties (строка - имя значения)
    /// </summary>
    public enum sensor_proporties_list { calibration, filtering }
}

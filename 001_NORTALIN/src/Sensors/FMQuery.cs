namespace NORTALIN.Sensors
{
    /// <summary>
    /// Запросы к данным датчиков
    /// </summary>
    public static class FMQuery
    {
        /// <summary>
        /// Параметр запроса GetSensorData (строка - имя значения)
        /// </summary>
        public enum SensorParameter { graph, laststate, ignstate, pulsestate, track }
    }
}

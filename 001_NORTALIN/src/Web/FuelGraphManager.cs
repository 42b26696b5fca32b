namespace NORTALIN.Web
{
    /// <summary>
    /// Точки графика топлива и трека
    /// </summary>
    public class FuelGraphManager
    {
        /// <summary>
        /// Состояние точки. Moving - обычная точка трека (5, как её ставит датчик GPS)
        /// </summary>
        public enum pointType { Moving = 5 }
    }
}

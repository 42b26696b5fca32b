using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using NORTALIN.Web;

namespace NORTALIN.RNIS
{
    /// <summary>
    /// Типы собственников документов
    /// </summary>
    public enum documentOwnerType
    {
        /// <summary>
        /// районы
        /// </summary>
        district = 1,
        /// <summary>
        /// собственники
        /// </summary>
        balans = 2,
        /// <summary>
        /// автомобили
        /// </summary>
        TS = 3,
        /// <summary>
        /// архивные
        /// </summary>
        Archive = 4
    }
}

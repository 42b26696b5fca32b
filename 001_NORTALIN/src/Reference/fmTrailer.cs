/*
 * Describes a trailer reference record in f_trailers and plugs it into the fmReference base
 * through static table metadata, an ordered value list and override hooks. Parse fills the fields
 * from a row and loads the trailer's object link through fmTrailerObj.LoadByTrailerId. The save
 * and update hooks write that link to f_trailers_obj, and the delete hook removes all of the
 * trailer's links. getNameByRFID looks up a trailer's name for a company from a decimal RFID and
 * falls back to the RFID text itself.
 */
using System;
using System.Data;
using System.Collections.Generic;
using NORTALIN.Base;
using NORTALIN.Web;

//----------------------------------------------------------------------
namespace NORTALIN.Reference
{
    [Serializable]
    public class fmTrailer : fmReference
    {
        #region STATIC for ABSTRACT
        /// <summary>
        /// Имя таблицы в базе
        /// </summary>
        static internal string tableName { get { return "f_trailers"; } }
        /// <summary>
        /// Поля таблицы в базе
        /// </summary>
        static protected List<string> tableFields { get { return new List<string>() { "name", "width", "rfid", 
                                                                                  "company_id", "norma_fuel", "cost" ,"max_speed"}; } }
        /// <summary>
        /// Имя идентификатора в таблицу (первое поле tableFields)
        /// </summary>
        static protected string id_name { get { return "trailer_id"; } }
        /// <summary>
        /// Имя файла класса
        /// </summary>
        static protected string fileName { get { return "fmTrailer.cs"; } }

        static protected string nameRef { get { return "Trailer"; } }
        /// <summary>
        /// Код журнала (Создание записи)
        /// </summary>
        static protected fmLogAction logActionCreate { get { return fmLogAction.TrailerCreate; } }
        /// <summary>
        /// Код журнала (Изменение записи)
        /// </summary>
        static protected fmLogAction logActionChange { get { return fmLogAction.TrailerChange; } }
        /// <summary>
        /// Код журнала (Удаление записи)
        /// </summary>
        static protected fmLogAction logActionDelete { get { return fmLogAction.TrailerDelete; } }
        #endregion


        #region VIRTUALS
        /// <summary>
        /// Values listed in the same order as tableFields: name, width, rfid, company_id,
        /// norma_fuel, cost, max_speed. Width has any comma replaced by a dot, so a culture that
        /// prints 2,5 still yields 2.5. The other doubles go through WebStatic.doubleToStr, and the
        /// RFID is written in its decimal form RFID10.
        /// </summary>
        protected override List<string> tableValues { get { return new List<string>() { Name, Width.ToString().Replace(',', '.'), RFID10.ToString(),                                                            
                                                            Company_id.ToString(), WebStatic.doubleToStr(NormaFuelOn1Hectare), 
                                                                        WebStatic.doubleToStr(CostWorkOn1Hectare), WebStatic.doubleToStr( MaxAllowedSpeed) }; } }
        #endregion
        
        #region ADDITIONAL METHODS
        /// <summary>
        /// Returns the name of the company's trailer whose rfid equals the given decimal text. The
        /// input string itself comes back when it is not an unsigned number, when nothing matches,
        /// when the name is empty, or when the query throws.
        /// </summary>
        public static string getNameByRFID(FMWork worker, string  rfid, ulong company_id)
        {
            string ret = rfid;
            try
            {
                ulong rfidValue;
                if (!ulong.TryParse(rfid, out rfidValue))
                    return ret;
                string str = worker.SelectField(tableName, "name", string.Format("rfid={0} and company_id={1}",rfidValue,company_id), "");
                if (!string.IsNullOrEmpty(str))
                    ret = str;
            }
            catch  (Exception ex)
            {
                worker.AddError("getNameByRFID in fmTrailer.cs", ex);
            }
            return ret;
        }

        #endregion

        #region PUBLIC FIELDS

        public double Width { get; set; }
        /// <summary>
        /// RFID10 is the stored decimal RFID; RFID16 is only derived from it in Parse as uppercase
        /// hex and is not written back.
        /// </summary>
        public UInt64 RFID10 { get; set; }
        public String RFID16 { get; set; }
        public double NormaFuelOn1Hectare { get; set; }
        public double CostWorkOn1Hectare { get; set; }
        /// <summary>
        /// The trailer's object link; the save and update hooks write it only when its Object_id is
        /// not 0.
        /// </summary>
        public fmTrailerObj TrailerObj { get; set; }
        public double MaxAllowedSpeed { get; set; }
    
        #endregion //PUBLIC Fields
        public fmTrailer()
        {
            // The link object is created up front so the save hooks find one on a new trailer.
            TrailerObj = new fmTrailerObj();
        }

        /// <summary>
        /// Конструктор с параметром
        /// </summary>
        /// <param name="trailer_id"></param>
        public fmTrailer(UInt64 trailer_id)
        {
            // TrailerObj is created before Load so a link object is present; Parse, when it runs,
            // replaces it with the result of LoadByTrailerId.
            TrailerObj = new fmTrailerObj();
            Load(trailer_id);
        }

        // Сравнивает 2 объекта класса
        protected override int methodForCompare(fmReference ob1, fmReference ob2)
        {
            return 0;
        }

        #region ABSTRACTS METHODS

        /// <summary>
        /// Возвращает строку с полями класса
        /// </summary>
        /// <returns></returns>
        public override string getFields()
        {
            return string.Format("trailer_id: {0}, name: {1}, width: {2}, rfid10: {3}, rfid16: {4}, company_id: {5}," +
                                " norma_fuel: {6}, cost: {7}, max_speed: {8}",
                                Uid, Name, Width, RFID10, RFID16, Company_id, NormaFuelOn1Hectare, CostWorkOn1Hectare,MaxAllowedSpeed);
        }

        /// <summary>
        /// copyParameters fills the fields the base class reads from the row before the
        /// trailer-specific columns are read.
        /// </summary>
        public override string Parse(DataRow row)
        {
            // основные параметры
            copyParameters(row);
            Width = Convert.ToDouble(row["width"]);
            RFID10 = Convert.ToUInt64(row["rfid"]);
            // {0:X} gives uppercase hex without leading zeros, e.g. 255 becomes FF.
            RFID16 = String.Format("{0:X}", RFID10);
            // Replaces the link with the trailer's assignment joined to its object; with no row
            // this is an empty link with Object_id 0, and on error it is null.
            TrailerObj = fmTrailerObj.LoadByTrailerId(Uid);
            // norma_fuel and cost share one try block, so when norma_fuel fails, cost is not read
            // either. Failures are ignored and leave both values as they were.
            try
            {
                NormaFuelOn1Hectare = Convert.ToDouble(row["norma_fuel"]);
                CostWorkOn1Hectare = Convert.ToDouble(row["cost"]);
            }
            catch { }
            // max_speed is read on its own, so a missing or non-numeric value leaves only
            // MaxAllowedSpeed unchanged.
            try
            {
                MaxAllowedSpeed = Convert.ToDouble(row["max_speed"]);
            }
            catch { }

            return "Ok";
        }

        /// <summary>
        /// Writes a new link row to the chosen object using the trailer's Uid. It returns the
        /// link's error text when the result lacks the "Ok - id:" marker, and null otherwise or
        /// when there is no object to link.
        /// </summary>
        protected override string additionalSave(string transId = "")
        {
            if (TrailerObj.Object_id != 0)
            {
                // Пишем к какому объекту привязан (NOTE: если не заполнить, то записи не будет!)
                TrailerObj.Trailer_id = Uid;
                string ret = TrailerObj.Create(transId);
                if (ret.IndexOf("Ok - id:") == -1)
                    return ret;
            }
            return null;
        }

        /// <summary>
        /// Works like the save hook but updates the link row keyed by TrailerObj.Uid instead of
        /// inserting one.
        /// </summary>
        protected override string additionalUpdate(string transId = "")
        {
            if (TrailerObj.Object_id != 0)
            {
                // Пишем к какому объекту привязан (NOTE: если не заполнить, то записи не будет!)
                TrailerObj.Trailer_id = Uid;
                string ret = TrailerObj.Update(transId);
                if (ret.IndexOf("Ok - id:") == -1)
                    return ret;
            }
            return null;
        }

        protected override string additionalDelete(string transId = "")
        {
            // Removes every link row of this trailer, returning the worker's Error text on -1 and
            // null otherwise.
            int ret = worker.Delete("f_trailers_obj", "trailer_id=" + Uid, transId);
            if (ret == -1) return worker.Error;
            return null;
        }

        #endregion //ABSTRACTS
    }
}

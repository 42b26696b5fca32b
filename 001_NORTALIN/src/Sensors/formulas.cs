/*
 * Converts a raw sensor number into a measured value by putting it into a text formula and
 * evaluating the result with DataTable.Compute. init lowercases the formula and checkFormula picks
 * the mode. An empty formula leaves values unchanged. An svalue placeholder, optionally followed
 * by a byte width from 1 to 8, makes the raw number be read as a signed integer of that width
 * first. apply_proto_formula and apply_proto_formula_UInt64 return the raw input whenever
 * evaluation fails.
 */
using System;
using System.Data;
using System.Globalization;
using NORTALIN.Web;

namespace NORTALIN.Sensors
{
    public class formulas
    {
        /// <summary>
        /// Lowercased formula text in which the word value stands for the raw reading.
        /// </summary>
        private string formula = "";
        /// <summary>
        /// True while no formula applies, and the apply methods then return the input unchanged.
        /// </summary>
        private bool forward = true;
        private bool signed = false;
        /// <summary>
        /// Width in bytes used when a raw value is read as signed.
        /// </summary>
        private byte signed_size = 4; // 255 или 65535 или 4294967295 

        public formulas() { }

        #region инициализация
        public void init(string _formula)
        {
            // A null or empty argument keeps the previous formula, so calling init again with
            // nothing does not clear it.
            if (!string.IsNullOrEmpty(_formula)) formula = _formula.ToLower();
            checkFormula();
        }
        #endregion

        #region расчет формул
        public double apply_proto_formula(double p)
        {
            double result;
            if (forward) result = p;
            else
            {
                try
                {
                    // In signed mode the double goes through the integer path; a negative or
                    // too-large input makes the checked cast throw, and the raw value is returned.
                    if (signed) { result = apply_proto_formula_UInt64(checked((ulong)p)); ; }
                    else
                        result = CountFormulaValue(p);
                }
                catch { result = p; }
            }
            return result;
        }

        public double apply_proto_formula_UInt64(ulong p)
        {
            double result;
            if (forward) result = Convert.ToDouble(p);
            else
            {
                try
                {
                    // Example: with formula svalue2*0.1, raw 65535 becomes -1 and the result is
                    // -0.1.
                    long l = check_and_correct_signed_val(p);
                    result = CountFormulaValue(Convert.ToDouble(l));
                }
                catch { result = p; }
            }
            return result;
        }

        private long check_and_correct_signed_val(ulong val)
        {
            if (!signed) return Convert.ToInt64(val);

            try
            {
                switch (signed_size)
                {
                    // Masks to the low bytes and casts to the signed type, so the top bit of that
                    // width becomes the sign.
                    case 1: return (sbyte)(val & 0xFF);
                    case 2: return (Int16)(val & 0xFFFF);
                    case 4: return (Int32)(val & 0xFFFFFFFF);
                    case 8: return (Int64)(val);
                    // Widths 3, 5, 6 and 7 are set by checkFormula but fall through to a plain
                    // conversion.
                    default: break;
                }
            }
            catch { }
            return Convert.ToInt64(val);
        }

        private double CountFormulaValue(double p)
        {
            double result = 0;
            try
            {
                // The number is written with en-US formatting so the decimal point is one Compute
                // can parse, whatever the current culture.
                string form = formula.Replace("value", p.ToString(doubleCulture));
                DataTable dt = new DataTable();
                object o = dt.Compute(form, null);
                if (o != null)
                {
                   // A non-numeric result becomes an exception so the caller falls back to the raw
                   // value; a null result leaves 0.
                   if (!double.TryParse(o.ToString(), out result)) throw new FormatException();
                }
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }

        private long CountFormulaValue(long p)
        {
            long result = 0;
            try
            {
                // This integer variant swallows every error and returns 0 instead of throwing.
                string form = formula.Replace("value", p.ToString());
                DataTable dt = new DataTable();
                object o = dt.Compute(form, null);
                if (o != null)
                {
                    Int64.TryParse(o.ToString(), out result);
                }
            }
            catch (Exception)
            {
            }
            return result;
        }
        #endregion

        #region проверка формул
        private void checkFormula()
        {
            // только паросылка 
            try
            {
                if (formula_is_empty()) return;
                // Each width suffix is first reduced to plain svalue and then renamed to value, so
                // CountFormulaValue finds a single placeholder name; when several widths appear,
                // the last one checked sets the width.
                if (formula.Contains("svalue"))
                {
                    signed = true;
                    if (formula.Contains("svalue1")) { signed_size = 1; formula = formula.Replace("svalue1", "svalue"); }
                    if (formula.Contains("svalue2")) { signed_size = 2; formula = formula.Replace("svalue2", "svalue"); }
                    if (formula.Contains("svalue3")) { signed_size = 3; formula = formula.Replace("svalue3", "svalue"); }
                    if (formula.Contains("svalue4")) { signed_size = 4; formula = formula.Replace("svalue4", "svalue"); }
                    if (formula.Contains("svalue5")) { signed_size = 5; formula = formula.Replace("svalue5", "svalue"); }
                    if (formula.Contains("svalue6")) { signed_size = 6; formula = formula.Replace("svalue6", "svalue"); }
                    if (formula.Contains("svalue7")) { signed_size = 7; formula = formula.Replace("svalue7", "svalue"); }
                    if (formula.Contains("svalue8")) { signed_size = 8; formula = formula.Replace("svalue8", "svalue"); }

                    formula = formula.Replace("svalue", "value");
                }
            }
            catch { forward = true; }

            // Reached only for a non-empty formula, since the empty case returns from inside the
            // try.
            forward = false;
        }

        private bool formula_is_empty()
        {
            if (!string.IsNullOrEmpty(formula)) return false;
            forward = true;
            return true;
        }
        #endregion

        /// <summary>
        /// Shared by all instances; supplies the fixed number format used when the value is put
        /// into the formula.
        /// </summary>
        static CultureInfo doubleCulture = new CultureInfo("en-US");

    }


}

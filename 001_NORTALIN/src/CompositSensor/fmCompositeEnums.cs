/*
 * The operator kinds and element kinds that make up a composite sensor's expression, each numbered
 * from 1.
 */
using NORTALIN.Web;


namespace NORTALIN.CompositSensor
{
    public enum FCompositActionType
    {
        /// <summary>
        /// And, Or and the two brackets take values 1 to 4, ahead of the comparisons Equals through
        /// NotEquals.
        /// </summary>
        And = 1,
        Or = 2,
        LeftBracket = 3,
        RightBracket = 4,
        Equals = 5,
        Greater = 6,
        GreaterEquals = 7,
        Lower = 8,
        LowerEquals = 9,
        NotEquals = 10
    }

    public enum FCompositElementType
    {
        Operand = 1,
        Bracket = 2,
        Adder = 3,
        Sensor = 4,
        Zone = 5,
        ControlZone = 6
    }
}

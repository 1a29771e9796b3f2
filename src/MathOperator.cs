/*
 * Numbers math operators 0 to 31 without gaps. Arithmetic comes first, then functions from Sin to
 * Abs, then logical and comparison operators, a time conversion and Pattern.
 */
namespace BelbeNo
{
    public enum MathOperator : int
    {
        Add = 0,
        Subtract = 1,
        Multiply = 2,
        Divide = 3,
        Modulo = 4,
        Power = 5,
        Sin = 6,
        Tan = 7,
        Log = 8,
        Cos = 9,
        Sqrt = 10,
        Acos = 11,
        Asin = 12,
        Atan = 13,
        Cosh = 14,
        Sinh = 15,
        Tanh = 16,
        Exp = 17,
        Log10 = 18,
        Ceil = 19,
        Floor = 20,
        Abs = 21,
        /// <summary>
        /// Or through IsEqualOrSmaller form the logical and comparison group, values 22 to 29.
        /// </summary>
        Or = 22,
        And = 23,
        IsEqual = 24,
        IsNotEqual = 25,
        IsGreater = 26,
        IsEqualOrGreater = 27,
        IsSmaller = 28,
        IsEqualOrSmaller = 29,
        /// <summary>
        /// Changes time to the number of seconds since 1/1/1970 00:00 in UTC
        /// </summary>
        ValueTimeInSeconds = 30,
        Pattern = 31,
    };
}

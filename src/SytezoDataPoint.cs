/*
 * Describes a computed or stored datapoint as a flat list of links, and converts it to a compact
 * byte layout and back. Each Apply method sets AggregationOperationType and rebuilds Links.
 * ApplyFormula tokenizes a formula into an ordered chain of operand, operator, group and
 * comparison links, while the counter, summary, gaps and validation variants emit fixed parameter
 * links. ApplyFormula and ApplyValidation first call MoveExistingLinks, so links outside the new
 * time window survive and overlapping ones are cut at its edges; the other Apply methods discard
 * all existing links. GetBytes and FromBytes must keep the same field order and offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BelbeNo
{
    /// <summary>
    /// Mutable container: every Apply method changes this instance in place and returns it, so
    /// calls can be chained.
    /// </summary>
    public class SytezoDataPoint
    {
        public UInt32 Id { get; set; }
        public List<String> Tags { get; set; }
        /// <summary>
        /// Stored as a signed 4-byte value at offset 7. CreateWithFormula and
        /// ApplyCounterToConsumption use -1, and ApplyGaps stores 1, the numeric value of
        /// IntervalType.Seconds.
        /// </summary>
        public Int32 ValuesPeriod { get; set; }
        public AggregationType StreamingAggregationType { get; set; }
        public OperationType AggregationOperationType { get; set; }
        public DataType DataType { get; set; }
        /// <summary>
        /// Order is significant: ApplyFormula stores the formula as links in token order, so
        /// groups, comparisons and operands are read by their position in this list.
        /// </summary>
        public List<SytezoLink> Links { get; set; }

        /// <summary>
        /// Both lists start empty so GetBytes and MoveExistingLinks can enumerate them on a fresh
        /// instance.
        /// </summary>
        public SytezoDataPoint()
        {
            Links = new List<SytezoLink>();
            Tags = new List<String>();
        }
        /// <summary>
        /// Token grammar for ApplyFormula, whose alternatives are tried left to right, so &gt;=,
        /// &lt;=, != and || are listed before their one-character prefixes and LOG10 stays one
        /// token instead of LOG and 10. A datapoint reference is # plus digits with an optional
        /// .Name suffix and an optional :shift, e.g. #12.Max:-3, and plain numbers may also carry
        /// :shift. A minus is never part of a number, so -5 yields the tokens - and 5. Characters
        /// matching nothing, such as spaces and lowercase letters outside a reference, are skipped
        /// silently.
        /// </summary>
        private static Regex FormulaParseRegex = new Regex("\\+|\\*|\\-|\\^|\\%|\\~|\\/|\\|\\||\\&\\&|\\=\\=|\\!\\=|\\>\\=|\\<\\=|\\#\\d+(\\.[a-zA-Z_]\\w*)?(\\:\\-?\\d+)?|[\\d\\.]+(\\:\\-?\\d+)?|\\(|\\)|\\>|\\<|\\!|\\?|\\:|\".+?\"|LOG10|[A-Z]+", RegexOptions.Compiled);
        /// <summary>
        /// Builds a new formula datapoint with Id 0 whose links span the whole DateTime range;
        /// since the fresh instance has no links, MoveExistingLinks keeps nothing and the result
        /// holds only the parsed formula.
        /// </summary>
        public static SytezoDataPoint CreateWithFormula(string formula, Int32 valuesPeriod = -1)
        {
            SytezoDataPoint ret = new SytezoDataPoint() { Id = 0, AggregationOperationType = OperationType.Math, ValuesPeriod = valuesPeriod };
            return ret.ApplyFormula(formula, DateTime.MinValue, DateTime.MaxValue);
        }
        /// <summary>
        /// Layout, in the byte order BitConverter uses on the machine: Id at 0 (4 bytes), operation
        /// type at 4, streaming aggregation type at 5 and data type at 6 (one byte each),
        /// ValuesPeriod at 7, tag section length at 11, tags from 15, then a 4-byte link section
        /// length followed by the links.
        /// </summary>
        public Byte[] GetBytes()
        {
            List<Byte> retVal = new List<Byte>();
            retVal.AddRange(BitConverter.GetBytes(Id));
            // The enum values are narrowed to one byte each; FromBytes reads them back from
            // offsets 4, 5 and 6 in this same order.
            retVal.Add((Byte)AggregationOperationType);
            retVal.Add((Byte)StreamingAggregationType);
            retVal.Add((Byte)DataType);
            retVal.AddRange(BitConverter.GetBytes(ValuesPeriod));
            // The tag section length counts each tag plus its zero terminator, e.g. tags a and bc
            // give 5 bytes: a, 0, b, c, 0. It matches the encoded size because ASCII encoding
            // writes one byte per character.
            UInt32 tagsSize = (UInt32)Tags.Sum(a => a.Length + 1);
            retVal.AddRange(BitConverter.GetBytes(tagsSize));
            foreach (var tag in Tags)
            {
                retVal.AddRange(Encoding.ASCII.GetBytes(tag));
                retVal.Add(0);
            }
            // The link section length is written as a byte count at 41 bytes per link; FromBytes
            // walks the section in strides of 41.
            retVal.AddRange(BitConverter.GetBytes((UInt32)(Links.Count * 41)));
            foreach (var link in Links)
            {
                retVal.AddRange(link.GetBytes());
            }
            return retVal.ToArray();
        }
        /// <summary>
        /// Reads the layout written by GetBytes. The header offsets are fixed, and where the link
        /// section starts depends on the tag section length read at offset 11.
        /// </summary>
        public static SytezoDataPoint FromBytes(Byte[] bytes)
        {
            SytezoDataPoint retVal = new SytezoDataPoint()
            {
                Id = BitConverter.ToUInt32(bytes, 0),
                AggregationOperationType = (OperationType)bytes[4],
                StreamingAggregationType = (AggregationType)bytes[5],
                DataType = (DataType)bytes[6],
                ValuesPeriod = BitConverter.ToInt32(bytes, 7)
            };
            var metaDataSize = BitConverter.ToUInt32(bytes, 11);
            var value = "";
            int pos = 15;
            List<string> tags = new List<string>();
            // Tags are rebuilt byte by byte, closing one at each zero byte. Empty tags are
            // dropped, so a list containing an empty string does not round trip, and bytes after
            // the last zero in the section are discarded.
            for (; pos < 15 + metaDataSize; pos++)
            {
                if (bytes[pos] == 0)
                {
                    if (value != "")
                    {
                        tags.Add(value);
                    }
                    value = "";
                }
                else
                {
                    value += Encoding.ASCII.GetString(new byte[] { bytes[pos] });
                }
            }
            retVal.Tags = tags;
            // pos now points just past the tag section; the value read here is the link section
            // length in bytes, not a link count.
            var linkAmount = BitConverter.ToUInt32(bytes, pos);
            pos += 4;
            List<SytezoLink> links = new List<SytezoLink>();
            // One link per 41-byte stride: a 123-byte section yields links read at pos, pos+41 and
            // pos+82.
            for (int i = 0; i < linkAmount; i += 41)
            {
                links.Add(SytezoLink.FromBytes(bytes, pos + i));
            }
            retVal.Links = links;
            return retVal;
        }
        /// <summary>
        /// Makes room for a new window from..till and returns the links to keep. A link that starts
        /// before the window and ends inside it is cut to end at from. A link that starts inside
        /// and ends after is moved to start at till. A link spanning the whole window is split into
        /// a part ending at from and a clone starting at till. Links lying fully inside the window
        /// are left out, and links fully before or after it are kept unchanged. The existing
        /// SytezoLink objects are modified in place.
        /// </summary>
        private List<SytezoLink> MoveExistingLinks(DateTime from, DateTime till)
        {
            List<SytezoLink> overlappingExistingLinks = new List<SytezoLink>();
            //Check if existing links are overlapping
            foreach (var link in Links.Where(a => a.From < from && a.Till >= from && a.Till <= till))
            { //set till
                link.Till = from;
            }
            foreach (var link in Links.Where(a => a.Till > till && a.From >= from && a.From <= till))
            { //set from
                link.From = till;
            }
            // Example: a link covering 00:00 to 12:00, with a new window of 04:00 to 08:00,
            // becomes 00:00 to 04:00, and the clone covers 08:00 to 12:00 with all other fields
            // copied.
            foreach (var link in Links.Where(a => a.From < from && a.Till > till))
            { //clone with other from and set till
                var newLink = new SytezoLink()
                {
                    From = till,
                    Till = link.Till,
                    RawValue = link.RawValue,
                    LinkPart = link.LinkPart,
                    LinkType = link.LinkType,
                    ValueType = link.ValueType,
                    SubDataPointId = link.SubDataPointId,
                    TimeShift = link.TimeShift
                };
                link.Till = from;
                overlappingExistingLinks.Add(newLink);
            }
            // Picks up the trimmed originals and untouched links outside the window. The clones
            // were added first, so they precede the originals in the returned list, and callers
            // append their new links after both.
            overlappingExistingLinks.AddRange(Links.Where(a => a.From < from || a.Till > till).ToList());
            return overlappingExistingLinks;
        }
        /// <summary>
        /// Encodes the fixed-moments choice as a bracket prefix that ApplyFormula strips again. An
        /// interval wins over a datapoint when both are non-zero, e.g. interval 900 with #3*2
        /// becomes [900]#3*2; with both zero the formula passes on unchanged.
        /// </summary>
        public SytezoDataPoint ApplyFormulaWithFixedMoments(string formula, DateTime from, DateTime till, UInt32 fixedMomentsInterval = 0, UInt32 fixedMomentsDataPoint = 0)
        {
            if (fixedMomentsInterval > 0)
            {
                return ApplyFormula("[" + fixedMomentsInterval.ToString() + "]" + formula, from, till);
            }
            else if (fixedMomentsDataPoint > 0)
            {
                return ApplyFormula("[#" + fixedMomentsDataPoint.ToString() + "]" + formula, from, till);
            }
            return ApplyFormula(formula, from, till);
        }
        /// <summary>
        /// Turns the formula into links valid from..till, appended after the links
        /// MoveExistingLinks kept. This happens in three passes: an optional [..] prefix becomes a
        /// fixed-moments link, function calls are wrapped in an extra group, and the regex tokens
        /// are mapped to links. Operators create no link of their own; they set the operator stored
        /// in LinkPart of the next link added.
        /// </summary>
        public SytezoDataPoint ApplyFormula(string formula, DateTime from, DateTime till)
        {
            AggregationOperationType = OperationType.Math;
            List<SytezoLink> overlappingExistingLinks = MoveExistingLinks(from, till);

            //insert new links
            if (formula.StartsWith("[") && formula.IndexOf("]") > 1)
            {
                string fixedMomentsMethod = formula.Substring(1, formula.IndexOf("]") - 1);
                if (fixedMomentsMethod.StartsWith("#"))
                {
                    overlappingExistingLinks.Add(new SytezoLink()
                    {
                        From = from,
                        Till = till,
                        LinkPart = 250,
                        SubDataPointId = UInt32.Parse(fixedMomentsMethod.Substring(1)),
                        ValueType = ValueType.DataPoint
                    });
                }
                else
                {
                    overlappingExistingLinks.Add(new SytezoLink()
                    {
                        From = from,
                        Till = till,
                        LinkPart = 250,
                        RawValue = UInt32.Parse(fixedMomentsMethod),
                        ValueType = ValueType.RawValue
                    });
                }
                // Drops the prefix so the tokenizer only sees the formula itself.
                formula = formula.Substring(formula.IndexOf("]") + 1);
            }
            // Function names whose call gets wrapped in an extra group. The loop below turns
            // SQRT(#5) into (SQRT(#5)), so the function's result acts as one operand of the
            // surrounding expression.
            var mathOperatorsWithParentheses = new[] { "SIN", "TAN", "LOG", "SQRT", "ACOS", "ASIN", "ATAN", "COSH", "SINH", "TANH", "EXP", "LOG10", "CEIL", "FLOOR", "ABS", "TIME" };
            for (int i = 0; i < formula.Length; i++)
            {
                bool isMatchingMathOperator = false;
                foreach (var mathOperatorWithParentheses in mathOperatorsWithParentheses)
                {
                    if (formula.Length >= mathOperatorWithParentheses.Length + i && formula.Substring(i, mathOperatorWithParentheses.Length) == mathOperatorWithParentheses)
                    {
                        isMatchingMathOperator = true;
                        break;
                    }
                }
                // A match only counts at the start of a word, so SIN inside ASIN does not trigger
                // a second wrap. A name already preceded by ( is left as it is.
                if (isMatchingMathOperator && (i == 0 || !char.IsLetter(formula[i - 1])))
                {
                    if (i <= 0 || formula.Substring(i - 1, 1) != "(")
                    {
                        //add closing parentheses
                        int openParentheses = 0;
                        bool parenthesesInserted = false;
                        // Scans from the function name to the close of its first balanced group
                        // and inserts the extra ) there. Example: 2*SQRT(#5) gets ) at index 9,
                        // giving 2*SQRT(#5)), then ( at index 2, giving 2*(SQRT(#5)). A name with
                        // no following parentheses is left untouched.
                        for (int j = i; j < formula.Length; j++)
                        {
                            if (formula[j] == '(')
                            {
                                openParentheses++;
                            }
                            else if (formula[j] == ')')
                            {
                                openParentheses--;
                                if (openParentheses == 0)
                                {
                                    formula = formula.Insert(j, ")");
                                    parenthesesInserted = true;
                                    break;
                                }
                            }
                        }
                        if (parenthesesInserted)
                        {
                            formula = formula.Insert(i, "(");
                            // Steps past the inserted (. Together with the loop's own increment,
                            // the scan resumes inside the name, so the name is not wrapped again.
                            i++;
                        }
                    }
                }
            }

            var formulaChunks = FormulaParseRegex.Matches(formula);
            // currentMathOperator carries the pending operator to the next link. lastFormulaPart
            // and isNegative let a minus directly after another operator act as a sign instead of
            // a subtraction.
            MathOperator currentMathOperator = MathOperator.Add;
            string lastFormulaPart = "";
            bool isNegative = false;
            foreach (var formulaChunk in formulaChunks)
            {
                string formulaPart = ((Match)formulaChunk).Value;
                // Every token starts as a link over from..till that carries the pending operator.
                // RawValue is -1 after a sign minus and 1 otherwise, and numeric tokens replace it
                // with their value.
                var newLink = new SytezoLink() { From = from, Till = till, LinkPart = (UInt32)currentMathOperator, TimeShift = 0, RawValue = isNegative ? -1 : 1 };
                // A :n suffix sets TimeShift, e.g. #5:-3 gives TimeShift -3 and token #5. A lone :
                // and quoted text are excluded, and Int32.Parse throws for a shift beyond the
                // Int32 range.
                if (formulaPart.IndexOf(":") > 0 && formulaPart != ":" && !formulaPart.StartsWith("\""))
                {
                    newLink.TimeShift = Int32.Parse(formulaPart.Substring(formulaPart.IndexOf(":") + 1));
                    formulaPart = formulaPart.Substring(0, formulaPart.IndexOf(":"));
                }
                // Datapoint references default to LinkType Automatic. A .Name suffix is matched
                // case-insensitively against the AggregationType names, so #5.max gives LinkType
                // Max, while an unknown name keeps Automatic. UInt32.Parse throws for an id beyond
                // the UInt32 range.
                if (formulaPart.StartsWith("#"))
                {
                    newLink.ValueType = ValueType.DataPoint;
                    newLink.LinkType = (UInt32)AggregationType.Automatic;
                    if (formulaPart.IndexOf(".") > 0)
                    {
                        newLink.SubDataPointId = UInt32.Parse(formulaPart.Substring(1, formulaPart.IndexOf(".") - 1));
                        var aggregationTypeStr = formulaPart.Substring(formulaPart.IndexOf(".") + 1).ToUpper();

                        var foundAggregationType = Enum.GetNames(typeof(AggregationType)).FirstOrDefault(a => a.ToUpper() == aggregationTypeStr);
                        if (foundAggregationType != null)
                        {
                            newLink.LinkType = (UInt32)(AggregationType)Enum.Parse(typeof(AggregationType), foundAggregationType);
                        }
                    }
                    else
                    {
                        newLink.SubDataPointId = UInt32.Parse(formulaPart.Substring(1));
                    }
                    overlappingExistingLinks.Add(newLink);
                }
                else if (formulaPart == "(")
                {
                    // A group link carries the operator in front of it; in 2*(#1+#3) the group
                    // gets Multiply. The reset to Add makes the first operand inside the group
                    // start fresh.
                    newLink.ValueType = ValueType.Group;
                    currentMathOperator = MathOperator.Add;
                    overlappingExistingLinks.Add(newLink);
                }
                else if (formulaPart == ")")
                {
                    // The closing link always carries Add. The continue skips the bookkeeping at
                    // the end of the loop, so lastFormulaPart keeps the token before ) and
                    // isNegative is left as it was.
                    newLink.ValueType = ValueType.GroupEnd;
                    currentMathOperator = MathOperator.Add;
                    overlappingExistingLinks.Add(newLink);
                    continue;
                }
                else if (formulaPart == "!")
                {
                    // ! becomes a Required marker link; it takes the pending operator but does not
                    // reset it.
                    newLink.ValueType = ValueType.Required;
                    overlappingExistingLinks.Add(newLink);
                }
                else if (!formulaPart.StartsWith("\""))
                {
                    if (formulaPart == "SIN")
                    {
                        currentMathOperator = MathOperator.Sin;
                    }
                    else if (formulaPart == "TAN")
                    {
                        currentMathOperator = MathOperator.Tan;
                    }
                    else if (formulaPart == "LOG")
                    {
                        currentMathOperator = MathOperator.Log;
                    }
                    else if (formulaPart == "SQRT")
                    {
                        currentMathOperator = MathOperator.Sqrt;
                    }
                    else if (formulaPart == "ACOS")
                    {
                        currentMathOperator = MathOperator.Acos;
                    }
                    else if (formulaPart == "ASIN")
                    {
                        currentMathOperator = MathOperator.Asin;
                    }
                    else if (formulaPart == "ATAN")
                    {
                        currentMathOperator = MathOperator.Atan;
                    }
                    else if (formulaPart == "COSH")
                    {
                        currentMathOperator = MathOperator.Cosh;
                    }
                    else if (formulaPart == "SINH")
                    {
                        currentMathOperator = MathOperator.Sinh;
                    }
                    else if (formulaPart == "TANH")
                    {
                        currentMathOperator = MathOperator.Tanh;
                    }
                    else if (formulaPart == "EXP")
                    {
                        currentMathOperator = MathOperator.Exp;
                    }
                    else if (formulaPart == "LOG10")
                    {
                        currentMathOperator = MathOperator.Log10;
                    }
                    else if (formulaPart == "CEIL")
                    {
                        currentMathOperator = MathOperator.Ceil;
                    }
                    else if (formulaPart == "FLOOR")
                    {
                        currentMathOperator = MathOperator.Floor;
                    }
                    else if (formulaPart == "ABS")
                    {
                        currentMathOperator = MathOperator.Abs;
                    }
                    else if (formulaPart == "TIME")
                    {
                        currentMathOperator = MathOperator.ValueTimeInSeconds;
                    }
                    //math operators
                    else if (formulaPart == "*")
                    {
                        currentMathOperator = MathOperator.Multiply;
                    }
                    else if (formulaPart == "+")
                    {
                        currentMathOperator = MathOperator.Add;
                    }
                    else if (formulaPart == "/")
                    {
                        currentMathOperator = MathOperator.Divide;
                    }
                    else if (formulaPart == "-")
                    {
                        // A minus right after another operator is a sign: it sets isNegative and
                        // skips the reset at the loop end. So #1*-2 gives a raw value link with
                        // RawValue -2 and LinkPart Multiply. At the start of a formula
                        // lastFormulaPart is empty, so -5 becomes Subtract with RawValue 5.
                        if (lastFormulaPart == "*" || lastFormulaPart == "+" || lastFormulaPart == "-" || lastFormulaPart == "/" || lastFormulaPart == "%" || lastFormulaPart == "||" || lastFormulaPart == "&&")
                        {
                            isNegative = true;
                            continue;
                        }
                        currentMathOperator = MathOperator.Subtract;
                    }
                    else if (formulaPart == "^")
                    {
                        currentMathOperator = MathOperator.Power;
                    }
                    else if (formulaPart == "%")
                    {
                        currentMathOperator = MathOperator.Modulo;
                    }
                    else if (formulaPart == "~")
                    {
                        currentMathOperator = MathOperator.Pattern;
                    }
                    else if (formulaPart == "||")
                    {
                        currentMathOperator = MathOperator.Or;
                    }
                    else if (formulaPart == "&&")
                    {
                        currentMathOperator = MathOperator.And;
                    }
                    else if (formulaPart == "==" || formulaPart == "!=" || formulaPart == ">" || formulaPart == ">=" || formulaPart == "<" || formulaPart == "<=")
                    {
                        // Comparisons add their own link whose LinkPart holds the comparison
                        // instead of the pending operator, then reset to Add. So #1>=5 yields #1,
                        // a Comparison link with IsEqualOrGreater, and a raw value 5 with LinkPart
                        // Add.
                        newLink.ValueType = ValueType.Comparison;
                        if (formulaPart == "==")
                        {
                            newLink.LinkPart = (UInt32)MathOperator.IsEqual;
                        }
                        else if (formulaPart == "!=")
                        {
                            newLink.LinkPart = (UInt32)MathOperator.IsNotEqual;
                        }
                        else if (formulaPart == ">")
                        {
                            newLink.LinkPart = (UInt32)MathOperator.IsGreater;
                        }
                        else if (formulaPart == ">=")
                        {
                            newLink.LinkPart = (UInt32)MathOperator.IsEqualOrGreater;
                        }
                        else if (formulaPart == "<")
                        {
                            newLink.LinkPart = (UInt32)MathOperator.IsSmaller;
                        }
                        else if (formulaPart == "<=")
                        {
                            newLink.LinkPart = (UInt32)MathOperator.IsEqualOrSmaller;
                        }
                        overlappingExistingLinks.Add(newLink);
                        currentMathOperator = MathOperator.Add;
                    }
                    else if (formulaPart == "?")
                    {
                        // ? and : add marker links for the two branches of a conditional and reset
                        // the operator, so each branch starts with Add.
                        newLink.ValueType = ValueType.ComparisonResult;
                        overlappingExistingLinks.Add(newLink);
                        currentMathOperator = MathOperator.Add;
                    }
                    else if (formulaPart == ":")
                    {
                        newLink.ValueType = ValueType.ComparisonElse;
                        overlappingExistingLinks.Add(newLink);
                        currentMathOperator = MathOperator.Add;
                    }
                    else if (Double.TryParse(formulaPart, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double rawValue))
                    {
                        if (isNegative)
                        {
                            rawValue = -rawValue;
                        }
                        newLink.ValueType = ValueType.RawValue;
                        newLink.RawValue = rawValue;
                        overlappingExistingLinks.Add(newLink);
                    }
                }
                // Only reached for tokens that did not continue, so neither a sign minus nor )
                // ever becomes lastFormulaPart.
                lastFormulaPart = formulaPart;
                isNegative = false;
            }
            // The kept links come first, followed by the new ones in token order.
            Links = overlappingExistingLinks;
            return this;
        }
        /// <summary>
        /// Replaces all links without calling MoveExistingLinks. The new list holds one source link
        /// over the whole DateTime range, whose RawValue carries factor, plus one raw value link
        /// for each optional setting that is given. ValuesPeriod becomes -1. ignoreSameValue only
        /// adds a link when it is true, and that link stores 1.0.
        /// </summary>
        public SytezoDataPoint ApplyCounterToConsumption(UInt32 sourceDataPointId, double? maxReversable = null, double? counterMax = null, double? counterMin = null, double? maxConsumption = null, double factor = 1, bool? ignoreSameValue = null)
        {
            AggregationOperationType = OperationType.CounterToConsumption;
            ValuesPeriod = -1;
            List<SytezoLink> links = new List<SytezoLink>();
            links.Add(new SytezoLink()
            {
                From = DateTime.MinValue,
                Till = DateTime.MaxValue,
                SubDataPointId = sourceDataPointId,
                ValueType = ValueType.DataPoint,
                RawValue = factor,
                LinkType = (UInt32)LinkTypeCounter.SourceDataPoint
            });
            if (maxReversable != null)
            {
                links.Add(new SytezoLink()
                {
                    From = DateTime.MinValue,
                    Till = DateTime.MaxValue,
                    ValueType = ValueType.RawValue,
                    RawValue = (double)maxReversable,
                    LinkType = (UInt32)LinkTypeCounter.MaxReversable
                });
            }
            if (counterMax != null)
            {
                links.Add(new SytezoLink()
                {
                    From = DateTime.MinValue,
                    Till = DateTime.MaxValue,
                    ValueType = ValueType.RawValue,
                    RawValue = (double)counterMax,
                    LinkType = (UInt32)LinkTypeCounter.Max
                });
            }
            if (counterMin != null)
            {
                links.Add(new SytezoLink()
                {
                    From = DateTime.MinValue,
                    Till = DateTime.MaxValue,
                    ValueType = ValueType.RawValue,
                    RawValue = (double)counterMin,
                    LinkType = (UInt32)LinkTypeCounter.Min
                });
            }
            if (maxConsumption != null)
            {
                links.Add(new SytezoLink()
                {
                    From = DateTime.MinValue,
                    Till = DateTime.MaxValue,
                    ValueType = ValueType.RawValue,
                    RawValue = (double)maxConsumption,
                    LinkType = (UInt32)LinkTypeCounter.MaxConsumption
                });
            }
            if (ignoreSameValue != null && (bool)ignoreSameValue)
            {
                links.Add(new SytezoLink()
                {
                    From = DateTime.MinValue,
                    Till = DateTime.MaxValue,
                    ValueType = ValueType.RawValue,
                    RawValue = 1.0,
                    LinkType = (UInt32)LinkTypeCounter.IgnoreSameValue
                });
            }
            Links = links;
            return this;
        }
        /// <summary>
        /// Replaces all links with one datapoint link per source id, each with RawValue 1, followed
        /// by a single raw value link holding the aggregation type's number, e.g. 3 for Avg. An
        /// empty id array yields only that last link.
        /// </summary>
        public SytezoDataPoint ApplySummary(UInt32[] sourceDataPointIds, AggregationType aggregationType = AggregationType.Sum)
        {
            AggregationOperationType = OperationType.Summary;
            List<SytezoLink> links = new List<SytezoLink>();
            foreach (var item in sourceDataPointIds)
            {
                links.Add(new SytezoLink()
                {
                    From = DateTime.MinValue,
                    Till = DateTime.MaxValue,
                    SubDataPointId = item,
                    ValueType = ValueType.DataPoint,
                    RawValue = 1,
                    LinkType = (UInt32)LinkTypeSummary.SourceDataPoint
                });
            }
            links.Add(new SytezoLink()
            {
                From = DateTime.MinValue,
                Till = DateTime.MaxValue,
                ValueType = ValueType.RawValue,
                RawValue = (Int32)aggregationType,
                LinkType = (UInt32)LinkTypeSummary.AggregationType
            });
            Links = links;
            return this;
        }
        /// <summary>
        /// Replaces all links with one datapoint link per source and sets ValuesPeriod to 1, the
        /// value of IntervalType.Seconds. Each source's RawValue is the matching entry of
        /// resultValues, or its index plus 1 when that array is null or too short. For example, ids
        /// 7 and 9 with resultValues {5} give 5 and 2.
        /// </summary>
        public SytezoDataPoint ApplyGaps(UInt32[] sourceDataPointIds, Double[] resultValues = null)//default value will be the index+1 for every datapoint
        {
            AggregationOperationType = OperationType.Gaps;
            ValuesPeriod = (int)IntervalType.Seconds;
            List<SytezoLink> links = new List<SytezoLink>();
            for (int i = 0; i < sourceDataPointIds.Length; i++)
            {
                links.Add(new SytezoLink()
                {
                    From = DateTime.MinValue,
                    Till = DateTime.MaxValue,
                    SubDataPointId = sourceDataPointIds[i],
                    ValueType = ValueType.DataPoint,
                    RawValue = resultValues != null && resultValues.Length > i ? resultValues[i] : i + 1,//deliver value X for all values received from sourceDataPoint X
                    LinkType = 0
                });
            }
            Links = links;
            return this;
        }
        /// <summary>
        /// Keeps the links outside from..till via MoveExistingLinks. It then appends a source link
        /// over that window with LinkType 0, and one link for each threshold that is given,
        /// identified by LinkType 1 to 12. The threshold links set no From or Till.
        /// </summary>
        public SytezoDataPoint ApplyValidation(UInt32 sourceDataPointId, DateTime from, DateTime till, double? checkForGapsUsingValuesPeriod = null, double? minSingleValue = null, double? maxSingleValue = null, double? minConsumptionValue = null, double? maxConsumptionValue = null, UInt32? minNumberOfValues = null, UInt32? maxNumberOfValues = null, UInt32? comparisonDataPointId = null, double? minComparisonValue = null, double? maxComparisonValue = null, bool? comparisonUsePercentage = null, UInt32? stuckValuesMinNumberOfValues = null, double? stuckSpecificValue = null, double? minTotalValue = null, double? maxTotalValue = null)
        {
            AggregationOperationType = OperationType.Validation;
            List<SytezoLink> overlappingExistingLinks = MoveExistingLinks(from, till);
            overlappingExistingLinks.Add(new SytezoLink()
            {
                From = from,
                Till = till,
                SubDataPointId = sourceDataPointId,
                ValueType = ValueType.DataPoint,
                RawValue = 0,
                LinkType = 0
            });
            if (checkForGapsUsingValuesPeriod != null)
            {
                overlappingExistingLinks.Add(new SytezoLink()
                {
                    ValueType = ValueType.RawValue,
                    RawValue = (double)checkForGapsUsingValuesPeriod,
                    LinkType = 1//gaps
                });
            }
            if (minSingleValue != null)
            {
                overlappingExistingLinks.Add(new SytezoLink()
                {
                    ValueType = ValueType.RawValue,
                    RawValue = (double)minSingleValue,
                    LinkType = 2//min
                });
            }
            if (maxSingleValue != null)
            {
                overlappingExistingLinks.Add(new SytezoLink()
                {
                    ValueType = ValueType.RawValue,
                    RawValue = (double)maxSingleValue,
                    LinkType = 3//max
                });
            }
            if (minConsumptionValue != null)
            {
                overlappingExistingLinks.Add(new SytezoLink()
                {
                    ValueType = ValueType.RawValue,
                    RawValue = (double)minConsumptionValue,
                    LinkType = 4//minconsumption
                });
            }
            if (maxConsumptionValue != null)
            {
                overlappingExistingLinks.Add(new SytezoLink()
                {
                    ValueType = ValueType.RawValue,
                    RawValue = (double)maxConsumptionValue,
                    LinkType = 5//maxconsumption
                });
            }
            // The comparison thresholds need a comparison datapoint; without one, the min and max
            // comparison values are ignored. LinkPart is 1 only when comparisonUsePercentage is
            // true.
            if (comparisonDataPointId != null)
            {
                if (minComparisonValue != null)
                {
                    overlappingExistingLinks.Add(new SytezoLink()
                    {
                        ValueType = ValueType.DataPoint,
                        RawValue = (double)minComparisonValue,
                        SubDataPointId = (UInt32)comparisonDataPointId,
                        LinkType = 6,
                        LinkPart = (UInt32)(comparisonUsePercentage != null && (bool)comparisonUsePercentage ? 1 : 0)
                    });
                }
                if (maxComparisonValue != null)
                {
                    overlappingExistingLinks.Add(new SytezoLink()
                    {
                        ValueType = ValueType.DataPoint,
                        RawValue = (double)maxComparisonValue,
                        SubDataPointId = (UInt32)comparisonDataPointId,
                        LinkType = 7,
                        LinkPart = (UInt32)(comparisonUsePercentage != null && (bool)comparisonUsePercentage ? 1 : 0)
                    });
                }
            }
            if (minNumberOfValues != null)
            {
                overlappingExistingLinks.Add(new SytezoLink()
                {
                    ValueType = ValueType.RawValue,
                    RawValue = (double)minNumberOfValues,
                    LinkType = 8
                });
            }
            if (maxNumberOfValues != null)
            {
                overlappingExistingLinks.Add(new SytezoLink()
                {
                    ValueType = ValueType.RawValue,
                    RawValue = (double)maxNumberOfValues,
                    LinkType = 9
                });
            }
            // The stuck check stores the minimum count in LinkPart. RawValue holds the specific
            // value when one is given, or the MISSING_VALUE marker otherwise.
            if (stuckValuesMinNumberOfValues != null)
            {
                overlappingExistingLinks.Add(new SytezoLink()
                {
                    ValueType = ValueType.RawValue,
                    RawValue = stuckSpecificValue != null ? (double)stuckSpecificValue : SytezoDataValue.MISSING_VALUE,
                    LinkPart = (UInt32)stuckValuesMinNumberOfValues,
                    LinkType = 10
                });
            }
            if (minTotalValue != null)
            {
                overlappingExistingLinks.Add(new SytezoLink()
                {
                    ValueType = ValueType.RawValue,
                    RawValue = (double)minTotalValue,
                    LinkType = 11
                });
            }
            if (maxTotalValue != null)
            {
                overlappingExistingLinks.Add(new SytezoLink()
                {
                    ValueType = ValueType.RawValue,
                    RawValue = (double)maxTotalValue,
                    LinkType = 12
                });
            }
            Links = overlappingExistingLinks;
            return this;
        }
    }
}

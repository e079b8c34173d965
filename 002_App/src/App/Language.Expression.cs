/*
 * Evaluates and assigns through a parsed expression tree and counts loop repetitions. An
 * Expression node is either a binary operator with two Operands, or a terminal holding a constant,
 * a variable name, or an array name whose subscript is Operands[0]. EvaluateCore recurses through
 * the tree, reading variables from state.Totals and arrays from state.Samples. When state.Trace is
 * set, most lookup errors become labels via SetLabel with a zero result; otherwise they throw.
 * Evaluate sets the shared echoToConsole flag, and each variable or array read clears it, so
 * afterwards it shows whether the tree read any variable; ForLoop keeps a remaining count that
 * TryBegin loads and AdvanceIteration counts toward.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.CodeDom.Compiler;
using Forms = System.Windows.Forms;
using System.Security.Permissions;
using Timer = System.Windows.Forms.Timer;
using System.Linq;
using Button = System.Windows.Forms.Button;
using ComboBox = System.Windows.Forms.ComboBox;
using CheckBox = System.Windows.Forms.CheckBox;
using Application = System.Windows.Forms.Application;
using Cursor = System.Windows.Forms.Cursor;
using KeyEventArgs = System.Windows.Forms.KeyEventArgs;
using Point = System.Drawing.Point;
using MessageBox = System.Windows.Forms.MessageBox;
namespace App
{
    partial class Language
    {
        public partial class Expression
        {
            /// <summary>
            /// True for the two boolean connectives and the six comparisons, whose results
            /// EvaluateCore produces as 1 or 0; arithmetic operators and terminals give false.
            /// </summary>
            public bool IsLogical()
            {
                switch (Kind)
                {
                    case Operator.And:
                    case Operator.Or:
                    case Operator.Equal:
                    case Operator.Greater:
                    case Operator.Less:
                    case Operator.GreaterOrEqual:
                    case Operator.LessOrEqual:
                    case Operator.NotEqual:
                        return true;
                    default:
                        return false;
                }
            }
            public string GetName()
            {
                return Name;
            }
            public SourceLocation GetLocation()
            {
                return Origin;
            }
            /// <summary>
            /// Only a node whose Kind has underlying value zero can be assigned. A scalar must
            /// already exist in Totals, since this never creates one; otherwise it returns false
            /// and leaves the reporting to the caller. Verbose is set whenever a stored value
            /// changes.
            /// </summary>
            public bool TrySetValue(BoxState state, decimal value)
            {
                if (Kind != 0)
                    return false;
                switch (Storage)
                {
                    case Channel.Variable:
                        if (!state.Totals.ContainsKey(Name))
                            return false;
                        state.Totals[Name] = value;
                        state.Verbose = true;
                        return true;
                    case Channel.Array:
                        if (!state.Samples.ContainsKey(Name))
                            return false;
                        List<ArrayCell> cells = state.Samples[Name];
                        // The subscript goes through public Evaluate, so echoToConsole is reset.
                        // The decimal-to-int cast truncates toward zero, so 2.7 writes cell 2, and
                        // a value beyond int range throws OverflowException.
                        int subscript = (int)(Operands[0].Evaluate(state));
                        // Unlike a read, an out-of-range store throws even when Trace is set.
                        if ((subscript < 0) || (subscript >= cells.Count))
                            throw (new Exception("subscript value " + subscript + " for array \"" + Name + "\" is outside allowed range 0 - " + (cells.Count - 1)));
                        cells[subscript].Value = value;
                        state.Verbose = true;
                        return true;
                    default:
                        return false;
                }
            }
            /// <summary>
            /// Resolves an assignment target without throwing for undefined names. It returns true
            /// with index -1 for a scalar, true with the cell index for a valid array element, and
            /// false after labeling the problem otherwise. arrayName is set to Name for variable
            /// and array nodes even on failure, but emptied for other nodes.
            /// </summary>
            public bool TryResolveIndex(BoxState state, ref string arrayName, out int index)
            {
                if (Kind != 0)
                {
                    arrayName = "";
                    index = -1;
                    return false;
                }
                switch (Storage)
                {
                    case Channel.Variable:
                        arrayName = Name;
                        // A plain name that matches an array is rejected, because an array needs a
                        // subscript.
                        if (state.Samples.ContainsKey(Name))
                        {
                            state.SetLabel(Origin, "Array variable \"" + Name + "\" lacks a subscript.");
                            index = 0;
                            return false;
                        }
                        else
                        {
                            index = -1;
                            return true;
                        }
                    case Channel.Array:
                        // The subscript is evaluated before the array's existence is checked, so
                        // its reads and labels happen even for an undefined array. Evaluate sets
                        // echoToConsole to true and any variable or array read inside clears it,
                        // so at the trace check it is true only for a subscript built from
                        // constants: A(7), not A(I).
                        index = (int)(Operands[0].Evaluate(state));
                        if (!state.Samples.ContainsKey(Name))
                        {
                            state.SetLabel(Origin, "Array name \"" + Name + "\" has not been defined using DIM or LIST");
                            index = 0;
                            return false;
                        }
                        List<ArrayCell> cells = state.Samples[Name];
                        arrayName = Name;
                        if ((index < 0) || (index >= cells.Count))
                        {
                            // In trace mode a constant out-of-range subscript is labeled, while
                            // one computed from variables fails silently; both set index to 0.
                            if (state.Trace)
                            {
                                if (state.echoToConsole)
                                {
                                    state.SetLabel(Operands[0].Origin, "Array subscript " + index + " is outside allowable range 0 - " + (cells.Count - 1));
                                    index = 0;
                                    return false;
                                }
                                else
                                {
                                    index = 0;
                                    return false;
                                }
                            }
                            // Outside trace mode the message is labeled and index keeps the
                            // out-of-range value, e.g. 10 for a five-cell array, so callers must
                            // check the return value before using it.
                            state.SetLabel(Operands[0].Origin, "Subscript value " + index + " for array \"" + Name + "\" is outside allowable range 0 - " + (cells.Count - 1));
                            return false;
                        }
                        return true;
                    default:
                        arrayName = "";
                        index = -1;
                        return false;
                }
            }
            public string GetText()
            {
                if (Storage == Channel.StringLiteral)
                    return Text;
                return "";
            }
            /// <summary>
            /// Public entry point. It sets echoToConsole to true so that afterwards the flag tells
            /// whether the tree read any variable or array; recursion goes through EvaluateCore so
            /// the flag is not reset midway.
            /// </summary>
            public decimal Evaluate(BoxState state)
            {
                state.echoToConsole = true;
                return EvaluateCore(state);
            }
            private decimal EvaluateCore(BoxState state)
            {
                switch (Kind)
                {
                    case Operator.Plus:
                        return Operands[0].EvaluateCore(state) + Operands[1].EvaluateCore(state);
                    case Operator.Minus:
                        return Operands[0].EvaluateCore(state) - Operands[1].EvaluateCore(state);
                    case Operator.Multiply2:
                        return Operands[0].EvaluateCore(state) * Operands[1].EvaluateCore(state);
                    case Operator.Divide2:
                        {
                            // The divisor is evaluated first only to test for zero; when it is
                            // nonzero, both operands are evaluated again for the quotient. In
                            // trace mode x/0 yields 0 instead of throwing.
                            decimal divisor = Operands[1].EvaluateCore(state);
                            if (divisor == 0.0M) //Operands[1] is 0
                            {
                                if (state.Trace)
                                    return 0.0M;
                                else
                                    throw new Exception("Divide by zero error");
                            }
                            else
                                return Operands[0].EvaluateCore(state) / Operands[1].EvaluateCore(state);
                        }
                    case Operator.Equal:
                        // Comparisons yield 1 for true and 0 for false, so their results can feed
                        // arithmetic or And/Or.
                        return Operands[0].EvaluateCore(state) == Operands[1].EvaluateCore(state) ? 1.0M : 0.0M;
                    case Operator.Greater:
                        return Operands[0].EvaluateCore(state) > Operands[1].EvaluateCore(state) ? 1.0M : 0.0M;
                    case Operator.GreaterOrEqual:
                        return Operands[0].EvaluateCore(state) >= Operands[1].EvaluateCore(state) ? 1.0M : 0.0M;
                    case Operator.Less:
                        return Operands[0].EvaluateCore(state) < Operands[1].EvaluateCore(state) ? 1.0M : 0.0M;
                    case Operator.LessOrEqual:
                        return Operands[0].EvaluateCore(state) <= Operands[1].EvaluateCore(state) ? 1.0M : 0.0M;
                    case Operator.NotEqual:
                        return Operands[0].EvaluateCore(state) != Operands[1].EvaluateCore(state) ? 1.0M : 0.0M;
                    case Operator.And:
                        // Only values above zero count as true, so -1 is false. && and ||
                        // short-circuit, so the right operand is not evaluated, and cannot label
                        // or throw, when the left decides the result: 0 And X skips X.
                        return (Operands[0].EvaluateCore(state) > 0) && (Operands[1].EvaluateCore(state) > 0) ? 1.0M : 0.0M;
                    case Operator.Or:
                        return ((Operands[0].EvaluateCore(state) > 0) || (Operands[1].EvaluateCore(state) > 0)) ? 1.0M : 0.0M;

                    case Operator.Terminal:
                        switch (Storage)
                        {
                            // The array check comes before the scalar lookup, so a name present in
                            // both maps is treated as an array missing its subscript.
                            case Channel.Variable:
                                //Variable
                                if (state.Samples.ContainsKey(Name))
                                {
                                    if (state.Trace)
                                    {
                                        state.SetLabel(Origin, "Array variable \"" + Name + "\" lacks subscript");
                                        return 0.0M;
                                    }
                                    else
                                        throw (new Exception("Array variable \"" + Name + "\" lacks subscript"));
                                }
                                // Clearing echoToConsole records that this evaluation read a
                                // variable.
                                state.echoToConsole = false;
                                decimal result;
                                // An unassigned variable gives 0 with a warning in trace mode.
                                // Otherwise, with AllowEnhancedCode off, it is created with value
                                // 0 so later reads find it; with AllowEnhancedCode on, evaluation
                                // throws.
                                if (state.Totals.TryGetValueCounted(Name, out result))
                                    return result;
                                else if (state.Trace)
                                {
                                    state.SetLabel(Origin, "Warning: Use of unassigned variable " + Name);
                                    return 0.0M;
                                }
                                else if (!ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.AllowEnhancedCode))
                                {
                                    state.Totals.TryAddCounted(Name, 0.0M);
                                    return 0.0M;
                                }
                                else
                                    throw (new Exception("Variable " + Name + " but no statement assigns a value to it"));
                            case Channel.Array:
                                // The flag is set to true before the subscript is evaluated and
                                // captured afterwards, so errorIfSubscriptIsOutOfRange is true
                                // only when the subscript read no variable or array. For example,
                                // on a five-cell array B(9) labels in trace mode, while B(I) with
                                // I = 9 just returns 0.
                                state.echoToConsole = true;
                                int subscript = (int)(Operands[0].EvaluateCore(state));
                                bool errorIfSubscriptIsOutOfRange = state.echoToConsole;
                                state.echoToConsole = false;
                                List<ArrayCell> cells;
                                // The subscript has already been evaluated at this point, even if
                                // the array turns out to be undefined.
                                if (state.Samples.TryGetValueCounted(Name, out cells))
                                {
                                    // Outside trace mode an out-of-range subscript throws whatever
                                    // the subscript's form, and so does an undefined array.
                                    if ((subscript >= cells.Count) || (subscript < 0))
                                    {
                                        if (state.Trace)
                                        {
                                            if (errorIfSubscriptIsOutOfRange)
                                            {
                                                state.SetLabel(Operands[0].Origin, "Array subscript " + subscript + " is outside bounds 0 - " + (cells.Count - 1));
                                                return 0.0M;
                                            }
                                            return 0.0M;
                                        }
                                        else
                                            throw (new Exception("Array subscript " + subscript + " is outside bounds 0 - " + (cells.Count - 1)));
                                    }
                                    state.echoToConsole = false;
                                    return cells[subscript].Value;
                                }
                                else
                                {
                                    state.echoToConsole = false;
                                    if (state.Trace)
                                    {
                                        state.SetLabel(Origin, "Array name \"" + Name + "\" has not been defined using DIM or LIST");
                                        return 0.0M;
                                    }
                                    else
                                        throw (new Exception("Array " + Name + " has not been defined using DIM or LIST"));
                                }
                            // A constant is returned as stored, with no lookup, and leaves
                            // echoToConsole untouched.
                            case Channel.Constant:
                                return Number;
                        }
                        // A terminal with any other Storage, such as a string literal, and any
                        // Kind not listed both evaluate to 0.
                        break;
                }
                return 0.0M;
            }

            /// <summary>
            /// Renders terminals as a number, a name, or Name(subscript), and operator nodes as
            /// left, symbol and right separated by spaces with a trailing space: A + 2 gives "A + 2
            /// ". No parentheses are added, so nesting is not shown, and a terminal of any other
            /// storage renders as empty.
            /// </summary>
            public override string ToString()
            {
                string output = "";

                if (Kind == Operator.Terminal)
                    switch (Storage)
                    {
                        case Channel.Constant:
                            output = Number.ToString();
                            break;
                        case Channel.Variable:
                            output = Name;
                            break;
                        case Channel.Array:
                            output = Name + "(" + Operands[0].ToString() + ")";
                            break;
                    }
                else
                    output = Operands[0].ToString() + " " + operatorSymbols[Kind] +" " + Operands[1].ToString() + " ";

                return output;
            }
        }

        /// <summary>
        /// Tracks repetitions of a loop body; remainingCount -1 with iterations 0 marks a loop that
        /// is not running.
        /// </summary>
        public class ForLoop
        {
            private int remainingCount;
            private int iterations;
            public Expression Repeats, Increment;
            public CommandCode Body;



            public ForLoop(Expression repeats, Expression increment, CommandCode body)
            {
                Repeats = repeats;
                Increment = increment;
                Body = body;
                remainingCount = -1;
                iterations = 0;
            }
            /// <summary>
            /// Starts counting only when no count is in progress (remainingCount &lt;= 0), loading
            /// it from Repeats. While a count is running it returns false, so re-entering does not
            /// restart it.
            /// </summary>
            public bool TryBegin(BoxState state)
            {
                if (remainingCount <= 0)
                {
                    ResetCounter(state);
                    return true;
                }
                else
                    return false;
            }
            /// <summary>
            /// Counts one completed pass and returns true when the count is reached, resetting to
            /// the idle state. With Repeats = 3 the calls return false, false, true; a count of
            /// zero or less ends on the first call.
            /// </summary>
            public bool AdvanceIteration()
            {
                iterations++;
                if (iterations >= remainingCount)
                {
                    remainingCount = -1;
                    iterations = 0;
                    return true;
                }
                else
                    return false;
            }
            /// <summary>
            /// The decimal-to-int cast truncates toward zero, so an increment of 1.9 gives 1.
            /// </summary>
            public int EvaluateIncrement(BoxState state)
            {
                return
                    (int)
                        (Increment.Evaluate(
                            state));
            }
            /// <summary>
            /// Repeats is re-evaluated on every reset, so it reflects current variable values; 2.9
            /// repeats truncates to 2.
            /// </summary>
            public void ResetCounter(BoxState state)
            {
                remainingCount =
                    (int)
                        (Repeats.Evaluate(
                            state));
                iterations = 0;
            }

        }
    }
}

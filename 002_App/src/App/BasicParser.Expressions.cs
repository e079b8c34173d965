/*
 * Parses statement arguments and arithmetic for a BASIC-style language by scanning SelectedKey
 * from the shared Position cursor. MatchPattern walks a compact pattern string one character at a
 * time, calling the readers here to collect argument expressions and recursing for each remaining
 * character and for bracketed optional groups. Expressions are read by precedence climbing:
 * ParseFactor reads one operand, ParseOperatorChain folds operators into binary nodes, and
 * TryParseExpression and TryParseArithmetic start that pair at minimum precedence zero. The
 * readers advance Position as they consume text, so code that backs out saves and restores it, as
 * the optional-group and operator code do.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace App
{
    internal partial class BasicParser : Language
    {
        /// <summary>
        /// Entry point for a keyword's pattern: starts at bracket depth zero with the optional flag
        /// off, so a failing first element is reported.
        /// </summary>
        bool MatchPattern(string keyword, string pattern, ref List<Language.Expression> arguments)
        {
            return MatchPattern(keyword, 0, false, pattern, ref arguments);
        }

        /// <summary>
        /// Matches the first pattern character against the input, then recurses on the rest at the
        /// same depth, so one call covers the whole pattern or, inside a bracket group, everything
        /// up to its closing ']'. Parsed values are appended to arguments in pattern order, and the
        /// result is false when any element failed.
        /// </summary>
        bool MatchPattern(string keyword, int depth, bool optional, string pattern, ref List<Language.Expression> arguments)
        {
            // Some elements set this instead of returning at once, so the rest of the pattern is
            // still parsed and its arguments and errors collected.
            bool failed = false;

            // An exhausted pattern is a success; this ends the recursion.
            if (pattern.Length == 0)
                return true;

            SkipWhitespace();

            // Running out of input fails, except where the pattern goes on with a bracket that
            // closes this level or can be left out.
            if (Position >= SelectedKey.Length && (optional || (pattern[0] != '[' && pattern[0] != ']')))
                return false;

            // Consumes one pattern character; every case below works on what remains.
            char c = pattern[0]; pattern = pattern.Substring(1, pattern.Length - 1);

            switch (c)
            {
                case '\'':                                      // handle single-quoted text strings as one or more terminals (possibly null) separated by "|"

                    // The pattern must contain the closing quote, since a -1 from IndexOf would
                    // make Substring throw.
                    int len = pattern.IndexOf('\'');
                    string terminalText = pattern.Substring(0, len); pattern = pattern.Substring(len + 1);

                    // Terminals are uppercased here and each input character is uppercased before
                    // comparing, so matching ignores case. For example, 'TO|STEP' gives the
                    // alternatives TO and STEP.
                    string[] terminals = terminalText.ToUpper().Split('|');

                    int startPosition = Position;
                    bool matched = false;

                    foreach (string terminal in terminals)
                    {
                        // Each alternative is tried from the same start, so a partial match of an
                        // earlier one does not shift the later ones.
                        Position = startPosition;

                        for (int index = 0; index < terminal.Length; index++)
                        {
                            if (Position >= SelectedKey.Length || Char.ToUpper(SelectedKey[Position++]) != terminal[index])
                                break;

                            // Success is recorded only once the last terminal character compares
                            // equal; a mismatch or the end of input breaks out first.
                            if (index == terminal.Length - 1)
                            {
                                matched = true;
                                break;
                            }
                        }

                        if (matched)
                            break;
                    }

                    if (!matched)
                    {
                        // For the alternatives A, B and C the loop below builds "Expected one of
                        // A, B or C here"; a single terminal gives "Expected A here".
                        string message = "Expected ";
                        if (terminals.Length > 1)
                            message += "one of ";

                        for (int i = 0; i < terminals.Length; i++)
                        {
                            if (i <= terminals.Length - 3)
                                message += terminals[i] + ", ";
                            else if (i == terminals.Length - 2)
                                message += terminals[i] + " or ";
                            else
                                message += terminals[i];
                        }

                        message += " here";

                        ReportError(message);
                        return false;
                    }

                    break;

                case 'T':       // text string

                    string text;
                    // The location is taken at Position after the text was read, not at its start.
                    if (TryReadQuotedText(out text))
                        arguments.Add(new Language.Expression(ParseContext.PositionFactory.GetLocation(Position), text));
                    else
                    {
                        if (!optional)
                            ReportError("Expected quoted text here");

                        return false;
                    }

                    break;

                case 'V':       // scalar

                    Language.Expression expression;

                    if (TryParseVariable(out expression))
                    {
                        // An element for which IsString is false is rejected, but it is still
                        // added and matching goes on, with failed carrying the result.
                        if (!expression.IsString())
                        {
                            if (!optional)
                                ReportError("Array name \"" + expression.GetName() + "\" here must not contain subscript");
                            failed = true;
                        }

                        arguments.Add(expression);
                    }
                    else
                    {
                        if (!optional)
                            ReportError("Expected variable or array name here");

                        return false;
                    }

                    break;

                case 'X':       // arithmetic expression

                    string errorText = "";

                    // Passing true makes TryParseArithmetic consume and report any stray closing
                    // parentheses after the expression.
                    if (TryParseArithmetic(out expression, out errorText, true))
                        arguments.Add(expression);
                    else
                    {
                        if (!optional)
                            ReportError("Expected arithmetic expression here" + (errorText.Length > 0 ? ": " + errorText : ""));

                        return false;
                    }

                    break;

                case '[':       // optional expression

                    int resumePosition;

                    // Repeats the group: each pass matches the rest of the pattern up to its ']'
                    // at depth+1 with optional set, and each successful pass moves resumePosition
                    // to where it ended, so the group matches zero or more times.
                    for (resumePosition = Position; MatchPattern(keyword, depth + 1, true, pattern, ref arguments); resumePosition = Position) ;

                    // Drops the input read by the last, unsuccessful pass.
                    Position = resumePosition;

                    // Skips the group's body in the pattern by counting brackets until the
                    // matching ']' is removed. With depth 0 and remaining pattern "X[,X]]T", the
                    // tally goes 1, 2 at the inner '[', 1, then 0 at the second ']', leaving "T".
                    for (int tallyBrackets = depth + 1; tallyBrackets > depth; )
                    {
                        if (pattern.Length > 0)
                        {
                            switch (pattern[0])
                            {
                                case '[': tallyBrackets++; break;
                                case ']': tallyBrackets--; break;
                            }

                            if (pattern.Length > 0)
                                pattern = pattern.Substring(1, pattern.Length - 1);
                        }
                        else
                            break;
                    }

                    // Continues to the shared recursion below, which matches what follows the
                    // group.
                    break;

                case ']':

                    // At depth zero a ']' has no matching '[' in the keyword's pattern, so the
                    // message box names the keyword rather than reporting a source error.
                    if (depth == 0)
                    {
                        MessageBox.Show("Parsing string for keyword \"" + keyword + "\" has unexpected close bracket");
                        return false;
                    }

                    return true;   // once a back bracket is found, we are done with this level of recursion

                case '(':
                case ')':
                case ',':
                case '=':
                case '{':       // literal punctuation character
                case '}':

                    // Indexing is in range because the end-of-input check above only lets '[' and
                    // ']' through at the end of the text. The comparison is exact, with no case
                    // folding.
                    if (c != SelectedKey[Position])
                    {
                        if (!optional)
                            ReportError("Expected \"" + c + "\" character here");

                        return false;
                    }

                    Position++;

                    break;

                case 'L':       // label

                    // Unlike 'V' and 'A', any variable kind, including a subscripted array
                    // element, is accepted.
                    if (!TryParseVariable(out expression))
                    {
                        if (!optional)
                            ReportError("Expected variable or array element here");

                        return false;
                    }

                    arguments.Add(expression);

                    break;

                case 'P':       // positive integer

                    int number;

                    if (!TryReadUnsignedNumber(out number, true))
                    {
                        if (!optional)
                            ReportError("Expected positive integer here");

                        return false;
                    }

                    // As with the other literal cases, the location is taken after the number was
                    // read.
                    arguments.Add(new Language.Expression(number, ParseContext.PositionFactory.GetLocation(Position)));
                    break;

                case 'A':   // array name with subscript or defined array

                    if (TryParseVariable(out expression))
                    {
                        if (!expression.IsString())
                        {
                            if (!optional)
                                ReportError("Array name \"" + expression.GetName() + "\" here must not contain subscript");
                            failed = true;
                        }

                        // Besides the 'V' check, the name must already be a key of
                        // CurrentState.DeclaredArrays; both checks only set failed, so the
                        // expression is still added.
                        if (!CurrentState.DeclaredArrays.ContainsKey(expression.GetName()))
                        {
                            if (!optional)
                                ReportError("Array \"" + expression.GetName() + "\" was not defined using DIM or LIST");
                            failed = true;
                        }

                        arguments.Add(expression);
                    }
                    else
                    {
                        if (!optional)
                            ReportError("Expected array variable name here");

                        return false;
                    }

                    break;

                case 'I':       // integer

                    int integer;

                    if (!TryReadSignedInteger(out integer))
                    {
                        if (!optional)
                            ReportError("Expected integer here");

                        return false;
                    }

                    arguments.Add(new Language.Expression(integer, ParseContext.PositionFactory.GetLocation(Position)));

                    break;
            }

            // The rest is matched with optional false, so from the second element on, errors are
            // reported even inside an optional group.
            if (!MatchPattern(keyword, depth, false, pattern, ref arguments))
                failed = true;

            return !failed;
        }

        /// <summary>
        /// Reports no match for any input.
        /// </summary>
        bool NeverMatches()
        {
            return false;
        }

        /// <summary>
        /// Returns the key of the first candidate, in the dictionary's enumeration order, whose
        /// text MatchesAt accepts at the current position; empty texts are skipped. The first hit
        /// wins, with no longest-match choice. ParseOperatorChain uses it to look at the next
        /// operator without taking it.
        /// </summary>
        public bool TryFindFirstMatchingKey<TKey>(Dictionary<TKey, string> candidates, out TKey key)
        {
            SkipWhitespace();

            foreach (KeyValuePair<TKey, string> kvp in candidates)
            {
                if (kvp.Value == "")
                    continue;

                if (MatchesAt(kvp.Value))
                {
                    key = kvp.Key;
                    return true;
                }
            }

            key = default(TKey);
            return false;
        }

        /// <summary>
        /// Same search as TryFindFirstMatchingKey but through TryConsume, so the matched text is
        /// taken from the input; ParseOperatorChain resets Position when it must give the operator
        /// back.
        /// </summary>
        public bool TryFindFirstMatchingKeyAhead<TKey>(Dictionary<TKey, string> candidates, out TKey key)
        {
            SkipWhitespace();

            foreach (KeyValuePair<TKey, string> kvp in candidates)
            {
                if (kvp.Value == "")
                    continue;

                if (TryConsume(kvp.Value))
                {
                    key = kvp.Key;
                    return true;
                }
            }

            key = default(TKey);
            return false;
        }

        /// <summary>
        /// Leaves value at its default and reports no match for any input.
        /// </summary>
        public bool TryFindValueByName<TKey>(Dictionary<string, TKey> candidates, out TKey value)
        {
            value = default(TKey);
            return false;
        }

        /// <summary>
        /// Reads a name through ScanVariable and builds one of four expression kinds from the
        /// ResultKind it returns and from whether a '(' follows. The builder's AllowUnary flag is
        /// passed to ScanVariable, or false when builder is null. Returns false with nothing built
        /// when the kind is None.
        /// </summary>
        public bool TryParseVariable(out Language.Expression expression, ExpressionBuilder builder = null)
        {
            string errorText = "";
            expression = null;

            SkipWhitespace();

            int startPosition = Position;

            string varName;
            ResultKind kind = ScanVariable(out varName, builder != null ? builder.AllowUnary : false);

            if (kind != ResultKind.None)
            {
                // The range covers only the name, not any subscript that follows.
                SourceLocation entryStartLocation = ParseContext.PositionFactory.GetRange(startPosition, Position);

                // check for array
                if (TryConsumeToken("("))
                {
                    // array subscript
                    Language.Expression subscript;

                    // checkParentheses is false so the ')' closing the subscript is left for the
                    // check below.
                    if (!TryParseArithmetic(out subscript, out errorText, false))
                    {
                        ReportError("Expected subscript for array here: " + errorText);
                        return false;
                    }

                    if (!TryConsumeToken(")"))
                    {
                        ReportError("Expected closing parentheses for array subscript here");
                        return false;
                    }

                    expression = new Language.Expression(varName, subscript, entryStartLocation);
                }                
                else if (kind == ResultKind.Warning)
                {
                    // conditional state (actually a predefined method, at least for now)
                    Language.KeyBinding binding = Language.BindingsByName[varName];
                    expression = new Language.Expression(binding, varName, entryStartLocation);
                }
                else if (kind == ResultKind.Failure)
                {
                    // user-defined state
                    if (builder.AllowUnary)
                        expression = new Language.Expression(Language.KeyBinding.StateSetId, varName, entryStartLocation);
                    else
                    {
                        ReportError("State set name not allowed here.");
                        return false;
                    }
                }
                else
                {
                    // scalar
                    expression = new Language.Expression(varName, entryStartLocation);

                    // Only plain scalars are registered with CurrentState; array elements,
                    // bindings and state sets are not.
                    CurrentState.RegisterVariable(varName);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads one operand, trying in order a value from TryReadDistance, a ^ constant, a
        /// variable, a parenthesized subexpression and a unary minus. Returns null when none fits,
        /// which ParseOperatorChain treats as a failed parse.
        /// </summary>
        Language.Expression ParseFactor(ref ExpressionBuilder builder)
        {
            Language.Expression expression = null;

            SkipWhitespace();

            int startPosition = Position;

            decimal value;

            if (TryReadDistance(out value))
                expression = new Language.Expression(value, ParseContext.PositionFactory.GetRange(startPosition, Position));
            else if (TryConsumeToken("^"))
            {
                string constantName;

                if (TryReadSpacedIdentifier(out constantName))
                {
                    // Unless variables are case sensitive, ^pi and ^PI look up the same entry.
                    if (!ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.CaseSensitiveVariables))
                        constantName = constantName.ToUpper();

                    if (constants.TryGetValueCounted(constantName, out value))
                        expression = new Language.Expression(value, ParseContext.PositionFactory.GetRange(startPosition, Position));
                    else
                    {
                        // An undefined constant is reported but still yields a zero value, so
                        // parsing of the expression continues.
                        ReportError("Constant '^" + constantName + "' not previously defined");
                        expression = new Language.Expression(0, ParseContext.PositionFactory.GetLocation(Position));
                    }

                    // The constant is logged for highlighting whether or not it was found.
                    ParseContext.DiagnosticLog.Add(ParseContext.PositionFactory.GetRange(startPosition, Position), Language.HighlightKind.Constant, "Constant '^" + constantName + "' = " + value.ToString());
                }
                else
                {
                    ReportError("Carent symbol '^' not followed by constant name");
                    return null;
                }
            }
            else if (!TryParseVariable(out expression, builder))
            {
                // A '(' is tried only after TryParseVariable fails, so a name followed by '(' is
                // read there as an array element instead.
                if (TryConsumeToken("("))
                {
                    // parenthesized subexpression

                    if (!TryParseExpression(out expression, ref builder))
                    {
                        ReportError("Parentheses is not followed by valid arithmetic expression");
                        return null;
                    }

                    if (!TryConsumeToken(")"))
                    {
                        ReportError("Missing closing parentheses");
                        return null;
                    }
                }
                else if (TryConsumeToken("-"))
                {
                    // unary minus.

                    Language.Expression operand = ParseFactor(ref builder);

                    if (operand == null)
                        return null;

                    // -x is built as a two-operand node whose left side is a zero constant, with
                    // operator LoadB. Because the operand comes from ParseFactor, the minus
                    // applies to one factor only: in -a*b it takes a, and the chain then handles
                    // the multiplication.
                    expression = new Language.Expression(new Language.Expression(0d, ParseContext.PositionFactory.GetRange(startPosition, Position)),
                                                                                            operand,
                                                                                            Language.Operator.LoadB,
                                                                                            ParseContext.PositionFactory.GetRange(startPosition, Position));
                }
                else
                    return null;
            }

            return expression;
        }

        /// <summary>
        /// Precedence climbing over the operators in Language.ShortcutNames, with ShortcutCodes as
        /// their precedence. Starting from left, it repeatedly takes an operator of at least
        /// minPrecedence and a right operand, first folding into that operand any run of operators
        /// that bind tighter. Equal precedence is not folded, so operators of one level group to
        /// the left.
        /// </summary>
        Language.Expression ParseOperatorChain(Language.Expression left, int minPrecedence, ref ExpressionBuilder builder)
        {
            if (left == null)
                return null;

            // Every node built in this call starts its range at this value from the left operand's
            // location.
            int startPosition = left.GetLocation().StartLine;

            while (true)
            {
                // After an abort the partial tree is returned as it stands.
                if (CurrentState.ParsingAborted)
                    return left;

                SkipWhitespace();

                // The text "--->" ends the chain before any operator lookup, so it is never split
                // into operators.
                if (MatchesAt("--->"))
                    break;

                int operatorStart = Position;
                Language.Operator op;

                if (!TryFindFirstMatchingKeyAhead(Language.ShortcutNames, out op))
                    break;

                // The operator is logged for highlighting even when it is then given back below.
                ParseContext.DiagnosticLog.Add(ParseContext.PositionFactory.GetRange(operatorStart, Position), Language.HighlightKind.Operator, "Arithmetic or boolean operator \"" + Language.ShortcutNames[op] + "\"");

                // Operators are consumed before their precedence is checked, so on a break here
                // Position is moved back before an operator that belongs to an outer chain level.
                if (Language.ShortcutCodes[op] < minPrecedence)
                {
                    Position = operatorStart;
                    break;
                }

                Language.Expression right = ParseFactor(ref builder);

                if (right == null)
                {
                    // The message goes into the builder's text, which TryParseArithmetic hands
                    // back as errorText.
                    builder.Append("Operator '" + Language.ShortcutNames[op] + "' was not followed by expression");
                    return null;
                }

                Language.Operator nextOp;

                do
                {
                    if (CurrentState.ParsingAborted)
                        return left;

                    SkipWhitespace();

                    // Peeks at the next operator without consuming it; only one that binds tighter
                    // than op keeps the loop going.
                    if (MatchesAt("--->") || !TryFindFirstMatchingKey(Language.ShortcutNames, out nextOp) || Language.ShortcutCodes[nextOp] <= Language.ShortcutCodes[op])
                        break;

                    // The recursive call starts from right and takes all operators at nextOp's
                    // level or above, returning when it meets a looser one, which it puts back.
                    right = ParseOperatorChain(right, Language.ShortcutCodes[nextOp], ref builder);
                }
                while (right != null);

                if (right == null)
                    return null;

                // Tracing a+b*c-d, assuming '*' has a higher code than '+' and '-': at '+', right
                // is b, the peek finds '*' and the recursion returns b*c, stopping at '-'; '-' is
                // not tighter than '+', so left becomes a+(b*c), and the next pass takes '-' and
                // d.
                left = new Language.Expression(left, right, op, ParseContext.PositionFactory.GetRange(startPosition, Position));
            }

            return left;
        }

        public bool TryParseExpression(out Language.Expression expression, ref ExpressionBuilder builder)
        {
            // Shares the caller's builder, so AllowUnary and the collected error text carry
            // through nested parentheses.
            expression = ParseOperatorChain(ParseFactor(ref builder), 0, ref builder);
            
            return expression != null;
        }

        public bool TryParseArithmetic(out Language.Expression expression, out string errorText, bool checkParentheses)
        {
            // A fresh builder per call, so errorText holds only this expression's messages.
            ExpressionBuilder builder = new ExpressionBuilder(false, false);

            expression = ParseOperatorChain(ParseFactor(ref builder), 0, ref builder);

            // Each extra ')' after the expression is consumed and reported separately, so later
            // matching does not stop on it.
            while (checkParentheses && TryConsumeToken(")"))
                ReportError("Mismatched parentheses here");

            errorText = builder.Text;

            // A parsed expression for which IsLogical is true still counts as a failure here, and
            // errorText may then be empty.
            return expression != null && !expression.IsLogical();
        }
    }
}

/*
 * Parses the preamble of a TRANS script, meaning the statements before the first state set, one
 * statement per loop pass, by moving the shared Position cursor through SelectedKey. Each pass
 * picks a branch from the first character or from a keyword found ahead. '^' defines a constant in
 * the constants table and '%' starts a comment that is skipped. DIM and LIST register arrays in
 * CurrentState.Samples, and VAR_ALIAS binds text to a parsed variable; these and idle-kind
 * keywords are queued as Statement objects on InputHandler. Most errors are reported through
 * SyntaxError, and the rest of the line is skipped so the loop can go on. ReadRegisterName reads
 * register names such as s5, or _name when enhanced code is enabled, and puts the cursor back when
 * it fails.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace App {
    #region BasicParser Preamble class
    // * * * * * * * * * * * * * * * *
    // P R E A M B L E
    /// <summary>
    ///   This component of BasicParser parses statements in the "preamble", which is the area of TRANS scripts
    /// before the first state set.  Statements that can occur in the Preamble include:
    ///    ^=  :  define new constant value
    ///    %   :  comment
    ///   DIM  :  define an array of a given size, all elements zero
    ///   LIST :  define an array containing pre-determined list of values.
    ///   VAR_ALIAS :  give a text alias to a variable
    /// </summary>
    internal partial class BasicParser : Language {

        /// <summary>
        /// Returns false only when a stop is requested. Returns true at end of input, and also when
        /// the state-set keyword ends the preamble, in which case Position is left at the start of
        /// that keyword.
        /// </summary>
        public bool ParsePreamble() {

            for (;;) {

                // The stop flag is checked once per statement, so a long script can be cancelled
                // between statements.
                if (CurrentState.StopRequested) {
                    return false;
                }
                // Processes pending window messages so the UI stays responsive during the parse
                // loop.
                Application.DoEvents();

                // lastPosition holds the cursor before whitespace is skipped, while statementStart
                // below marks where the statement text itself begins.
                lastPosition = Position;
                SkipWhitespace();

                // Reaching the end of the text without a state set still counts as a successful
                // preamble.
                if (Position >= SelectedKey.Length) {
                    return true;
                }

                char c = SelectedKey[Position];
                // category stays Unknown unless the keyword lookup succeeds, so the constant,
                // comment and unrecognized branches never end the loop at the bottom check.
                Keyword category = Keyword.Unknown;

                statementStart = Position;
                CurrentState.ParseState.StartIndex = Position;

                if (c == '^') {
                    // define new Constant
                    Position += 1;
                    decimal constantValue = 0.0m;
                    string constantName;
                    // If no name follows '^', the rest of the line is skipped so the next pass
                    // starts on a fresh line.
                    if (!TryReadSpacedIdentifier(out constantName)) {
                        SyntaxError(statementStart, Position, "'^' must be followed by constant name");
                        SkipLine();
                    }
                    else {
                        // Unless case-sensitive variables are enabled, names are folded to upper
                        // case, so ^max and ^MAX are the same constant and the second definition
                        // is a duplicate.
                        if (!ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.CaseSensitiveVariables)) {
                            constantName = constantName.ToUpper();
                        }
                        int nameEnd = Position;
                        SourceLocation nameLocation = CurrentState.PositionFactory.Create(statementStart, nameEnd);
                        // The '=' location runs from one character before the end of the name to
                        // one after it, so errors point at where the '=' was expected.
                        SourceLocation equalsLocation = CurrentState.PositionFactory.Create(nameEnd - 1, nameEnd + 1);
                        if (!TryConsumeToken("=")) {
                            CurrentState.SyntaxError(equalsLocation, "Constant \"^" + constantName + "\" not followed by '='.");
                            // The name is still highlighted as a constant even though no value
                            // could be assigned.
                            CurrentState.DiagnosticLog.Add(nameLocation, HighlightKind.Constant, "\"" + constantName + "\" is a constant with unknown value");
                            SkipLine();
                        }
                        else if (!TryReadDistance(out constantValue)) {
                            // Reached when '=' is present but no number follows it.
                            CurrentState.SyntaxError(equalsLocation, "Constant \"^" + constantName + "\" lacks valid number to assign to it.");
                            CurrentState.DiagnosticLog.Add(nameLocation, HighlightKind.Constant, "\"" + constantName + "\" is a constant with unknown value");
                            SkipLine();
                        }
                        else {
                            // The highlight shows the value from this statement, and it is added
                            // before the duplicate check, so it appears even when the table
                            // rejects the name.
                            CurrentState.DiagnosticLog.Add(nameLocation, HighlightKind.Constant, "\"" + constantName + "\" is a constant, value = " + constantValue.ToString());
                            // TryAdd fails for a name already in the table; the error is reported
                            // and parsing continues with the next statement.
                            if (!constants.TryAdd(constantName, constantValue, nameLocation)) {
                                CurrentState.SyntaxError(nameLocation, "Constant \"^" + constantName + "\" was already defined earlier in program.");
                            }
                        }
                    }

                }
                else if (c == '%') {
                    // Comment
                    Position += 1;
                    string sComment;
                    // The comment text runs up to the closing '%' and is then discarded.
                    ReadUntil('%', out sComment, true);
                }
                else if (TryFindFirstMatchingKeyAhead<Keyword>(KeyDescriptions, out category)) {
                    // Every matched keyword except the state set is highlighted. ListNext is
                    // remapped to List2 first, so both spellings get the List2 description and
                    // limits text.
                    if (category != Keyword.StateSet) {
                        if (category == Keyword.ListNext) {
                            category = Keyword.List2;
                        }
                        CurrentState.DiagnosticLog.Add(CurrentState.PositionFactory.Create(statementStart, Position), HighlightKind.Keyword, KeyDescriptions[category].ToUpper() + " " + KeyLimitsTable[category]);
                    }
                    // Holds the expressions for the queued statement; only the DIM branch and the
                    // idle-pattern branch fill it.
                    List<Expression> arguments = new List<Expression>();
                    string sText;
                    int nameStart;
                    switch (category) {
                        case Keyword.DefineMacro:
                            // The macro body is read up to the closing brace and not used further
                            // here.
                            ReadUntil('}', out sText, true);
                            break;
                        case Keyword.DiskColumns:
                            int uStartColumn;
                            // A DISKCOLUMNS statement must have the form "= n", where n is an
                            // unsigned number.
                            if (!(
                                TryConsumeToken("=")
                                && TryReadUnsignedNumber(out uStartColumn, false)
                                )) {
                                SyntaxError(statementStart, Position, "syntax error in DISKCOLUMNS statement");
                                SkipLine();
                            }
                            else {
                                // The start column is wrapped as a decimal expression with no
                                // source location.
                                InputHandler.Enqueue(new Statement(Keyword.Dim, new Expression((decimal)uStartColumn, (SourceLocation)null), CurrentState.PositionFactory.Create(statementStart, Position)));
                            }
                            break;
                        case Keyword.Library2:
                            SkipWhitespace();
                            // The library name is read and not used further in the preamble.
                            TryReadLibraryName(out sText);
                            break;
                        case Keyword.Dim:
                            // Array is created with the given size, all elements zero
                            int arraySize;
                            SkipWhitespace();

                            // nameStart is the start of both the error ranges and the argument
                            // locations for this array.
                            nameStart = Position;
                            string arrayName;
                            if (!TryReadKeyword(out arrayName)) {
                                SyntaxError(statementStart, Position, "failed to find identifier in DIM statement");
                                SkipLine();
                            }
                            else {
                                if (!TryConsumeToken("=")) {
                                    SyntaxError(nameStart, Position, "DIM statement requires \"=\" symbol after array name");
                                    SkipLine();
                                }
                                else if (!TryReadUnsignedNumber(out arraySize, false)) {
                                    SyntaxError(nameStart, Position, "DIM statement requires positive integer size parameter");
                                    SkipLine();
                                }
                                else {
                                    // One extra cell is added, so DIM A = 5 creates 6 cells,
                                    // indexed 0 through 5 in the list.
                                    arraySize += 1;

                                    // A list of nulls of the right length is built first, and then
                                    // each slot gets its own zero cell, so no two elements share
                                    // one ArrayCell.
                                    List<ArrayCell> cells = new List<ArrayCell>(new ArrayCell[arraySize]);
                                    for (int li = 0; li < cells.Count; ++li) {
                                        cells[li] = new ArrayCell(0.0m);
                                    }
                                    // Array names are always upper-cased, whatever the
                                    // case-sensitivity preference that applies to constants.
                                    arrayName = arrayName.ToUpper();
                                    // A duplicate name is reported, but the DIM statement is still
                                    // queued below.
                                    if (!CurrentState.Samples.TryAddCounted(arrayName, cells)) {
                                        SyntaxError(nameStart, Position, "Array \"" + arrayName + "\" was already defined earlier");
                                    }
                                    // name and size of the array
                                    arguments.Add(new Expression(arrayName, CurrentState.PositionFactory.Create(nameStart, Position)));
                                    // The queued size is the incremented cell count, not the
                                    // number written in the source; DIM A = 5 queues 6.
                                    arguments.Add(new Expression(arraySize, CurrentState.PositionFactory.Create(nameStart, Position)));
                                    // enter statement
                                    InputHandler.Enqueue(new Statement(Keyword.Dim, arguments, CurrentState.PositionFactory.Create(statementStart, Position)));
                                }
                            }
                            break;
                        case Keyword.ListNext:
                        case Keyword.List2:
                            // List is fully populated
                            List<ArrayCell> lValues = new List<ArrayCell>();
                            SkipWhitespace();
                            nameStart = Position;
                            string sVariableName;
                            // Both the name and the '=' are required; if either is missing, the
                            // line is skipped.
                            if (!TryReadKeyword(out sVariableName) || !TryConsumeToken("=")) {
                                SyntaxError(statementStart, Position, "LIST keyword must be followed by identifier and =");
                                SkipLine();
                            }
                            else {
                                int valuesStart;
                                valuesStart = Position;
                                decimal val;
                                // The first value is read outside the loop, so an empty LIST is
                                // rejected before any cell is created.
                                if (!TryReadDistance(out val)) {
                                    SyntaxError(nameStart, Position, "LIST statement must have at least one value assigned");
                                    SkipLine();
                                }
                                else {
                                    lValues.Add(new ArrayCell(val));
                                    // Values are read as a comma-separated run that ends at the
                                    // first point with no comma; for example, LIST B = 1, 2, 3
                                    // gives three cells.
                                    for (;;) {
                                        int commaStart = Position;
                                        if (!TryConsumeToken(",")) {
                                            break;
                                        }
                                        else if (!TryReadDistance(out val)) {
                                            // A comma with no value after it records an error, and
                                            // a zero cell takes the place of the missing value, so
                                            // the list keeps one cell per comma.
                                            SyntaxError(commaStart, Position, "LIST statement comma is not followed by value");
                                            lValues.Add(new ArrayCell(0.0m));
                                        }
                                        else {
                                            lValues.Add(new ArrayCell(val));
                                        }
                                    }
                                    // List names are upper-cased, the same as DIM names.
                                    sVariableName = sVariableName.ToUpper();
                                    if (!CurrentState.Samples.TryAddCounted(sVariableName, lValues)) {
                                        // The error range covers the name and stops where the
                                        // values begin.
                                        SyntaxError(nameStart, valuesStart, "List \"" + sVariableName + "\" was already defined earlier");
                                    }

                                    // The list is queued even when its name was a duplicate.
                                    InputHandler.Enqueue(new Statement(Keyword.List2, sVariableName, lValues, CurrentState.PositionFactory.Create(statementStart, Position)));
                                }
                            }

                            break;
                        // Nothing is consumed here; the check after the switch leaves the loop.
                        case Keyword.StateSet:
                            break;
                        case Keyword.VarAlias:
                            int aliasStart = Position;
                            string sAlias;
                            // The alias text is everything up to '='. If there is no '=', the line
                            // is skipped before the error is reported, so the error range reaches
                            // the end of the skipped text.
                            if (!ReadUntil('=', out sAlias, false)) {
                                SkipLine();
                                SyntaxError(statementStart, Position, "VAR_ALIAS statement is lacking assignment operator \"=\"");
                                break;
                            }
                            // Commas in the alias text are allowed only when enhanced code is
                            // enabled, and the statement is still processed after this error.
                            if (sAlias.Contains(",") && !ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.AllowEnhancedCode)) {
                                SyntaxError(statementStart, Position, "VAR_ALIAS text contains a comma.  TRANS does not allow this.");
                            }
                            int variableStart = Position;
                            Expression variable;
                            if (!TryParseVariable(out variable, null)) {
                                // The cursor goes back to the alias start, so the line skip starts
                                // from there. The error covers the text from the alias to the
                                // point where a variable was expected.
                                Position = aliasStart;
                                SyntaxError(aliasStart, variableStart, "VAR_ALIAS statement lacks valid variable after =.  Perhaps variable name is missing, or is an array that has not yet been defined using DIM or LIST.");
                                SkipLine();
                                break;
                            }
                            // Sequence variables are evaluated once now with IsPreEvaluating set.
                            // Any exception becomes a syntax error over the statement, and the
                            // finally block clears the flag even when evaluation throws.
                            if (variable.IsSequence()) {
                                try {
                                    CurrentState.IsPreEvaluating = true;
                                    variable.Evaluate(CurrentState);
                                }
                                catch (Exception ex) {
                                    CurrentState.SyntaxError(statementStart, Position, ex.Message);
                                }
                                finally {
                                    CurrentState.IsPreEvaluating = false;
                                }
                            }
                            // The alias is queued even after an evaluation error or a comma error.
                            InputHandler.Enqueue(new Statement(category, sAlias, variable, CurrentState.PositionFactory.Create(statementStart, Position)));
                            break;
                        default:
                            // Any other keyword is handled by its command kind. Idle keywords are
                            // parsed by pattern, Armed, Running and Paused keywords are rejected,
                            // and any other kind is passed over without queuing a statement.
                            switch (KeyLimitsTable.GetKind(category)) {
                                case CommandCategory.Idle:
                                    // MatchPattern fills arguments according to the keyword's
                                    // pattern, and a statement is queued only when the match
                                    // succeeds.
                                    if (MatchPattern(KeyDescriptions[category], KeyLimitsTable.GetSourceText(category), ref arguments)) {
                                        InputHandler.Enqueue(new Statement(category, arguments, CurrentState.PositionFactory.Create(statementStart, Position)));
                                    }
                                    break;
                                case CommandCategory.Armed:
                                case CommandCategory.Running:
                                case CommandCategory.Paused:
                                    SyntaxError(statementStart, Position, "Keyword \"" + KeyDescriptions[category] + "\" is not allowed in preamble statements.");
                                    break;
                                default:
                                    break;
                            }
                            break;
                    }
                }
                else {
                    string unrecognizedText;
                    // The whole unrecognized statement is consumed, and line breaks are turned
                    // into spaces so the error message stays on one line.
                    ReadStatement(out unrecognizedText);
                    unrecognizedText = unrecognizedText.Replace('\n', ' ');
                    SyntaxError(statementStart, Position, "Unrecognized code in preamble: \"" + unrecognizedText + "\"");
                }

                // Only the state-set keyword ends the loop.
                if (category == Keyword.StateSet) {
                    break;
                }
            }
            // Moves the cursor back to the start of the state-set keyword, so the keyword is left
            // unconsumed.
            Position = statementStart;
            return true;
        }

        /// <summary>
        /// Returns a normalized register name, or null with the cursor restored when no valid name
        /// is found.
        /// </summary>
        private string ReadRegisterName() {
            if (TryConsumeToken("s")) {
                // i is the position of the 's' just consumed, and it is the point the cursor rolls
                // back to.
                int i = Position - 1;
                int registerNumber;
                if (TryReadSignedInteger(out registerNumber)) {
                    // Zero and negative numbers are rejected: s3 gives "S3", while s0 gives null
                    // with the cursor back on the 's'.
                    if (registerNumber <= 0) {
                        // s0 is not allowed
                        Position = i;
                        return null;
                    }
                    else {
                        return "S" + registerNumber.ToString();
                    }
                }
                else {
                    Position = i;
                    return null;
                }
            }
            else if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.AllowEnhancedCode) && TryConsumeToken("_")) {
                // Underscore names are accepted only with enhanced code enabled; i marks the
                // underscore as the rollback point.
                int i = Position - 1;
                string identifier;
                if (TryReadIdentifier(out identifier)) {
                    return "_" + identifier;
                }
                else {
                    Position = i;
                    return null;
                }
            }
            else {
                // Nothing was consumed, so there is no position to restore.
                return null;
            }
        }

    }
    #endregion
}
